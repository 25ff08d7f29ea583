/*
 * Reads the outline of a contour plate or polybeam as a list of polygon points and returns it with
 * the part's identity, profile, material and bounding box. Both public single-part entry points
 * and the list entry point run their work inside GlobalPlane.Run. OutlineInGlobal resolves the
 * GUID, takes the contour by part type, evaluates it through ReadPolygon and rejects an empty or
 * oversized polygon. OutlineResultInGlobal builds on that result and, when includeCuts is set and
 * the object is a contour plate, adds the as-built outline from PartSectionOperations; GetOutlines
 * applies the same per-id read to a list through PartRows.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using TeklaMcpServer.Models;
using T3D = Tekla.Structures.Geometry3d;
using TM = Tekla.Structures.Model;
namespace TeklaMcpServer.Services;
public static class PlateOutlineOperations
{
    /// <summary>
    /// Upper bound on the points OutlineInGlobal returns; a larger polygon throws instead of being
    /// truncated.
    /// </summary>
    public const int MaxOutlinePoints = 1000;

    // A closing point this close to the first point is that point repeated.
    // Modeling works in millimetres, so a thousandth of one is far below anything real detailing draws.
    private const double SamePointMm = 0.001;

    public static PartOutlineDto GetOutline(TM.Model model, string guid)
        => GlobalPlane.Run(model, () => OutlineInGlobal(model, guid));

    private static PartOutlineDto OutlineInGlobal(TM.Model model, string guid)
    {
        // A failed resolve becomes an ArgumentException carrying the resolver's message; an object
        // that resolves but is not a Part is rejected next.
        var resolved = ModelEditOperations.Resolve(model, guid, out var resolveError)
            ?? throw new ArgumentException(resolveError);
        if (resolved is not TM.Part part)
            throw new ArgumentException($"Object {guid} is {ModelEditOperations.NotAPart(resolved)}; obdedor_get_part_geometry(outline=true) covers parts with a contour (contour plates, polybeams).");

        // Only ContourPlate and PolyBeam supply a contour here; any other part type, such as a
        // beam, yields null and throws below.
        TM.Contour? contour = part switch
        {
            TM.ContourPlate cp => cp.Contour,
            TM.PolyBeam pb => pb.Contour,
            _ => null,
        };
        if (contour is null)
            throw new ArgumentException($"{part.GetType().Name} {guid} has no contour to read; obdedor_get_part_geometry(outline=true) covers contour plates and polybeams. For a beam or column, obdedor_get_part_geometry without outline gives its lines, axes and boxes.");

        var polygon = ReadPolygon(contour);
        if (polygon.Count == 0)
            throw new ArgumentException($"{part.GetType().Name} {guid}: the contour produced no polygon points (a degenerate or not-yet-generated part?).");
        // Counted after ReadPolygon drops a repeated closing point, so 1001 points whose last
        // repeats the first count as 1000 and pass.
        if (polygon.Count > MaxOutlinePoints)
            throw new ArgumentException(
                $"{part.GetType().Name} {guid}: the evaluated polygon has {polygon.Count} points, over the {MaxOutlinePoints} " +
                "limit; read it with a script instead.");

        // Axis-aligned bounding box from per-axis minimum and maximum; the polygon is known to be
        // non-empty here, so Min and Max cannot fail on an empty sequence.
        double minX = polygon.Min(p => p.X), minY = polygon.Min(p => p.Y), minZ = polygon.Min(p => p.Z);
        double maxX = polygon.Max(p => p.X), maxY = polygon.Max(p => p.Y), maxZ = polygon.Max(p => p.Z);

        return new PartOutlineDto(
            part.Identifier.GUID.ToString(),
            part.Identifier.ID,
            part.GetType().Name,
            part.Profile?.ProfileString,
            part.Material?.MaterialString,
            polygon.Count,
            polygon,
            new PointDto(minX, minY, minZ),
            new PointDto(maxX, maxY, maxZ),
            "Global coordinates in mm, in order around the outline (chamfers evaluated); the active work plane does not affect the result. " +
            "For a contour plate this is the OUTER contour: holes are boolean cuts, not part of the outline (includeCuts: true adds the as-built shape " +
            "with notches, copes and holes). For a polybeam it is the path polyline, not the cross-section.");
    }

    public static PartOutlineResultDto GetOutline(TM.Model model, string guid, bool includeCuts, string solid, int maxPoints)
        => GlobalPlane.Run(model, () => OutlineResultInGlobal(model, guid, includeCuts, solid, maxPoints));

    public static PartGeometryListDto GetOutlines(TM.Model model, IReadOnlyList<string> ids, bool includeCuts, string solid, int maxPoints)
        => GlobalPlane.Run(model, () =>
        {
            // The whole list is read inside one GlobalPlane.Run call rather than one per id.
            var rows = PartRows.Read(ids, id => OutlineResultInGlobal(model, id, includeCuts, solid, maxPoints));
            return new PartGeometryListDto(rows.Count, PartRows.Failed(rows), rows, PartRows.Summary(rows, "outlines"));
        });

    private static PartOutlineResultDto OutlineResultInGlobal(TM.Model model, string guid, bool includeCuts, string solid, int maxPoints)
    {
        // The plain outline is read first, so a missing or contour-less object throws before
        // includeCuts is even looked at.
        var outline = OutlineInGlobal(model, guid);
        if (!includeCuts)
            return PartOutlineResultDto.From(outline, null, null);

        // Resolved again because OutlineInGlobal returns only the DTO; a polybeam here gets its
        // outline plus a note instead of an error, and a resolver message, when present, replaces
        // that note.
        var resolved = ModelEditOperations.Resolve(model, guid, out var resolveError);
        if (resolved is not TM.ContourPlate plate)
            return PartOutlineResultDto.From(outline, null,
                string.IsNullOrEmpty(resolveError) ? $"includeCuts applies to contour plates only; for a {outline.PartType} use obdedor_get_part_section." : resolveError);
        return PartOutlineResultDto.From(outline, PartSectionOperations.AsBuiltOutline(plate, solid, maxPoints, outline.PointCount), null);
    }

    // CalculatePolygon approximates the contour's circular arcs, so the polygon is the outline at the
    // model's chosen geometry precision rather than exact arc primitives.
    internal static List<PointDto> ReadPolygon(TM.Contour contour)
    {
        // A false return and a null polygon are treated alike and both throw.
        if (!contour.CalculatePolygon(out var polygon) || polygon is null)
            throw new ArgumentException("Contour.CalculatePolygon could not approximate the contour.");

        var points = new List<PointDto>();
        foreach (T3D.Point p in polygon.Points)
            points.Add(new PointDto(p.X, p.Y, p.Z));

        // A polygon closed by repeating its first point loses the repeat.
        if (points.Count > 1 && Distance3(points[0], points[points.Count - 1]) < SamePointMm)
            points.RemoveAt(points.Count - 1);
        return points;
    }

    internal static double Distance3(PointDto a, PointDto b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
