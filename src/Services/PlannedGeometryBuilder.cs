using System.Linq;
using System;
using System.Collections.Generic;
namespace TeklaMcpServer.Services;

/// <summary>A planned bolt group in PLAIN-C# form: a point list and a size.</summary>
public sealed record PlannedBoltGroup(string Name, IReadOnlyList<TeklaMcpServer.Models.PointDto> Positions, double Size);

/// <summary>A planned overlay polyline (open) in PLAIN-C# form.</summary>
public sealed record PreviewPolyline(string Name, string Kind, IReadOnlyList<TeklaMcpServer.Models.PointDto> Points);

/// <summary>
/// Tekla-FREE geometry builders for plate planning: an oriented plate outline and a bolt
/// group. Kept free of <c>Tekla.Structures.*</c> so the invariants are unit-testable.
/// </summary>
internal static class PlannedGeometryBuilder
{
    /// <summary>A plate outline from corners + thickness, carrying the outline's own normal.</summary>
    public static PlannedPlate Plate(string name, IReadOnlyList<Vec3> corners, double thickness)
    {
        // The stored normal follows corner order, so reversing the corners flips it and swaps
        // which face the preview calls A and B.
        Vec3 n = Normal(corners);
        return new PlannedPlate(name, corners.Select(c => c.ToPoint()).ToList(), thickness,
            new TeklaMcpServer.Models.PointDto(Math.Round(n.X, 6), Math.Round(n.Y, 6), Math.Round(n.Z, 6)));
    }

    /// <summary>A bolt group whose size is given directly (already in mm).</summary>
    public static PlannedBoltGroup Bolts(string name, IEnumerable<Vec3> positions, double size) =>
        new(name, positions.Select(p => p.ToPoint()).ToList(), size);

    /// <summary>
    /// Newell's-method normal of a (roughly planar) polygon, normalized. Degenerate / zero-area
    /// input falls back to +Z so a caller always gets a usable axis. Corner order sets the sign.
    /// </summary>
    public static Vec3 Normal(IReadOnlyList<Vec3> corners)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < corners.Count; i++)
        {
            // The modulo wraps the last corner back to the first, closing the polygon without
            // repeating a corner.
            Vec3 a = corners[i], b = corners[(i + 1) % corners.Count];
            // Each edge adds twice the projected area onto the plane it spans, so the sum is an
            // area-weighted normal; a unit square in XY gives (0, 0, 2).
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        var n = new Vec3(x, y, z);
        // Collinear, repeated or fewer than three corners sum to almost zero, so +Z is returned
        // instead of dividing by that length.
        return n.Length < 1e-9 ? new Vec3(0, 0, 1) : n.Normalized();
    }
}
