using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TeklaMcpServer.Models;

#nullable disable

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Raw geometry of the weld operations, with no Tekla dependency — everything here is arithmetic over
    /// <see cref="Vec3"/> and plain box coordinates. The Tekla-facing code computes the quantities (segment
    /// endpoints, bounds, normals) and these methods decide what to do with them.
    /// </summary>
    internal static class WeldPlacement
    {
        /// <summary>The weld runs through at least two points and at most this many.</summary>
        public const int MinAlongPoints = 2;

        /// <summary>
        /// Fifty is the inclusive upper bound that ValidateAlongShape enforces; two is the lower
        /// bound.
        /// </summary>
        public const int MaxAlongPoints = 50;

        /// <summary>How far a weld point may sit off the best-fit plane of the points, in mm.</summary>
        public const double MaxPlaneDeviation = 0.5;

        /// <summary>Two weld points closer than this are the same point.</summary>
        public const double MinPointSeparation = 0.5;

        /// <summary>Default maximum distance of a weld operation, in mm.</summary>
        public const double DefaultMaxDistance = 5.0;

        /// <summary>
        /// Upper bound for a caller-supplied maximum distance, in mm; twenty times the default.
        /// </summary>
        public const double MaxMaxDistance = 100.0;

        /// <summary>
        /// A weld point this close to an existing weld point is treated as that point rather than a new one, so a
        /// second call for the same connection reuses the node the first call created. Wider than
        /// <see cref="DefaultMaxDistance"/> on purpose.
        /// </summary>
        public const double NearPointTolerance = 20.0;

        /// <summary>
        /// Two parts whose boxes are closer than this on every axis but one are one continuous part (a cut-split
        /// flange or a duplicated piece) and share a single weld line; anything farther apart is a genuine
        /// multi-face seam that "the weld between A and B" cannot describe by itself and needs along points.
        /// </summary>
        public const double MultiFaceGap = 10.0;

        /// <summary>
        /// Refuses the request unless <paramref name="along"/> is a sensible weld path. <see cref="LocationDto"/>
        /// already validated each location's own syntax, so this is the collection-level rule: count, and each point
        /// must be a valid location.
        /// </summary>
        public static void ValidateAlongShape(IReadOnlyList<LocationDto> along)
        {
            // A null trail means no along points were given, so there is nothing to check here.
            if (along == null)
            {
                return;
            }

            // Both bounds are inclusive: 2 and 50 points pass, 1 and 51 are refused.
            if (along.Count < MinAlongPoints || along.Count > MaxAlongPoints)
            {
                throw new ModelEditValidationException(
                    "along needs " + MinAlongPoints + " to " + MaxAlongPoints + " points (got " + along.Count + "): the weld runs through them in order.");
            }

            for (var i = 0; i < along.Count; i++)
            {
                // The index goes into the name so an error message points at the exact element,
                // e.g. "along[3]".
                GridSyntax.ValidateLocation(along[i], "along[" + i + "]");
            }
        }

        /// <summary>
        /// The world positions of <paramref name="along"/>'s points, or <c>null</c> if any point is not a plain
        /// world coordinate (a missing axis, a frame, or a grid/level reference). The dx/dy/dz offsets are part of
        /// the position.
        /// </summary>
        public static List<Vec3> PlainPoints(IReadOnlyList<LocationDto> along)
        {
            // Returns null at the first non-plain point instead of skipping it, so callers never
            // get a partial trail with shifted indices.
            var points = new List<Vec3>(along.Count);
            foreach (var location in along)
            {
                // A grid, level or frame reference needs model context to resolve, so only bare
                // X/Y/Z with all three axes set counts as plain.
                if (!location.X.HasValue || !location.Y.HasValue || !location.Z.HasValue
                    || location.Frame != null || !string.IsNullOrWhiteSpace(location.Grid) || !string.IsNullOrWhiteSpace(location.Level))
                {
                    return null;
                }

                // A missing offset counts as zero, so X=100 with Dx=5 gives 105 and X=100 alone
                // gives 100.
                points.Add(new Vec3(
                    location.X.Value + location.Dx.GetValueOrDefault(),
                    location.Y.Value + location.Dy.GetValueOrDefault(),
                    location.Z.Value + location.Dz.GetValueOrDefault()));
            }

            return points;
        }

        /// <summary>
        /// How far the furthest point of <paramref name="points"/> sits off the plane through them — the plane of the
        /// longest cross-product normal from the first point. Zero for fewer than three points (a straight run is
        /// always one planar line).
        /// </summary>
        public static double PlaneDeviation(IReadOnlyList<Vec3> points)
        {
            // Any three points or fewer than three always lie in one plane, so the search below
            // needs at least three.
            if (points.Count < 3)
            {
                return 0.0;
            }

            var origin = points[0];
            var normal = new Vec3(0, 0, 0);
            // Trying every pair against the first point, and keeping the longest cross product,
            // avoids a near-collinear pair whose tiny normal would give a noisy plane.
            for (var i = 1; i < points.Count; i++)
            {
                for (var j = i + 1; j < points.Count; j++)
                {
                    var candidate = (points[i] - origin).Cross(points[j] - origin);
                    if (candidate.Length > normal.Length)
                    {
                        normal = candidate;
                    }
                }
            }

            // A cross product this small means the trail has no usable plane direction;
            // normalizing it would divide by almost zero.
            if (normal.Length < 1e-9)
            {
                // All points on one line (or coincident): trivially planar — the duplicate check reports any repeat.
                return 0.0;
            }

            var unit = normal.Normalized();
            // The distance of each point from the plane through the first point along the unit
            // normal; the first point itself always scores zero.
            return points.Max(p => Math.Abs((p - origin).Dot(unit)));
        }

        /// <summary>
        /// Two points of <paramref name="points"/> closer than <paramref name="tolerance"/>, as their indices, or
        /// <c>null</c> if none. A repeated point collapses the weld trail to zero length.
        /// </summary>
        public static (int A, int B)? FirstDuplicate(IReadOnlyList<Vec3> points, double tolerance)
        {
            // Checks every pair, not just neighbours, so a trail that returns to an earlier point
            // is caught too. The cost is quadratic, which the 50-point cap keeps small.
            for (var i = 0; i < points.Count; i++)
            {
                for (var j = i + 1; j < points.Count; j++)
                {
                    // The comparison is strict, so two points exactly one tolerance apart count as
                    // distinct.
                    if ((points[i] - points[j]).Length < tolerance)
                    {
                        return (i, j);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Refuses a malformed <paramref name="points"/> trail: a repeated point (it would create a zero-length
        /// weld segment) or points that stray off one plane.
        /// </summary>
        public static void ValidateAlongPoints(IReadOnlyList<Vec3> points)
        {
            // Duplicates are checked before flatness so a repeated point is reported as a repeat
            // instead of disturbing the plane fit.
            var duplicate = FirstDuplicate(points, MinPointSeparation);
            if (duplicate is { } pair)
            {
                throw new ModelEditValidationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "along[{0}] and along[{1}] are the same point (closer than {2} mm); every point must be distinct.",
                        pair.A,
                        pair.B,
                        MinPointSeparation));
            }

            var deviation = PlaneDeviation(points);
            // Exactly 0.5 mm off the plane still passes; only a larger deviation is refused.
            if (deviation > MaxPlaneDeviation)
            {
                throw new ModelEditValidationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "the along points are not on one plane: the furthest is {0:0.##} mm off the best plane (at most {1} mm). Weld one flat run per call.",
                        deviation,
                        MaxPlaneDeviation));
            }
        }

        /// <summary>Distance from <paramref name="p"/> to the axis-aligned box given by its corners, mm; zero inside it.</summary>
        public static double DistanceToBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, Vec3 p)
        {
            // On each axis the gap is zero while p lies within the range, otherwise it is the
            // distance past the nearer face. Example: minX=0, maxX=10, p.X=13 gives 3.
            var dx = Math.Max(Math.Max(minX - p.X, 0.0), p.X - maxX);
            var dy = Math.Max(Math.Max(minY - p.Y, 0.0), p.Y - maxY);
            var dz = Math.Max(Math.Max(minZ - p.Z, 0.0), p.Z - maxZ);
            // Euclidean distance to the nearest point of the box; from a corner region, gaps of 3
            // and 4 give 5.
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// Which global axis a box is longest along, and its length — the description names the axis the part runs
        /// along.
        /// </summary>
        public static string DescribeSpan(double lengthX, double lengthY, double lengthZ)
        {
            var axis = "X";
            var length = lengthX;
            // Strict comparisons mean a tie keeps the earlier axis, so a 100×100×50 box reports X.
            if (lengthY > length)
            {
                axis = "Y";
                length = lengthY;
            }

            if (lengthZ > length)
            {
                axis = "Z";
                length = lengthZ;
            }

            return string.Format(CultureInfo.InvariantCulture, "runs along global {0}, {1:0} mm long", axis, length);
        }

        /// <summary>
        /// What kind of face the contact <paramref name="outwardNormal"/> describes: which axis it faces, which
        /// side of the box that axis borders, and whether the surface sits in the middle of its coordinate range or
        /// at an end (a top flange's underside sits at the end of Z; a strut's web inside face sits mid-range).
        /// </summary>
        public static string DescribeFace(Vec3 outwardNormal, double coordinate, double boxMin, double boxMax)
        {
            // The first component above 0.5 in magnitude wins, checked in X, Y, Z order; if none
            // passes, the face is taken as Z.
            var faces = Math.Abs(outwardNormal.X) > 0.5 ? 'x' : Math.Abs(outwardNormal.Y) > 0.5 ? 'y' : 'z';
            var outward = faces switch
            {
                'x' => outwardNormal.X,
                'y' => outwardNormal.Y,
                _ => outwardNormal.Z,
            };
            var positive = outward > 0;

            // "Inside" means well away from both ends (a mitred end cap or a seam is not "inside").
            var inside = coordinate > boxMin + 2.0 && coordinate < boxMax - 2.0;
            var axisName = char.ToUpperInvariant(faces);
            string description;
            if (faces == 'z')
            {
                description = positive
                    ? (inside ? "upward-facing face inside its box (e.g. the top of a lower flange)" : "top face")
                    : (inside ? "downward-facing face inside its box (e.g. the underside of a top flange)" : "underside");
            }
            else
            {
                description = inside
                    ? string.Format(CultureInfo.InvariantCulture, "vertical face inside its box facing {0}{1} (e.g. a web or flange inner face)", positive ? "+" : "-", axisName)
                    : string.Format(CultureInfo.InvariantCulture, "outer side face facing {0}{1}", positive ? "+" : "-", axisName);
            }

            // The axis letter is lower case here, while the face description above uses upper
            // case, for example "top face (z=300)".
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1}={2:0.#})", description, faces, coordinate);
        }
    }
}
