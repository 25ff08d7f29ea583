/*
 * Works out a cube around one joint and cuts a sketch scene down to that cube. Locate chooses the
 * centre and half size by falling through several sources in turn: the plan's own box, the bounds
 * of the plan's detail parts, an end of the secondary or primary part's reference line, the whole
 * scene's bounds, and finally the origin. Either ToBox overload then builds a new scene. It clips
 * each face outline plane by plane, clips reference lines segment by segment, and keeps bolts,
 * holes and weld points by whether they lie inside. A part whose faces all fall outside is listed
 * as omitted rather than dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Learn
{
    /// <summary>Finds the box around a joint and cuts a sketch scene down to it.</summary>
    public static class LearnPictureClip
    {
        /// <summary>
        /// Lower bound for every half size Locate returns, and the fixed half size its fallback
        /// cases use; a half of 700 gives a 1400 mm cube.
        /// </summary>
        public const double MinHalf = 700d;

        public const double MaxHalf = 3000d;

        /// <summary>The centre and half size of the box around the plan's joint.</summary>
        public static (double[], double) Locate(SketchScene scene, PicturePlan plan)
        {
            var planCentre = plan.BoxCentre;
            if (planCentre != null && planCentre.Length == 3 && plan.BoxHalf is double planHalf && planHalf > 0)
            {
                // The plan's half size is clamped into the MinHalf to MaxHalf range, so 200
                // becomes 700 and 5000 becomes 3000.
                return (planCentre, Math.Min(MaxHalf, Math.Max(MinHalf, planHalf)));
            }

            // Grouping before ToDictionary keeps the first part for a repeated id instead of
            // throwing on a duplicate key; keys are the scene's string ids.
            var byId = scene.Parts
                .GroupBy(p => p.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            SketchPart Find(int? id)
            {
                // Plan ids are ints, so they are written with the invariant culture to match the
                // string keys.
                if (id.HasValue && byId.TryGetValue(id.Value.ToString(CultureInfo.InvariantCulture), out var found))
                {
                    return found;
                }

                return null;
            }

            // Detail ids with no part in the scene are skipped; the rest keep the plan's order.
            var details = plan.DetailIds
                .Select(i => i.ToString(CultureInfo.InvariantCulture))
                .Where(byId.ContainsKey)
                .Select(i => byId[i])
                .ToList();
            if (details.Count > 0)
            {
                var detailBox = Bounds(details);
                if (detailBox.HasValue)
                {
                    var (low, high) = detailBox.Value;
                    var extent = Math.Max(high[0] - low[0], Math.Max(high[1] - low[1], high[2] - low[2]));
                    // The half size grows with the largest side of the details' box: an extent of
                    // 1000 gives 0.75 * 1000 + 250 = 1000, while an extent of 200 gives 400 and is
                    // raised to 700.
                    return (Mid(detailBox.Value), Math.Min(MaxHalf, Math.Max(MinHalf, (0.75 * extent) + 250d)));
                }
            }

            var primary = Find(plan.PrimaryId);
            var secondaryLine = Find(plan.SecondaryId)?.ReferenceLine;
            // Without detail parts, the joint is placed at an end of the secondary part's
            // reference line.
            if (secondaryLine != null && secondaryLine.Count >= 2)
            {
                var ends = new[] { secondaryLine[0], secondaryLine[secondaryLine.Count - 1] };
                var primaryLine = primary?.ReferenceLine;
                if (primaryLine != null && primaryLine.Count >= 2)
                {
                    var a = ToArray(primaryLine[0]);
                    var b = ToArray(primaryLine[primaryLine.Count - 1]);
                    // That end is the one closer to the primary part's line; OrderBy is stable, so
                    // on a tie the start end wins.
                    return (ToArray(ends.OrderBy(e => DistanceToSegment(ToArray(e), a, b)).First()), MinHalf);
                }

                return (ToArray(ends[0]), MinHalf);
            }

            var line = primary?.ReferenceLine;
            if (line != null && line.Count >= 2)
            {
                var ends = new[] { line[0], line[line.Count - 1] };
                // A JointType containing "top" or "cap", in any case, picks the primary line's
                // higher end by Z; any other type picks the lower end.
                var atTop = plan.JointType.IndexOf("top", StringComparison.OrdinalIgnoreCase) >= 0
                            || plan.JointType.IndexOf("cap", StringComparison.OrdinalIgnoreCase) >= 0;
                var end = atTop
                    ? ends.OrderByDescending(e => e.Z).First()
                    : ends.OrderBy(e => e.Z).First();
                return (ToArray(end), MinHalf);
            }

            var sceneBox = Bounds(scene.Parts);
            if (sceneBox.HasValue)
            {
                return (Mid(sceneBox.Value), MinHalf);
            }

            // Reached only when the scene has no face points at all, so the box sits at the
            // origin.
            return (new double[3], MinHalf);
        }

        /// <summary>Cuts the scene to a cube of the given half size around the centre.</summary>
        public static SketchScene ToBox(SketchScene scene, double[] centre, double half)
        {
            // A centre of (0, 0, 0) with half 700 gives min (-700, -700, -700) and max (700, 700,
            // 700); the note then reports 1400 mm.
            var min = new[] { centre[0] - half, centre[1] - half, centre[2] - half };
            var max = new[] { centre[0] + half, centre[1] + half, centre[2] + half };
            var clipped = ToBox(scene, min, max);
            clipped.Notes.Add("Parts are cut to a box of "
                              + (2d * half).ToString("0", CultureInfo.InvariantCulture)
                              + " mm around the joint; cut ends are left open.");
            return clipped;
        }

        /// <summary>Cuts the scene to the box between min and max.</summary>
        public static SketchScene ToBox(SketchScene scene, double[] min, double[] max)
        {
            var result = new SketchScene();
            foreach (var part in scene.Parts)
            {
                var faces = new List<SketchFace>();
                foreach (var face in part.Faces)
                {
                    // Each face outline is clipped; holes are not clipped but kept whole only when
                    // every hole point is inside, so a hole crossing the box edge disappears.
                    var outer = ClipPolygon(face.Outer, min, max);
                    if (outer.Count >= 3)
                    {
                        faces.Add(new SketchFace
                        {
                            Outer = outer,
                            Holes = face.Holes.Where(h => h.All(p => Inside(p, min, max))).ToList(),
                        });
                    }
                }

                // Parts left with no face are reported in Omitted with a reason, so a reader of
                // the result can see they existed.
                if (faces.Count == 0)
                {
                    result.Omitted.Add(new SketchOmitted
                    {
                        Id = part.Id,
                        Label = part.Label,
                        Reason = "outside the box around the joint",
                    });
                    continue;
                }

                // The reference line is clipped separately and may come back null even when faces
                // remain.
                var line = part.ReferenceLine;
                result.Parts.Add(new SketchPart
                {
                    Id = part.Id,
                    Guid = part.Guid,
                    Label = part.Label,
                    Kind = part.Kind,
                    Role = part.Role,
                    Profile = part.Profile,
                    Faces = faces,
                    ReferenceLine = line != null && line.Count >= 2 ? ClipLine(line, min, max) : null,
                    GeometrySource = part.GeometrySource,
                });
            }

            // Bolts are kept or dropped by their single position only.
            result.Bolts.AddRange(scene.Bolts.Where(b => Inside(b.Position, min, max)));

            foreach (var weld in scene.Welds)
            {
                // Weld points outside the box are dropped rather than cut at the edge, and a weld
                // needs two inside points to stay.
                var points = weld.Points.Where(p => Inside(p, min, max)).ToList();
                if (points.Count >= 2)
                {
                    result.Welds.Add(weld.WithPoints(points));
                }
            }

            // The scene's notes come first; the cube overload appends its own note after this
            // returns.
            result.Notes.AddRange(scene.Notes);
            return result;
        }

        /// <summary>Clips a polygon to the box; empty when less than a triangle is left.</summary>
        public static List<PointDto> ClipPolygon(IReadOnlyList<PointDto> polygon, double[] min, double[] max)
        {
            var clipped = polygon.ToList();
            // Six half-space passes run, a minimum and then a maximum plane for each axis, and
            // they stop as soon as fewer than three points remain.
            for (var axis = 0; axis < 3 && clipped.Count >= 3; axis++)
            {
                clipped = ClipAgainst(clipped, axis, min[axis], true);
                if (clipped.Count < 3)
                {
                    return new List<PointDto>();
                }

                clipped = ClipAgainst(clipped, axis, max[axis], false);
            }

            return clipped.Count >= 3 ? clipped : new List<PointDto>();
        }

        /// <summary>
        /// One pass walks every edge, including the closing edge from the last point back to the
        /// first. It keeps each vertex on the kept side, counting points exactly on the plane as
        /// kept. It adds the crossing point wherever an edge changes side.
        /// </summary>
        private static List<PointDto> ClipAgainst(List<PointDto> polygon, int axis, double value, bool keepGreater)
        {
            var result = new List<PointDto>();
            for (var i = 0; i < polygon.Count; i++)
            {
                var current = polygon[i];
                var next = polygon[(i + 1) % polygon.Count];
                var currentOffset = Coordinate(current, axis) - value;
                var nextOffset = Coordinate(next, axis) - value;
                var currentKept = keepGreater ? currentOffset >= 0d : currentOffset <= 0d;
                var nextKept = keepGreater ? nextOffset >= 0d : nextOffset <= 0d;
                if (currentKept)
                {
                    result.Add(current);
                }

                if (currentKept != nextKept)
                {
                    // The two offsets differ in sign here, so the divisor is never zero; offsets
                    // of -100 and 300 give t = 0.25, a quarter of the way from current to next.
                    var t = currentOffset / (currentOffset - nextOffset);
                    result.Add(new PointDto(
                        current.X + ((next.X - current.X) * t),
                        current.Y + ((next.Y - current.Y) * t),
                        current.Z + ((next.Z - current.Z) * t)));
                }
            }

            return result;
        }

        /// <summary>Clips a polyline to the box; null when less than a segment is left.</summary>
        public static List<PointDto> ClipLine(IReadOnlyList<PointDto> line, double[] min, double[] max)
        {
            // Each segment is narrowed to the parameter range [enter, leave] that lies within all
            // three slabs, starting from the full range 0 to 1.
            var result = new List<PointDto>();
            for (var i = 0; i + 1 < line.Count; i++)
            {
                var from = line[i];
                var to = line[i + 1];
                var enter = 0d;
                var leave = 1d;
                var visible = true;
                for (var axis = 0; axis < 3 && visible; axis++)
                {
                    var start = Coordinate(from, axis);
                    var delta = Coordinate(to, axis) - start;
                    // A segment with no extent along this axis is either wholly inside the slab or
                    // wholly outside it, so only its start is tested.
                    if (Math.Abs(delta) < 1e-09)
                    {
                        visible = start >= min[axis] && start <= max[axis];
                    }
                    else
                    {
                        // From x = 0 to x = 2000 with a slab from -700 to 700, toMin is -0.35 and
                        // toMax is 0.35, so enter stays 0 and leave becomes 0.35.
                        var toMin = (min[axis] - start) / delta;
                        var toMax = (max[axis] - start) / delta;
                        enter = Math.Max(enter, Math.Min(toMin, toMax));
                        leave = Math.Min(leave, Math.Max(toMin, toMax));
                        visible = enter <= leave;
                    }
                }

                if (!visible)
                {
                    continue;
                }

                var first = new PointDto(
                    from.X + ((to.X - from.X) * enter),
                    from.Y + ((to.Y - from.Y) * enter),
                    from.Z + ((to.Z - from.Z) * enter));
                var last = new PointDto(
                    from.X + ((to.X - from.X) * leave),
                    from.Y + ((to.Y - from.Y) * leave),
                    from.Z + ((to.Z - from.Z) * leave));
                // When consecutive segments meet inside the box, their shared point is added only
                // once.
                if (result.Count == 0 || Distance(result[result.Count - 1], first) > 1e-06)
                {
                    result.Add(first);
                }

                result.Add(last);
            }

            // Fewer than two points means nothing of the line lies in the box.
            return result.Count < 2 ? null : result;
        }

        private static bool Inside(PointDto p, double[] min, double[] max)
        {
            return p.X >= min[0] && p.X <= max[0]
                && p.Y >= min[1] && p.Y <= max[1]
                && p.Z >= min[2] && p.Z <= max[2];
        }

        private static double Coordinate(PointDto p, int axis)
        {
            switch (axis)
            {
                case 0:
                    return p.X;
                case 1:
                    return p.Y;
                default:
                    return p.Z;
            }
        }

        private static double[] ToArray(PointDto p)
        {
            return new[] { p.X, p.Y, p.Z };
        }

        private static double Distance(PointDto a, PointDto b)
        {
            return Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)) + ((a.Z - b.Z) * (a.Z - b.Z)));
        }

        private static double[] Mid((double[], double[]) box)
        {
            return new[]
            {
                (box.Item1[0] + box.Item2[0]) / 2d,
                (box.Item1[1] + box.Item2[1]) / 2d,
                (box.Item1[2] + box.Item2[2]) / 2d,
            };
        }

        /// <summary>
        /// Bounds are taken over the outer points of every face only; holes and reference lines do
        /// not count, and no points at all gives null.
        /// </summary>
        private static (double[], double[])? Bounds(IEnumerable<SketchPart> parts)
        {
            double[] min = null;
            double[] max = null;
            foreach (var p in parts.SelectMany(part => part.Faces).SelectMany(face => face.Outer))
            {
                // The first point seeds both corners, so later points only widen them.
                if (min == null)
                {
                    min = new[] { p.X, p.Y, p.Z };
                }

                if (max == null)
                {
                    max = new[] { p.X, p.Y, p.Z };
                }

                min[0] = Math.Min(min[0], p.X);
                min[1] = Math.Min(min[1], p.Y);
                min[2] = Math.Min(min[2], p.Z);
                max[0] = Math.Max(max[0], p.X);
                max[1] = Math.Max(max[1], p.Y);
                max[2] = Math.Max(max[2], p.Z);
            }

            if (min == null || max == null)
            {
                return null;
            }

            return (min, max);
        }

        private static double DistanceToSegment(double[] p, double[] a, double[] b)
        {
            return JointSketch.ToSegment(p, a, b).Item1;
        }
    }
}
