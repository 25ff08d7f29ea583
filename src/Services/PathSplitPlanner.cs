using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pure geometry of which part a point lies on and where, on a polybeam.
    /// Stations are arc lengths along the chord; a point is projected by
    /// perpendicular onto the segments, clamped at the interior vertices and
    /// extended past the two ends of the chord.
    /// </summary>
    internal static class PathSplitPlanner
    {
        /// <summary>
        /// Distance in mm below which a split coincides with the existing vertex and
        /// cuts nothing.
        /// </summary>
        public const double VertexSnapMm = 1.0;

        /// <summary>
        /// Default overhang in mm allowed when a station range is fitted into a piece.
        /// </summary>
        public const double SpanMarginMm = 1.0;

        /// <summary>
        /// Cumulative arc length at each vertex; element 0 is 0.
        /// </summary>
        public static double[] Stations(IReadOnlyList<Vec3> path)
        {
            // Element 0 stays 0 from the array default; a single-point path gives { 0 } and an
            // empty path an empty array.
            var s = new double[path.Count];
            for (var i = 1; i < path.Count; i++) s[i] = s[i - 1] + (path[i] - path[i - 1]).Length;
            return s;
        }

        public static double Length(IReadOnlyList<Vec3> path) => path.Count < 2 ? 0.0 : Stations(path)[path.Count - 1];

        /// <summary>
        /// Nearest point over the segments, clamped at the interior vertices and
        /// extended past the two ends of the chord; (station, projected, distance).
        /// </summary>
        public static (double Station, Vec3 Point, double Distance) Project(IReadOnlyList<Vec3> path, Vec3 p)
        {
            // Every candidate starts as the first segment's projection, so the initial best is
            // only a fallback for a path with no usable segment.
            var s = Stations(path);
            var best = (Station: 0.0, Point: path[0], Distance: (p - path[0]).Length);
            for (var i = 0; i + 1 < path.Count; i++)
            {
                var a = path[i];
                var d = path[i + 1] - a;
                var len = d.Length;
                // Zero-length segments have no direction to project onto and are skipped.
                if (len < 1e-9) continue;
                var u = d * (1.0 / len);
                var t = (p - a).Dot(u);
                // Only the first segment may project before its start (negative t), which extends
                // the chord past its first end.
                if (i > 0) t = Math.Max(0.0, t);
                // Only the last segment may project past its end, which extends the chord past its
                // last end; interior segments stay clamped.
                if (i + 2 < path.Count) t = Math.Min(len, t);
                var proj = a + u * t;
                var dist = (p - proj).Length;
                // The first segment always wins its turn, and later ones must be closer by more
                // than 1e-9, so at a shared vertex the earlier segment keeps the station.
                if (i == 0 || dist < best.Distance - 1e-9) best = (s[i] + t, proj, dist);
            }
            return best;
        }

        /// <summary>
        /// The point at arc length t and, when it lies on an interior vertex, that
        /// vertex's index so the split reuses it instead of adding a point.
        /// </summary>
        public static (Vec3 Point, int? Vertex) PointAt(IReadOnlyList<Vec3> path, double t)
        {
            var s = Stations(path);
            for (var i = 1; i + 1 < path.Count; i++)
                if (Math.Abs(t - s[i]) <= VertexSnapMm) return (path[i], i);
            var seg = 0;
            while (seg + 2 < path.Count && t > s[seg + 1]) seg++;
            var d = path[seg + 1] - path[seg];
            var len = d.Length;
            // For example, with a segment from station 1000 to 3000 and t = 1500, the point lies a
            // quarter of the way along it.
            return (len < 1e-9 ? path[seg] : path[seg] + d * ((t - s[seg]) / len), null);
        }

        /// <summary>
        /// Stations where the chord crosses a vertical plane (unit normal n0 dot P = d).
        /// </summary>
        public static List<double> CrossVerticalPlane(IReadOnlyList<Vec3> path, double nx, double ny, double d)
        {
            return Crossings(path, p => nx * p.X + ny * p.Y - d);
        }

        /// <summary>
        /// Stations where the chord crosses a horizontal plane at height z.
        /// </summary>
        public static List<double> CrossLevel(IReadOnlyList<Vec3> path, double z)
        {
            return Crossings(path, p => p.Z - z);
        }

        /// <summary>
        /// Stations where the chord crosses the surface f(p) = 0, found on the straight
        /// segments the chord is made of.
        /// </summary>
        private static List<double> Crossings(IReadOnlyList<Vec3> path, Func<Vec3, double> side)
        {
            var s = Stations(path);
            var stations = new List<double>();
            for (var i = 0; i + 1 < path.Count; i++)
            {
                var a = side(path[i]);
                var b = side(path[i + 1]);
                // A segment with equal values on both ends runs parallel to the surface, or lies
                // in it, and gives no single crossing.
                if (Math.Abs(a - b) < 1e-9) continue;
                // Both ends on the same side is no crossing, unless one end lies within 1e-6 of
                // the surface and so counts as touching it.
                if (a * b > 0 && Math.Abs(a) > 1e-6 && Math.Abs(b) > 1e-6) continue;
                // The linear fraction a/(a-b) is clamped to [0, 1]; for example a = 2 and b = -6
                // gives 0.25 of the segment.
                var t = s[i] + ((s[i + 1] - s[i]) * Math.Max(0.0, Math.Min(1.0, a / (a - b))));
                // A crossing at a shared vertex is found by both adjoining segments, so stations
                // within VertexSnapMm of one already kept are dropped.
                if (!stations.Any(x => Math.Abs(x - t) <= VertexSnapMm)) stations.Add(t);
            }
            return stations;
        }

        public static MemberSplitPlan Plan(
            IReadOnlyList<Vec3> path,
            IReadOnlyList<Vec3?> explicitPoints,
            IReadOnlyList<(string Kind, double Station)> crossings,
            double tolerance,
            double endMargin)
        {
            return MemberSplitPlanner.Plan(
                Length(path),
                p => { var q = Project(path, p); return (q.Station, q.Point); },
                t => PointAt(path, t),
                explicitPoints,
                crossings,
                tolerance,
                endMargin);
        }

        /// <summary>
        /// The resulting pieces as polylines, breaks at split stations included.
        /// </summary>
        public static List<List<Vec3>> Pieces(IReadOnlyList<Vec3> path, IReadOnlyList<PlannedSplit> splits)
        {
            var s = Stations(path);
            var pieces = new List<List<Vec3>>();
            var current = new List<Vec3> { path[0] };
            var next = 1;
            // Splits are taken in station order whatever order they were given in; each split ends
            // one piece and starts the next on the same point.
            foreach (var split in splits.OrderBy(x => x.T))
            {
                // A split that reuses a vertex takes that vertex's exact station rather than its
                // requested T.
                var t = split.Vertex is { } sv ? s[sv] : split.T;
                while (next < path.Count && s[next] < t - VertexSnapMm) current.Add(path[next++]);
                var point = split.Vertex is { } v ? path[v] : PointAt(path, t).Point;
                current.Add(point);
                pieces.Add(current);
                current = new List<Vec3> { point };
                // Moves past a reused vertex so it is not added again as an ordinary point of the
                // next piece.
                if (split.Vertex is { } ev && next <= ev) next = ev + 1;
            }
            while (next < path.Count) current.Add(path[next++]);
            pieces.Add(current);
            return pieces;
        }

        /// <summary>
        /// Station range of a part's vertices over this path.
        /// </summary>
        public static (double Min, double Max) StationRange(IReadOnlyList<Vec3> path, IEnumerable<Vec3> points)
        {
            // With no points the range stays (MaxValue, MinValue), which no piece contains.
            var lo = double.MaxValue;
            var hi = double.MinValue;
            foreach (var v in points)
            {
                var t = Project(path, v).Station;
                lo = Math.Min(lo, t);
                hi = Math.Max(hi, t);
            }
            return (lo, hi);
        }

        /// <summary>
        /// The eight corners of an axis-aligned box as polyline points (in order), for
        /// validating a chain whose parts are boxes.
        /// </summary>
        public static List<Vec3> Corners(Vec3 min, Vec3 max)
        {
            return new List<Vec3>
            {
                new Vec3(min.X, min.Y, min.Z), new Vec3(max.X, min.Y, min.Z),
                new Vec3(min.X, max.Y, min.Z), new Vec3(max.X, max.Y, min.Z),
                new Vec3(min.X, min.Y, max.Z), new Vec3(max.X, min.Y, max.Z),
                new Vec3(min.X, max.Y, max.Z), new Vec3(max.X, max.Y, max.Z),
            };
        }

        /// <summary>
        /// Index of the piece, stations split at the given split stations, that contains
        /// [min, max]; -1 when no single piece does. margin (mm) is the allowed overhang.
        /// </summary>
        public static int PieceIndex(IReadOnlyList<double> splitStations, double min, double max, double margin = SpanMarginMm)
        {
            var edges = splitStations.OrderBy(x => x).ToList();
            for (var k = 0; k <= edges.Count; k++)
            {
                // The first and last pieces have no outer bound, since projection extends past
                // both ends of the chord.
                var lo = k == 0 ? double.MinValue : edges[k - 1];
                var hi = k == edges.Count ? double.MaxValue : edges[k];
                // The first piece that fits wins, so a range within margin of a split may fit the
                // piece before it.
                if (min >= lo - margin && max <= hi + margin) return k;
            }
            return -1;
        }

        /// <summary>
        /// Deviation between a planned chain and the one read back from a split polybeam:
        /// the maximum, in both directions, of the distance from one chain's points to
        /// the nearest point of the other.
        /// </summary>
        public static double Deviation(IReadOnlyList<Vec3> planned, IReadOnlyList<Vec3> read)
        {
            double OneWay(IReadOnlyList<Vec3> a, IReadOnlyList<Vec3> b) =>
                a.Max(p => b.Min(q => (p - q).Length));
            // An empty chain never matches, so the deviation is infinite rather than an exception
            // from Max over nothing.
            if (planned.Count == 0 || read.Count == 0) return double.PositiveInfinity;
            return Math.Max(OneWay(planned, read), OneWay(read, planned));
        }

        /// <summary>
        /// Why a contour is too curved for straight chords; null when every point is a
        /// plain corner.
        /// </summary>
        public static string CurveRefusal(IReadOnlyList<PolyBeamPoint> contour)
        {
            // The reported indexes are positions in the contour list, joined in the order they
            // appear.
            var bad = contour
                .Select((p, i) => new { p, i })
                .Where(x => x.p.ArcPoint || x.p.CornerChamfer)
                .Select(x => x.i)
                .ToList();
            if (bad.Count > 0)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "this polybeam has curved or chamfered contour point(s) {0}: only polybeams of straight segments are split here (an arc would have to be cut on its curve).",
                    string.Join(", ", bad));
            }
            return null;
        }
    }
}
