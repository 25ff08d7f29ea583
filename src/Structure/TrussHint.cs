/*
 * Guesses the structural role of one 3D line (in mm) among a set of lines: "top chord", "bottom
 * chord", "truss vertical", "truss diagonal", or null. RoleIn picks candidate vertical planes and
 * gathers the lines lying in each one. Judge splits such a group into outer chord-like lines (the
 * envelope) and webs, then snaps each web's ends to its nearest chords. A chord's role comes from
 * which end of its linked webs sits higher. A web's role comes from its slope. All geometry
 * helpers measure in plan (X, Y) except DistanceToSegment, which works in 3D.
 */
namespace TeklaMcpServer.Structure
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class HintLine
    {
        public int Id { get; set; }

        public double[] Start { get; set; } = new double[3];

        public double[] End { get; set; } = new double[3];
    }

    public static class TrussHint
    {
        /// <summary>
        /// Largest plan offset of either endpoint from a candidate plane's line.
        /// </summary>
        public const double PlaneToleranceMm = 150.0;
        /// <summary>
        /// Largest 3D gap between a web end and the chord segment it snaps to.
        /// </summary>
        public const double NodeToleranceMm = 200.0;
        public const double ChordMaxSlopeDegrees = 30.0;
        public const double ChordMinRunMm = 300.0;
        public const int MinWebs = 3;

        /// <summary>
        /// The first plane that gives a role wins. An unknown id gives null.
        /// </summary>
        public static string RoleIn(int id, IReadOnlyList<HintLine> lines)
        {
            var line = lines.FirstOrDefault((HintLine item) => item.Id == id);
            // Two chords plus MinWebs webs need at least 5 lines, so smaller sets cannot form a
            // truss.
            if (line == null || lines.Count < 5)
            {
                return null;
            }

            var chordCandidates = lines.Where(IsChordLike).ToList();
            // A non-chord line with at most 1 mm plan run is vertical and has no plan direction of
            // its own, so every chord-like line is tried as its plane. Any other line defines the
            // plane itself.
            var planes = (!IsChordLike(line) && Horizontal(line) <= 1.0)
                ? chordCandidates
                : new List<HintLine> { line };

            foreach (var plane in planes)
            {
                if (!InPlane(line, plane))
                {
                    continue;
                }

                var group = lines.Where((HintLine item) => InPlane(item, plane)).ToList();
                var judged = Judge(line, group);
                if (judged != null)
                {
                    return judged;
                }
            }

            return null;
        }

        private static string Judge(HintLine self, List<HintLine> group)
        {
            var chords = Envelope(group);
            // Webs are every non-envelope line, including chord-like lines sandwiched between
            // higher and lower chords.
            var webs = group.Where((HintLine l) => !chords.Contains(l)).ToList();
            if (chords.Count < 2 || webs.Count < MinWebs)
            {
                return null;
            }

            var links = new List<(HintLine, HintLine, HintLine, bool)>();
            foreach (var web in webs)
            {
                var startChord = Nearest(web.Start, chords, out var startDistance);
                var endChord = Nearest(web.End, chords, out var endDistance);
                // A web is dropped when both ends snap to the same chord or either end is more
                // than 200 mm from its chord.
                if (startChord == null || endChord == null || ReferenceEquals(startChord, endChord)
                    || startDistance > NodeToleranceMm || endDistance > NodeToleranceMm)
                {
                    continue;
                }

                // The flag is true when the start chord is higher than the end chord, with both
                // heights read at the web's start plan position.
                links.Add((web, startChord, endChord, ZAt(startChord, web.Start) > ZAt(endChord, web.Start)));
            }

            if (links.Count < MinWebs)
            {
                return null;
            }

            var linked = links.SelectMany((l) => new[] { l.Item2, l.Item3 }).Distinct().ToList();
            // At least two linked chords must share half of the shorter one's plan length.
            if (linked.Count < 2 || !linked.Any((HintLine a) => linked.Any((HintLine b) => !ReferenceEquals(a, b) && Overlap(a, b) >= 0.5)))
            {
                return null;
            }

            if (chords.Contains(self))
            {
                var mine = links.Where((l) => ReferenceEquals(l.Item2, self) || ReferenceEquals(l.Item3, self)).ToList();
                if (mine.Count < 2)
                {
                    return null;
                }

                // Counts the links where self is the higher end. For example, self higher in 2 of
                // 3 links gives 4 > 3, so "top chord"; 2 of 4 ties and gives null.
                var otherHighers = mine.Count((l) => ReferenceEquals(l.Item2, self) ? l.Item4 : !l.Item4);
                var total = mine.Count;
                if (otherHighers * 2 > total)
                {
                    return "top chord";
                }

                return (otherHighers * 2 < total) ? "bottom chord" : null;
            }

            if (!links.Any((l) => ReferenceEquals(l.Item1, self)))
            {
                return null;
            }

            // Slope is 0–90°, so 80° or more is treated as vertical.
            return (Slope(self) >= 80.0) ? "truss vertical" : "truss diagonal";
        }

        private static double Horizontal(HintLine l)
        {
            return Math.Sqrt(Math.Pow(l.End[0] - l.Start[0], 2.0) + Math.Pow(l.End[1] - l.Start[1], 2.0));
        }

        private static double Slope(HintLine l)
        {
            // A line with zero plan run gives Atan2(dz, 0) = 90°.
            return Math.Atan2(Math.Abs(l.End[2] - l.Start[2]), Horizontal(l)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// A chord-like line is kept unless other chord-like lines spanning its midpoint lie both
        /// more than 100 mm above it and more than 100 mm below it.
        /// </summary>
        private static List<HintLine> Envelope(List<HintLine> group)
        {
            var like = group.Where(IsChordLike).ToList();
            return like.Where((HintLine m) =>
            {
                var mid = new[] { (m.Start[0] + m.End[0]) / 2.0, (m.Start[1] + m.End[1]) / 2.0, (m.Start[2] + m.End[2]) / 2.0 };
                var higher = false;
                var lower = false;
                foreach (var n in like.Where((HintLine n) => !ReferenceEquals(n, m) && CoversStation(n, mid)))
                {
                    var z = ZAt(n, mid);
                    higher |= z > mid[2] + 100.0;
                    lower |= z < mid[2] - 100.0;
                }

                return !(higher && lower);
            }).ToList();
        }

        private static bool CoversStation(HintLine n, double[] p)
        {
            var len = Horizontal(n);
            if (len < 1.0)
            {
                return false;
            }

            // Projection parameter along the plan line. Points up to 2% past either end still
            // count, so on a 1000 mm line x = 1010 gives t = 1.01.
            var t = ((p[0] - n.Start[0]) * (n.End[0] - n.Start[0]) + (p[1] - n.Start[1]) * (n.End[1] - n.Start[1])) / (len * len);
            return t >= -0.02 && t <= 1.02;
        }

        private static bool IsChordLike(HintLine l) => Horizontal(l) >= ChordMinRunMm && Slope(l) <= ChordMaxSlopeDegrees;

        private static bool InPlane(HintLine l, HintLine plane)
        {
            var length = Horizontal(plane);
            if (length < 1.0)
            {
                return false;
            }

            // Unit plan normal (−dy, dx)/len. Z is ignored, so the plane is vertical.
            var nx = -(plane.End[1] - plane.Start[1]) / length;
            var ny = (plane.End[0] - plane.Start[0]) / length;
            static double Off(double[] p, HintLine plane, double nx, double ny) =>
                Math.Abs((p[0] - plane.Start[0]) * nx + (p[1] - plane.Start[1]) * ny);
            return Off(l.Start, plane, nx, ny) <= PlaneToleranceMm && Off(l.End, plane, nx, ny) <= PlaneToleranceMm;
        }

        private static HintLine Nearest(double[] p, List<HintLine> candidates, out double distance)
        {
            HintLine best = null;
            distance = double.MaxValue;
            foreach (var c in candidates)
            {
                var d = DistanceToSegment(p, c);
                // Strict < keeps the earlier candidate on ties. An empty list returns null with
                // distance MaxValue.
                if (d < distance)
                {
                    best = c;
                    distance = d;
                }
            }

            return best;
        }

        private static double DistanceToSegment(double[] p, HintLine l)
        {
            var d = new[] { l.End[0] - l.Start[0], l.End[1] - l.Start[1], l.End[2] - l.Start[2] };
            var l2 = d[0] * d[0] + d[1] * d[1] + d[2] * d[2];
            // A degenerate segment measures from Start. Otherwise t is clamped so the distance is
            // taken to the segment, not the infinite line.
            var t = l2 < 1e-9 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((p[0] - l.Start[0]) * d[0] + (p[1] - l.Start[1]) * d[1] + (p[2] - l.Start[2]) * d[2]) / l2));
            return Math.Sqrt(Math.Pow(p[0] - (l.Start[0] + d[0] * t), 2.0) + Math.Pow(p[1] - (l.Start[1] + d[1] * t), 2.0) + Math.Pow(p[2] - (l.Start[2] + d[2] * t), 2.0));
        }

        private static double ZAt(HintLine chord, double[] p)
        {
            var len = Horizontal(chord);
            // Z is interpolated at the clamped plan projection. For a chord from z 0 at x 0 to z
            // 1000 at x 2000, x = 500 gives 250.
            var t = len < 1.0
                ? 0.0
                : Math.Max(0.0, Math.Min(1.0, ((p[0] - chord.Start[0]) * (chord.End[0] - chord.Start[0])
                  + (p[1] - chord.Start[1]) * (chord.End[1] - chord.Start[1])) / (len * len)));
            return chord.Start[2] + (chord.End[2] - chord.Start[2]) * t;
        }

        private static double Overlap(HintLine a, HintLine b)
        {
            var len = Horizontal(a);
            if (len < 1.0)
            {
                return 0.0;
            }

            var ux = (a.End[0] - a.Start[0]) / len;
            var uy = (a.End[1] - a.Start[1]) / len;
            double At(double[] p) => (p[0] - a.Start[0]) * ux + (p[1] - a.Start[1]) * uy;
            var aLo = 0.0;
            var aHi = len;
            var bLo = Math.Min(At(b.Start), At(b.End));
            var bHi = Math.Max(At(b.Start), At(b.End));
            var shorter = Math.Min(aHi - aLo, bHi - bLo);
            // b's extent is measured along a's axis. With a over 0–4000 and b over 2000–6000, 2000
            // shared over a shorter length of 4000 gives 0.5.
            return shorter < 1.0 ? 0.0 : Math.Max(0.0, Math.Min(aHi, bHi) - Math.Max(aLo, bLo)) / shorter;
        }
    }
}
