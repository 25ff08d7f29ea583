using System;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A joint's frame: the secondary's end face and axes (<see cref="End"/> says which end of it meets the primary), the
    /// work point on its centre line, and the primary's axes and start point.
    /// </summary>
    internal sealed record JointFrame(string End, Vec3 EndFace, Vec3 Along, Vec3 Up, Vec3 Side, Vec3 WorkPoint,
        Vec3 PrimaryAlong, Vec3 PrimaryUp, Vec3 PrimaryPoint, double? SpliceGap = null, double PrimaryLength = 0,
        string SecondarySymmetry = null, string PrimarySymmetry = null)
    {
        /// <summary>
        /// Compared as a squared sine, so members within about ten degrees of each other's line
        /// count as parallel.
        /// </summary>
        private const double ParallelSine = 0.17; // ~ten degrees

        /// <summary>The rule under which <see cref="WithRule"/> puts the work point half way across the splice gap.</summary>
        public const string GapCentre = "gapCentre";

        private const double SpliceLateral = 150; // a primary end offset sideways further than this isn't aligned with the secondary
        private const double SpliceOverlap = 50;  // ...and may end at most this far past the secondary's end
        private const double SpliceGapMax = 500;  // ...or start at most this far short of it
        /// <summary>
        /// +1 when the start meets the primary, so Into points from the end face into the secondary
        /// either way.
        /// </summary>
        public int Sign => End == "start" ? 1 : -1;

        /// <summary>The direction into the secondary's own geometry.</summary>
        public Vec3 Into => Along * Sign;

        /// <summary>The secondary side, pointing into the joint.</summary>
        public Vec3 JointSide => Side * Sign;

        /// <summary>The work point's signed offset from the end face, along <see cref="Into"/>.</summary>
        public double WorkPointAlong => (WorkPoint - EndFace).Dot(Into);

        public Vec3 ToJoint(Vec3 v) => new Vec3(v.Dot(Into), v.Dot(Up), v.Dot(JointSide));

        /// <summary>The work point's offset from the primary's centre line, along (<c>Up</c>, <c>JointSide</c>).</summary>
        public (double Up, double Side) Offset
        {
            get
            {
                // Foot of the perpendicular from the work point onto the primary's centre line.
                var sample = PrimaryPoint + PrimaryAlong * (WorkPoint - PrimaryPoint).Dot(PrimaryAlong);
                var drop = WorkPoint - sample;
                return (drop.Dot(Up), drop.Dot(JointSide));
            }
        }

        /// <summary>Builds the frame from global coordinates. Where the two members cross, the work point is the point of the
        /// secondary's centre line closest to the primary's; where they run nearly parallel, it stays at the end face and a
        /// primary end close in front of it is recorded as the splice gap.</summary>
        public static JointFrame From(JointFrameInput input)
        {
            string end = (input.End ?? string.Empty).Trim().ToLowerInvariant();
            if (end != "start" && end != "end")
                throw new ArgumentException("end must be start or end, not '" + input.End + "'.");

            var startFace = V(input.StartFace, "startFace");
            var along = V(input.Along, "along").Normalized();
            var up = V(input.Up, "up").Normalized();
            var side = V(input.Side, "side").Normalized();
            var endFace = end == "start" ? startFace : startFace + along * input.Length;
            var into = end == "start" ? along : -along;
            var primaryPoint = V(input.PrimaryStart, "primaryStart");
            var primaryAlong = V(input.PrimaryAlong, "primaryAlong").Normalized();
            var primaryUp = V(input.PrimaryUp, "primaryUp").Normalized();
            // A zero, negative, NaN or infinite length counts as unknown, which rules out splice
            // detection and run-on.
            bool hasLength = input.PrimaryLength > 0 && !double.IsNaN(input.PrimaryLength) && !double.IsInfinity(input.PrimaryLength);

            double cos = into.Dot(primaryAlong);
            double sin2 = 1 - cos * cos;
            var workPoint = endFace;
            double? spliceGap = null;
            if (sin2 > ParallelSine * ParallelSine)
            {
                var d = endFace - primaryPoint;
                // Parameter along Into of the point on the secondary's line closest to the
                // primary's line; dividing by sin² is safe because the parallel case takes the
                // other branch.
                double t = (cos * primaryAlong.Dot(d) - into.Dot(d)) / sin2;
                workPoint = endFace + into * t;
            }
            else if (hasLength)
            {
                var primaryEnd = primaryPoint + primaryAlong * input.PrimaryLength;
                // The primary end nearer the secondary's end face is the one that may form the
                // splice.
                bool startNearer = (primaryPoint - endFace).Length <= (primaryEnd - endFace).Length;
                var near = startNearer ? primaryPoint : primaryEnd;
                var far = startNearer ? primaryEnd : primaryPoint;
                double gap = (near - endFace).Dot(-into);
                // The near end must lie within 150 sideways of the secondary's line, and from 50
                // overlapping to 500 short of its end face.
                if ((near - endFace + into * gap).Length <= SpliceLateral && gap >= -SpliceOverlap && gap <= SpliceGapMax)
                {
                    // The far end must lie over 1 further away, so the primary runs away from the
                    // secondary rather than back over it.
                    if ((far - endFace).Dot(-into) > gap + 1)
                        spliceGap = gap;
                }
            }

            return new JointFrame(end, endFace, along, up, side, workPoint, primaryAlong, primaryUp, primaryPoint,
                spliceGap, hasLength ? input.PrimaryLength : 0, input.SecondarySymmetry, input.PrimarySymmetry);
        }

        /// <summary>How far along the primary the work point lies from its start, and how much of the primary remains beyond
        /// it. Null when the primary's length isn't known.</summary>
        public (double BeforeWorkPoint, double BeyondWorkPoint)? PrimaryRunOn
        {
            get
            {
                // Mirrors From, which stores zero when the length isn't known.
                if (PrimaryLength <= 0) return null;
                double before = (WorkPoint - PrimaryPoint).Dot(PrimaryAlong);
                return (before, PrimaryLength - before);
            }
        }

        /// <summary>Under <see cref="GapCentre"/> with a splice gap, the same frame with its work point half way across the
        /// gap; otherwise this frame.</summary>
        public JointFrame WithRule(string rule) =>
            rule == GapCentre && SpliceGap is double gap ? this with { WorkPoint = EndFace - Into * (gap / 2) } : this;

        private static Vec3 V(double[] values, string name)
        {
            if (values == null || values.Length != 3 || !values.All(d => !double.IsNaN(d) && !double.IsInfinity(d)))
                throw new ArgumentException(name + " must be three finite numbers.");
            return new Vec3(values[0], values[1], values[2]);
        }
    }
}
