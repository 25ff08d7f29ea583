/*
 * Turns a part's solid into face planes. ReadFaces walks each face's loops and keeps the largest
 * loop as the outline. Group merges faces that share a normal and plane offset into FaceGroup
 * objects. Label then names those groups against a beam's member frame or a plate's outline
 * normal. ThicknessFromFaces and Message read the merged groups, while ReadLine, P, R1 and ToDto
 * shape points and boxes for output, rounded to 0.1 mm. Group must run before Label and
 * ThicknessFromFaces, because both work only on the grouped faces and each group's fixed
 * first-face normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using TeklaMcpServer.Models;
using TModel = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Face reading, grouping and labelling, thickness and the summary message for
/// <see cref="PartGeometryOperations"/>.
/// </summary>
public static partial class PartGeometryOperations
{
    /// <summary>
    /// Up to this many points of a line come back. The total length is measured from all the
    /// points before any is dropped.
    /// </summary>
    private const int MaxLinePoints = 200;

    /// <summary>
    /// Faces gathered before the gathering stops, so a degenerate solid cannot run on without bound.
    /// </summary>
    private const int MaxFacesRead = 5000;

    /// <summary>
    /// Vertices returned per face and overall when <c>faceVertices</c> is on.
    /// </summary>
    private const int MaxVerticesPerFace = 64;
    private const int MaxVerticesTotal = 1500;

    /// <summary>Faces whose plane offsets differ by less than this many mm lie in the same plane.</summary>
    private const double SamePlaneMm = 0.5;

    /// <summary>
    /// How long faces are read before stopping; the clock is checked before each face, beside the
    /// count cap above.
    /// </summary>
    private static readonly TimeSpan FaceTimeBudget = TimeSpan.FromSeconds(10.0);

    /// <summary>One face of the solid.</summary>
    /// <param name="Outer">The face's largest loop, after <see cref="SectionGeometry"/> cleaning.</param>
    private sealed record RawFace(Vec3 Normal, Vec3 Centroid, double Area, int VertexCount,
        int HoleCount, List<Vec3> Outer);

    /// <summary>Normals within 0.1 degree count as the same direction.</summary>
    private static readonly double SameNormalCos = Math.Cos(0.1 * Math.PI / 180.0);
    /// <summary>
    /// AxisCos admits a group to a frame direction when its normal is within 1 degree of that
    /// direction. EdgeSin marks a plate face as an edge when its normal is within 1 degree of
    /// perpendicular to the outline normal.
    /// </summary>
    private static readonly double AxisCos = Math.Cos(1.0 * Math.PI / 180.0);
    private static readonly double EdgeSin = Math.Sin(1.0 * Math.PI / 180.0);

    /// <summary>
    /// The solid's faces, each with its largest loop as outline and that loop's area less its holes.
    /// </summary>
    private static (List<RawFace> Faces, bool Truncated) ReadFaces(Solid solid)
    {
        var faces = new List<RawFace>();
        var stopwatch = Stopwatch.StartNew();
        var faceEnumerator = solid.GetFaceEnumerator();
        while (faceEnumerator.MoveNext())
        {
            // The cap is checked before each face is read, so a solid with exactly MaxFacesRead
            // faces still comes back untruncated. When the count cap or the time budget stops the
            // walk, the faces gathered so far are kept.
            if (faces.Count >= MaxFacesRead || stopwatch.Elapsed > FaceTimeBudget)
            {
                return (faces, true);
            }

            Face? face = faceEnumerator.Current;
            if (face == null)
            {
                continue;
            }

            var loops = new List<List<Vec3>>();
            var loopEnumerator = face.GetLoopEnumerator();
            while (loopEnumerator.MoveNext())
            {
                Loop? loop = loopEnumerator.Current;
                if (loop == null)
                {
                    continue;
                }

                var loopVertices = new List<Vec3>();
                var vertexEnumerator = loop.GetVertexEnumerator();
                while (vertexEnumerator.MoveNext())
                {
                    Point vertex = vertexEnumerator.Current;
                    if (vertex != null)
                    {
                        loopVertices.Add(SolidProbe.ToVec3(vertex));
                    }
                }

                // A loop left with fewer than three points after cleaning is dropped, and a face
                // with no loop left is skipped entirely.
                loopVertices = SectionGeometry.Clean(loopVertices);
                if (loopVertices.Count >= 3)
                {
                    loops.Add(loopVertices);
                }
            }

            if (loops.Count == 0)
            {
                continue;
            }

            // Each loop's area is half the length of its Newell vector. The loop with the largest
            // area becomes the outer boundary, and IndexOf picks the first such loop on a tie.
            var loopAreas = loops.Select(l => SectionGeometry.Newell(l).Length / 2.0).ToList();
            int largest = loopAreas.IndexOf(loopAreas.Max());
            double area = loopAreas[largest];
            List<Vec3> outer = loops[largest];
            Vec3 faceNormal = face.Normal is Vector normal ? SolidProbe.ToVec3(normal).Normalized() : new Vec3(0, 0, 0);
            // When Tekla gives no normal, the zero vector falls through to here and the Newell
            // normal of the outer loop is used instead. Its direction follows that loop's winding.
            if (faceNormal.Length < 0.5)
            {
                faceNormal = SectionGeometry.Newell(outer).Normalized();
            }

            var centroid = SectionGeometry.Centroid(outer);
            // Area is the outer loop less all other loops. For example, loop areas 100, 10 and 5
            // give 2 × 100 − 115 = 85, clamped at zero. VertexCount counts every loop's points,
            // and HoleCount counts every loop except the outer one.
            faces.Add(new RawFace(faceNormal, centroid,
                Math.Max(0.0, 2.0 * area - loopAreas.Sum()),
                loops.Sum(l => l.Count), loops.Count - 1, outer));
        }

        return (faces, false);
    }

    /// <summary>Faces grouped into planes by normal direction and plane offset.</summary>
    private static List<FaceGroup> Group(List<RawFace> faces)
    {
        var groups = new List<FaceGroup>();
        foreach (RawFace face in faces)
        {
            // Grouping is greedy and depends on order: a face joins the first group whose
            // first-face normal is within 0.1 degree of its own and whose offset (normal ·
            // centroid) differs from the face's by under SamePlaneMm. For example, offsets 20.0
            // and 20.3 merge but 20.0 and 20.6 do not. Faces with opposite normals always form
            // separate groups.
            FaceGroup? group = groups.FirstOrDefault(
                g => g.Normal.Dot(face.Normal) > SameNormalCos
                    && Math.Abs(g.Offset - face.Normal.Dot(face.Centroid)) < SamePlaneMm);
            if (group == null)
            {
                groups.Add(new FaceGroup(face));
            }
            else
            {
                group.Faces.Add(face);
            }
        }

        return groups;
    }

    /// <summary>
    /// Sets FaceGroup.Label for beams from their member frame, and for plates with a measured
    /// thickness from the outline normal. Any other part, or a beam whose frame cannot be measured,
    /// leaves every label null.
    /// </summary>
    private static void Label(TModel model, Part part, List<FaceGroup> groups, PlateThickness? plate)
    {
        if (part is Beam beam)
        {
            MemberFrame frame;
            try
            {
                frame = MemberFrameOperations.Measure(model, beam, beam.Identifier.ID.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                return;
            }

            (Vec3 Direction, string Top, string Bottom)[] basis =
            {
                (frame.Up, "top", "faces up"),
                (-frame.Up, "bottom", "faces down"),
                (frame.Along, "end face", "faces end"),
                (-frame.Along, "start face", "faces start"),
                (frame.Side, "side +", "faces side +"),
                (-frame.Side, "side -", "faces side -"),
            };
            foreach ((Vec3 direction, string name, string word) in basis)
            {
                var all = groups.Where(g => g.Normal.Dot(direction) > AxisCos).ToList();
                if (all.Count == 0)
                {
                    continue;
                }

                // Among the groups facing one way, the one furthest along that direction gets the
                // short name such as "top". Any other groups facing the same way get the "faces
                // up" style wording.
                FaceGroup outer = all.OrderByDescending(g => g.Centroid.Dot(direction)).First();
                foreach (FaceGroup group in all)
                {
                    group.Label = ReferenceEquals(group, outer) ? name : word;
                }
            }
        }
        else if (plate != null)
        {
            (Vec3 Direction, string Front, string Back)[] sides =
            {
                (plate.OutlineNormal, "front", "faces front"),
                (-plate.OutlineNormal, "back", "faces back"),
            };
            foreach ((Vec3 direction, string front, string back) in sides)
            {
                var all = groups.Where(g => g.Normal.Dot(direction) > AxisCos).ToList();
                if (all.Count == 0)
                {
                    continue;
                }

                FaceGroup outer = all.OrderByDescending(g => g.Centroid.Dot(direction)).First();
                foreach (FaceGroup group in all)
                {
                    group.Label = ReferenceEquals(group, outer) ? front : back;
                }
            }

            // A group becomes "edge" only if front and back left it unlabelled and its normal lies
            // within 1 degree of the plate plane. Slanted faces keep a null label.
            foreach (FaceGroup group in groups.Where(
                g => g.Label == null && Math.Abs(g.Normal.Dot(plate.OutlineNormal)) < EdgeSin))
            {
                group.Label = "edge";
            }
        }
    }

    /// <summary>Thickness from the two largest opposite faces, if any.</summary>
    private static double? ThicknessFromFaces(List<FaceGroup> groups)
    {
        // Tries each of the six largest groups in turn, pairing it with the largest group whose
        // normal points the opposite way within 0.1 degree. Returns null when none of the six has
        // such a partner.
        var ranked = groups.OrderByDescending(g => g.Area).ToList();
        foreach (FaceGroup top in ranked.Take(6))
        {
            FaceGroup? other = ranked.FirstOrDefault(o => !ReferenceEquals(o, top)
                && o.Normal.Dot(top.Normal) < -SameNormalCos);
            if (other != null)
            {
                // Each offset carries its own normal, so n · c1 plus (−n) · c2 is the gap between
                // the two planes. For example, a top at offset 20 and a bottom at offset −12 give
                // |20 − 12| = 8 mm.
                return Math.Abs(top.Offset + other.Offset);
            }
        }

        return null;
    }

    /// <summary>
    /// Any exception from reading the position gives "unknown", so the plate description can still
    /// be built.
    /// </summary>
    private static string SafeDepth(Part part)
    {
        try
        {
            return part.Position.Depth.ToString();
        }
        catch
        {
            return "unknown";
        }
    }

    private static string Message(Part part, PartGeometryRequest request, OrientedBoxResult? box,
        double aabbVolume, PlateThickness? plate, double? faceThickness, int? faceGroups,
        int? faceted, bool facesTruncated)
    {
        var parts = new List<string>();
        if (box != null)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} {1}: oriented box {2:0.0} x {3:0.0} x {4:0.0} mm along its own x, y, z.",
                part.GetType().Name, part.Profile?.ProfileString,
                box.Lengths.X, box.Lengths.Y, box.Lengths.Z));
            // The warning appears only when the oriented box has a real volume and the
            // axis-aligned box exceeds it by more than 20 percent. For example, 1500 against 1000
            // prints 1.5x.
            if (box.Volume > 1.0 && aabbVolume > 1.2 * box.Volume)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture,
                    "Rotated: the axis-aligned box is {0:0.0}x the oriented box, so never take edges or sizes from it.",
                    aabbVolume / box.Volume));
            }
        }
        else
        {
            parts.Add("The oriented box could not be measured.");
        }

        // A measured plate thickness takes precedence over the face-based one, so at most one
        // thickness sentence is written.
        if (plate != null)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture,
                "Plate thickness {0:0.0} mm (materialSide).", plate.Thickness));
        }
        else if (faceThickness is double thickness)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture,
                "Thickness {0:0.0} mm between the two largest opposite faces.", thickness));
        }

        if (!request.Faces)
        {
            parts.Add("faces=true lists the face planes.");
        }
        else
        {
            parts.Add(
                $"{faceGroups} distinct face plane(s), largest first, up to maxFaces={request.MaxFaces}"
                + (faceted is > 0 ? $"; {faceted} small facet(s) (a curved surface split into flat faces)" : string.Empty)
                + (facesTruncated ? $"; STOPPED after {MaxFacesRead} faces or {FaceTimeBudget.TotalSeconds:0} s, so the list may be incomplete" : string.Empty)
                + ". normal is Tekla's Face.Normal (outward not verified).");
        }

        parts.Add("Global mm.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Centre and lengths are rounded to 0.1 mm, and the volume to a whole number.
    /// </summary>
    internal static OrientedBoxDto ToDto(OrientedBoxResult box) =>
        new(P(box.Centre), new CoordinateSystemAxesDto(
                box.AxisX.ToVector(), box.AxisY.ToVector(), box.AxisZ.ToVector()),
            new VectorDto(R1(box.Lengths.X), R1(box.Lengths.Y), R1(box.Lengths.Z)),
            Math.Round(box.Volume, 0));

    private static PointDto P(Vec3 v) => new(R1(v.X), R1(v.Y), R1(v.Z));
    private static double R1(double value) => Math.Round(value, 1);

    /// <summary>
    /// Reads one line's points, tolerating a null or empty list and a failing call.
    /// </summary>
    private static PartLineDto? ReadLine(Func<ArrayList> read)
    {
        try
        {
            ArrayList? raw = read();
            if (raw == null)
            {
                return null;
            }

            // Entries that are not Points are dropped. The length sums the straight segments
            // between consecutive points, so a line from (0,0,0) to (3,4,0) measures 5.
            var points = raw.OfType<Point>().Select(SolidProbe.ToVec3).ToList();
            if (points.Count == 0)
            {
                return null;
            }

            double length = 0.0;
            for (int i = 1; i < points.Count; i++)
            {
                length += (points[i] - points[i - 1]).Length;
            }

            return new PartLineDto(points.Count, R1(length),
                points.Take(MaxLinePoints).Select(P).ToList(),
                points.Count > MaxLinePoints);
        }
        catch
        {
            // Any exception from the read or the conversion gives null, the same result as having
            // no line.
            return null;
        }
    }

    /// <summary>
    /// Normal and Offset are fixed by the first face added, so later faces are compared against
    /// that face rather than against an average. Area and Centroid are recomputed from all faces on
    /// every read.
    /// </summary>
    private sealed class FaceGroup
    {
        public FaceGroup(RawFace first)
        {
            Normal = first.Normal;
            Offset = first.Normal.Dot(first.Centroid);
            Faces = new List<RawFace> { first };
        }

        public Vec3 Normal { get; }
        public double Offset { get; }
        public List<RawFace> Faces { get; }
        public double Area => Faces.Sum(f => f.Area);

        public Vec3 Centroid
        {
            get
            {
                double area = Area;
                // A group whose faces all have near-zero area would divide by zero, so it falls
                // back to the first face's centroid. Otherwise the centroid is the area-weighted
                // mean of its faces' centroids.
                if (area < 1e-9)
                {
                    return Faces[0].Centroid;
                }

                return Faces.Aggregate(new Vec3(0, 0, 0), (sum, f) => sum + f.Centroid * f.Area)
                    * (1.0 / area);
            }
        }

        public string? Label { get; set; }
    }
}
