using System;
using System.Collections.Generic;
using System.Linq;
namespace TeklaMcpServer.Services;

/// <summary>
/// The overlay "silhouette" for a PLANNED connection: each plate drawn as its two faces joined
/// at the corners, every bolt as a line along the nearest plate's normal (or an axis-aligned
/// 3-D cross when there is no plate). Built from the Tekla-free
/// <see cref="PlannedConnectionGeometry"/>, so no model write happens here. Pure given a
/// geometry, so it is unit-testable without Tekla.
/// </summary>
public static class ConnectionPreviewShapes
{
    /// <summary>Overall bolt preview length in bolt diameters (never shorter than 20 mm).</summary>
    public const double BoltLengthInDiameters = 2.5;

    /// <summary>
    /// Every planned overlay polyline for one connection: two closed <i>faces</i> per plate
    /// (the mid-plane outline shifted ± thickness/2 along the plate normal) plus one edge per
    /// corner joining them, and the bolt lines.
    /// </summary>
    public static IReadOnlyList<PreviewPolyline> Segments(PlannedConnectionGeometry geometry)
    {
        var segments = new List<PreviewPolyline>();
        foreach (PlannedPlate plate in geometry.Plates)
        {
            // A plate of fewer than three corners has no usable normal, so it draws nothing rather
            // than a flat +Z box.
            if (plate.Corners.Count < 3) continue;
            // Half thickness along the normal reaches each face from the mid-plane; a 15 mm plate
            // shifts 7.5 mm each way.
            Vec3 half = Vec3.From(plate.Normal) * (plate.Thickness / 2.0);
            var outline = plate.Corners.Select(Vec3.From).ToList();
            var faceA = outline.Select(c => c + half).Select(c => c.ToPoint()).ToList();
            var faceB = outline.Select(c => c - half).Select(c => c.ToPoint()).ToList();
            // The first point is appended again because a polyline is open; this closes each face
            // loop.
            segments.Add(new PreviewPolyline(plate.Name + " face A", "plate", faceA.Concat(new[] { faceA[0] }).ToList()));
            segments.Add(new PreviewPolyline(plate.Name + " face B", "plate", faceB.Concat(new[] { faceB[0] }).ToList()));
            // faceA[i] and faceB[i] come from the same corner, so each edge joins matching corners
            // of the two faces.
            for (int i = 0; i < outline.Count; i++)                  // the plate's own edges, through its own corners
                segments.Add(new PreviewPolyline(plate.Name + " edge " + (i + 1), "plate",
                    new[] { faceA[i], faceB[i] }));
        }
        foreach (PlannedBoltGroup group in geometry.BoltGroups)
        {
            // The 20 mm floor keeps small or zero-size bolts visible; an M20 gives 50 mm, an M6
            // only 15 and so is drawn at 20.
            double len = Math.Max(20.0, group.Size * BoltLengthInDiameters);
            for (int i = 0; i < group.Positions.Count; i++)
            {
                Vec3 p = Vec3.From(group.Positions[i]);
                string name = group.Name + " bolt " + (i + 1);
                // Only distance to the plate's infinite plane counts, so a bolt can attach to a
                // coplanar plate far outside its outline.
                PlannedPlate? plate = Nearest(geometry.Plates, p);
                if (plate is null)                                   // detached bolt: axis-aligned cross
                {
                    foreach (Vec3 axis in new[] { new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1) })
                        segments.Add(new PreviewPolyline(name, "bolt",
                            new[] { (p - axis * (len / 2)).ToPoint(), (p + axis * (len / 2)).ToPoint() }));
                }
                else                                                 // along the bolt axis, through the plate
                {
                    // The line is centred on the bolt position, extending half its length each way
                    // along the plate normal.
                    Vec3 axis = Vec3.From(plate.Normal) * (len / 2);
                    segments.Add(new PreviewPolyline(name, "bolt",
                        new[] { (p - axis).ToPoint(), (p + axis).ToPoint() }));
                }
            }
        }
        return segments;
    }

    private static PlannedPlate? Nearest(IReadOnlyList<PlannedPlate> plates, Vec3 p)
    {
        PlannedPlate? best = null;
        double bestDistance = double.MaxValue;
        foreach (PlannedPlate plate in plates)
        {
            // Plates with no corners are skipped; if none remain, null sends the bolt to the cross
            // branch.
            if (plate.Corners.Count == 0) continue;
            // Distance from the bolt to the plate's plane, measured along its normal.
            double signed = Math.Abs((p - Vec3.From(plate.Corners[0])).Dot(Vec3.From(plate.Normal)));
            // Strict less-than keeps the earlier plate on ties, so plate order decides equally
            // near plates.
            if (signed < bestDistance) { bestDistance = signed; best = plate; }
        }
        return best;
    }
}
