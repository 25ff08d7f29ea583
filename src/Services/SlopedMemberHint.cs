using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    // Builds the note added to a batch result when members may be placed the wrong way round.
    // A two point beam sloped between MinDegrees and MaxDegrees that got no depth is told that
    // depth defaults to BEHIND, so its section hangs below the reference line. One given FRONT
    // or BACK without an orient is told that this lays the section on its side. Polybeams whose
    // points lie in a vertical plane are told that rotation defaulted to TOP. Polybeams in such a
    // plane that were given FRONT or BACK without an orient get the same on-its-side warning.
    public static class SlopedMemberHint
    {
        public const double MinDegrees = 2.0;
        public const double MaxDegrees = 88.0;
        public const int MaxListed = 5;

        // Null unless there are exactly two points that lie apart.
        public static double? SlopeDegrees(IReadOnlyList<PointDto>? points)
        {
            if (points == null || points.Count != 2) return null;

            double dx = points[1].X - points[0].X;
            double dy = points[1].Y - points[0].Y;
            double dz = points[1].Z - points[0].Z;
            double run = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length pair (run plus rise under 1e-6) has no direction, so it yields null
            // rather than an angle of zero.
            if (run + Math.Abs(dz) < 1e-6) return null;

            // Taking the absolute rise makes the angle the same whichever end is higher, always 0
            // to 90. Example: run 4, rise 3 gives atan2(3, 4), about 36.87 degrees.
            return Math.Atan2(Math.Abs(dz), run) * 180.0 / Math.PI;
        }

        public static bool IsSlopedBeam(Item item)
        {
            if (!string.Equals(item.Kind, "beam", StringComparison.OrdinalIgnoreCase)) return false;
            var slope = SlopeDegrees(item.Points);
            // A null slope fails the pattern, so beams with other than two points are never
            // counted as sloped. Both bounds are inclusive, leaving near-level and near-vertical
            // beams out.
            return slope is >= MinDegrees and <= MaxDegrees;
        }

        // The note text, or an empty string when nothing in the batch needs one.
        public static string Note(IEnumerable<Item> items)
        {
            var skew = items.Where(IsSlopedBeam).ToList();
            var depth = skew.Where(i => !i.DepthGiven).Select(i => i.Index).ToList();
            // An orient overrides the given rotation, so only members without one are warned about
            // FRONT or BACK.
            var roll = skew.Where(i => !i.HasOrient && IsSideways(i.GivenRotation)).Select(i => i.Index).ToList();

            var note = string.Empty;
            if (depth.Count > 0)
            {
                note += " Sloped beam" + (depth.Count == 1 ? string.Empty : "s") + " " + List(depth)
                    + ": depth defaults to BEHIND, so the section lies below its reference line"
                    + " (top on it); a brace or truss member drawn node to node usually wants"
                    + " position.depth MIDDLE.";
            }
            if (roll.Count > 0)
            {
                note += " " + List(roll)
                    + ": rotation FRONT or BACK on a sloped beam lays the section on its side;"
                    + " use TOP or orient.up.";
            }

            // Flagged polybeams had their rotation set for them, so they get the TOP note rather
            // than the sideways one below.
            var planed = items.Where(i => i.PlaneRotationDefault).Select(i => i.Index).ToList();
            if (planed.Count > 0)
            {
                note += " Polybeam" + (planed.Count == 1 ? string.Empty : "s") + " " + List(planed)
                    + ": the points lie in a vertical plane, so rotation defaults to TOP"
                    + " (web in that plane; Tekla's own FRONT lays it on its side); give"
                    + " position.rotation or orient to choose.";
            }
            // Excludes members already in the TOP note, so no polybeam is listed twice.
            var sideways = items.Where(i =>
                    !i.PlaneRotationDefault && !i.HasOrient && IsSideways(i.GivenRotation)
                    && string.Equals(i.Kind, "polybeam", StringComparison.OrdinalIgnoreCase)
                    && PolyBeamPlaneDefault.InVerticalPlane(i.Points))
                .Select(i => i.Index).ToList();
            if (sideways.Count > 0)
            {
                note += " " + List(sideways)
                    + ": rotation FRONT or BACK on a polybeam drawn in a vertical plane lays"
                    + " the section on its side; use TOP or orient.up.";
            }
            return note;
        }

        /// <summary>
        /// Comparison trims and ignores case, so " front" counts; a null rotation is never
        /// sideways.
        /// </summary>
        private static bool IsSideways(string? rotation)
            => rotation is not null
               && (rotation.Trim().Equals("FRONT", StringComparison.OrdinalIgnoreCase)
                   || rotation.Trim().Equals("BACK", StringComparison.OrdinalIgnoreCase));

        private static string List(IReadOnlyList<int> indices)
        {
            string shown = string.Join(", ", indices.Take(MaxListed).Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Shows at most MaxListed indices. Example: seven indices give "parts[a, b, c, d, e]
            // and 2 more".
            return indices.Count > MaxListed
                ? $"parts[{shown}] and {indices.Count - MaxListed} more"
                : $"parts[{shown}]";
        }

        // One member of a batch as the note sees it. PlaneRotationDefault marks a polybeam whose
        // rotation was set to TOP because its points lie in a vertical plane.
        public sealed record Item(int Index, string Kind, IReadOnlyList<PointDto>? Points,
            bool HasOrient, string? GivenRotation, bool DepthGiven, bool PlaneRotationDefault = false);
    }
}
