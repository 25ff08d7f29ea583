/*
 * Works out where a Tekla part's solid meets a plane and returns the outline and hole polygons in
 * plane coordinates (u, v), with counts, extents, areas and a text summary. Single and batch
 * requests run inside GlobalPlane.Run and go through SectionInGlobal. That method resolves the
 * part and its solid, then picks a plane: a batch-wide shared plane, a station on a member frame,
 * a contour plate's mid-thickness, or an explicit plane or three points. It then calls Cut, which
 * checks the loops from IntersectAllFaces against GetAllIntersectionPoints and can fall back to
 * the deprecated Intersect. MeasurePlate finds a plate's thickness by casting lines through its
 * solid, and both the midPlane option and AsBuiltOutline rely on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TsPoint = Tekla.Structures.Geometry3d.Point;
using TsVector = Tekla.Structures.Geometry3d.Vector;

namespace TeklaMcpServer.Services;

/// <summary>Where a solid cuts a plane — the outline and the holes.</summary>
public static class PartSectionOperations
{
    /// <summary>Cap on the items read from IntersectAllFaces, so a very messy intersection can't stall the call to Tekla.</summary>
    private const int MaxAllFacesItems = 20000;

    /// <summary>Where the solid of one part cuts the plane.</summary>
    public static PartSectionDto GetSection(Model model, PartSectionRequest request)
    {
        // Passing null as the shared plane makes SectionInGlobal resolve this part's own plane
        // from the request.
        return GlobalPlane.Run(model, () => SectionInGlobal(model, request, null));
    }

    /// <summary>
    /// The same cut through many parts. A plane or three points given in the options are resolved once and shared by every part;
    /// otherwise each part resolves its own plane (station, midPlane, or its default).
    /// </summary>
    public static PartSectionListDto GetSections(Model model, IReadOnlyList<string> ids, PartSectionRequest options)
    {
        return GlobalPlane.Run(model, () =>
        {
            // This runs before any part is read, so an invalid explicit plane or a grid location
            // that cannot be resolved throws here and fails the whole batch instead of a single
            // row.
            var shared = SharedPlane(model, options);
            // Each part gets a copy of the options that differs only in Guid, so every row uses
            // the same solid type, maxPoints and plane settings.
            var reads = PartRows.Read(ids, id => SectionInGlobal(model, options with { Guid = id }, shared));
            return new PartSectionListDto(reads.Count, PartRows.Failed(reads), reads, PartRows.Summary(reads, "sections"));
        });
    }

    /// <summary>The plane every part in the batch shares, or null when each part's own is to be resolved.</summary>
    private static (SectionPlane plane, string resolution)? SharedPlane(Model model, PartSectionRequest request)
    {
        // Null is returned only when neither plane nor through is given, which leaves station,
        // midPlane or the default to be resolved for each part.
        return request.Plane == null && request.Through == null ? null : ExplicitPlane(model, request);
    }

    /// <summary>
    /// A frame is only returned by the station branch of BuildPlane, so the profile comparison in
    /// the reading appears only for station cuts and never for shared, midPlane or explicit planes.
    /// </summary>
    private static PartSectionDto SectionInGlobal(Model model, PartSectionRequest request, (SectionPlane plane, string resolution)? shared)
    {
        // Resolve returns null and fills the error text when the id does not resolve, and that
        // text becomes the validation message.
        var obj = ModelEditOperations.Resolve(model, request.Guid, out var error) ?? throw new ModelEditValidationException(error);
        if (obj is not Part part) throw new ModelEditValidationException($"Object {request.Guid} is {ModelEditOperations.NotAPart(obj)}.");

        var type = SolidProbe.CreationType(request.Solid);
        var solid = RequireSolid(part, type, request.Guid);

        SectionPlane plane;
        string resolution;
        MemberFrame? frame;
        if (shared is { } resolved)
        {
            plane = resolved.plane;
            resolution = resolved.resolution;
            frame = null;
        }
        else
        {
            (plane, resolution, frame) = BuildPlane(model, part, request, solid);
        }
        var cut = Cut(solid, plane);

        // The cap applies to the total across all loops, not to each loop. For example, with
        // MaxPoints 500 and loops of 300 and 250 points, the total is 550, so every point list is
        // dropped, while counts, areas and bounds are still returned.
        var totalPoints = cut.Loops.Sum(l => l.Points2.Count);
        var truncated = totalPoints > request.MaxPoints;

        var polygons = cut.Loops
            .Select(l => new SectionPolygonDto(l.Role, l.Region, R1(l.Area), R1(l.Perimeter),
                R1(l.UMin), R1(l.UMax), R1(l.VMin), R1(l.VMax),
                l.Points2.Count,
                truncated ? null : l.Points2.Select(p => new[] { R1(p.u), R1(p.v) }).ToList()))
            .ToList();

        string? reading = null;
        if (frame != null)
        {
            // Only the first outer loop is compared against the profile's nominal height and
            // width, and a height or width that is not known is written as "unknown".
            var outer = cut.Loops.FirstOrDefault(l => l.Role == "outer");
            if (outer != null)
            {
                reading = string.Format(CultureInfo.InvariantCulture,
                    "section {0:0.0} high (v) x {1:0.0} wide (u); profile {2}: height {3}, width {4}.",
                    outer.VMax - outer.VMin, outer.UMax - outer.UMin, frame.Profile,
                    frame.Height?.ToString("0.0", CultureInfo.InvariantCulture) ?? "unknown",
                    frame.Width?.ToString("0.0", CultureInfo.InvariantCulture) ?? "unknown");
            }
        }

        // When the default plane was used, the summary starts by saying which plane was chosen, so
        // a caller who gave none can see what was cut.
        return new PartSectionDto(part.Identifier.GUID.ToString(), part.Identifier.ID, part.GetType().Name,
            part.Profile?.ProfileString, SolidProbe.DescribeCreationType(request.Solid), cut.Method,
            new SectionPlaneDto(resolution, plane.Origin.ToPoint(), plane.U.ToVector(), plane.V.ToVector(), plane.Normal.ToVector()),
            cut.RegionCount, cut.HoleCount, cut.Complete, truncated, totalPoints, polygons, reading,
            (request.DefaultPlane ? "No section plane was given: " + resolution + ". " : string.Empty) + Summarize(cut, truncated, request.MaxPoints));
    }

    /// <summary>
    /// The order of precedence is: the default fills in station or midPlane first, then station
    /// wins over midPlane, and only when neither is set does the explicit plane or three points
    /// apply.
    /// </summary>
    private static (SectionPlane plane, string resolution, MemberFrame? frame) BuildPlane(Model model, Part part, PartSectionRequest request, Solid solid)
    {
        var station = request.Station;
        var midPlane = request.MidPlane;
        MemberFrame? seen = null;

        if (request.DefaultPlane)
        {
            if (part is Beam)
            {
                // The measured frame is kept in seen so the station branch below does not have to
                // measure the member a second time.
                seen = MemberFrameOperations.Measure(model, part, request.Guid);
                // The default station is the middle of the member, measured from the start. For
                // example, a 6000 mm beam is cut at 3000 mm.
                station = new SectionStationDto("start", Math.Round(seen.Length / 2d, 1));
            }
            else if (part is ContourPlate)
            {
                midPlane = true;
            }
            else throw new ModelEditValidationException($"No section plane given, and {request.Guid} is a {part.GetType().Name}, which has no default: " +
                                                       "station {from, along} (square to a beam or column), plane {origin, normal}, or through [3 points].");
        }

        if (station is { } given)
        {
            var sectionStation = given;
            var frame = seen ?? MemberFrameOperations.Measure(model, part, request.Guid);
            // Only "end" selects the end face, ignoring case and surrounding spaces; any other
            // value, including null, measures from the start face.
            var fromEnd = string.Equals(sectionStation.From?.Trim(), "end", StringComparison.OrdinalIgnoreCase);
            // This assumes the station carries an along value.
            var distance = sectionStation.Along!.Value;
            // A distance up to 0.5 mm past the member length is accepted and then clamped below;
            // anything further is rejected.
            if (distance > frame.Length + 0.5) throw new ModelEditValidationException(string.Format(CultureInfo.InvariantCulture,
                "station.along = {0:0.#} is beyond the member, which is {1:0.#} mm long (start face to end face).", distance, frame.Length));
            // Kept just inside the end faces so the cut crosses material.
            var cutAt = Math.Max(0.1, Math.Min(distance, frame.Length - 0.1));
            // Once clamped, a 3000 mm member with along 3000 is cut at 2999.9, and along 0 is cut
            // at 0.1.
            var origin = fromEnd ? frame.FromEnd(cutAt, 0, 0) : frame.At(cutAt, 0, 0);
            // The plane's axes are the frame's side as u and up as v, and its normal is the
            // reverse of the member direction.
            var plane = new SectionPlane(origin, frame.Side, frame.Up, -frame.Along);
            // A note is added only when clamping moved the cut, so the caller can see that the
            // section is not exactly at the requested distance.
            var cut = Math.Abs(cutAt - distance) > 1e-9 ? string.Format(CultureInfo.InvariantCulture, ", cut at {0:0.0} to stay inside the material", cutAt) : string.Empty;
            var resolution = string.Format(CultureInfo.InvariantCulture,
                "station {0:0.#} mm from the {1} face of {2} ({3:0.#} mm long){4}; u = side, v = up (profile centre at 0, 0), seen looking from the start towards the end",
                distance, fromEnd ? "end" : "start", frame.Profile, frame.Length, cut);
            return (plane, resolution, frame);
        }

        if (midPlane)
        {
            // midPlane is only valid for contour plates; for other parts the message points to
            // station or an explicit plane.
            if (part is not ContourPlate plate) throw new ModelEditValidationException("midPlane is for contour plates; " + request.Guid + $" is a {part.GetType().Name}. Use station for a beam or column, or plane/through.");
            // MeasurePlate returns null when the outline is degenerate or no cast line finds
            // material, and that becomes a validation error here.
            var measured = MeasurePlate(plate, solid) ?? throw new ModelEditValidationException("Could not find the plate's material along its outline normal (no line through the outline hit the solid) for " + request.Guid + ".");
            return (measured.MidPlane, string.Format(CultureInfo.InvariantCulture,
                "midPlane: {0:0.0} mm thick plate, section at mid-thickness ({1:0.0} mm along the outline normal from the outline); {2}",
                measured.Thickness, measured.MidOffset, measured.Describe()), null);
        }

        var (explicitPlane, explicitResolution) = ExplicitPlane(model, request);
        return (explicitPlane, explicitResolution, null);
    }

    /// <summary>
    /// When both are given, plane takes precedence over through.
    /// </summary>
    private static (SectionPlane plane, string resolution) ExplicitPlane(Model model, PartSectionRequest request)
    {
        var given = request.Plane;
        if (given is not null)
        {
            // The origin is a location resolved through the grid operations, so it can be given in
            // grid syntax as well as in coordinates.
            var origin = ResolveOne(model, given.Origin, "plane.origin");
            var normal = GeometryValidation.RequireDirection(given.Normal, "plane.normal");
            var pl = SectionGeometry.PlaneFromNormal(origin, normal);
            return (pl, "plane through " + GridSyntax.Describe(given.Origin)
                + "; u = global X projected into the plane (Y if the plane is square to X), v = normal x u, turned so v points up where the plane is not horizontal");
        }

        // Every listed location is resolved, and any one that fails raises an error named by its
        // index, but only the first three define the plane.
        var points = request.Through!.Select((l, i) => ResolveOne(model, l, $"through[{i}]")).ToList();
        // PlaneThrough returns null with a message when the three points do not define a plane.
        var plane = SectionGeometry.PlaneThrough(points[0], points[1], points[2], out var error)
                    ?? throw new ModelEditValidationException($"through: {error}.");
        return (plane, "plane through the 3 given points (origin = the first); u = global X projected into the plane, v = normal x u, turned so v points up where the plane is not horizontal");
    }

    private static Vec3 ResolveOne(Model model, LocationDto location, string name)
    {
        // A one-element request is sent and its first result read; a null point means the
        // resolution text carries the reason.
        var (point, resolution) = GridOperations.Resolve(model, new[] { location })[0];
        if (point != null) return Vec3.From(point);
        throw new ModelEditValidationException($"{name}: {resolution}");
    }

    /// <summary>
    /// Other operations use this as well; it throws when the part has no solid of the requested
    /// type or Tekla reports that solid as invalid.
    /// </summary>
    internal static Tekla.Structures.Model.Solid RequireSolid(Part part, Solid.SolidCreationTypeEnum type, string guid)
    {
        var solid = part.GetSolid(type);
        if (solid == null || !solid.IsValid())
            throw new ModelEditValidationException($"{part.GetType().Name} {guid} has no valid {type} solid (not generated, or a failed solid in Tekla).");
        return solid;
    }

    /// <summary>
    /// Where <paramref name="solid"/> cuts <paramref name="plane"/>. The loops from <c>Solid.IntersectAllFaces</c> are used when every point
    /// from <c>Solid.GetAllIntersectionPoints</c> lies on them; otherwise the deprecated <c>Solid.Intersect</c>'s loops are used when they
    /// account for more of those points (or the first call gave none). When the points could not be read, the answer is labelled unchecked.
    /// </summary>
    internal static SectionCut Cut(Tekla.Structures.Model.Solid solid, SectionPlane plane)
    {
        // Tekla's intersection calls take the plane as three points on it.
        var (a, b, c) = plane.ThreePoints();
        var pa = SolidProbe.ToPoint(a);
        var pb = SolidProbe.ToPoint(b);
        var pc = SolidProbe.ToPoint(c);

        List<SectionLoop>? structured = null;
        string? gatedWarning = null;
        try
        {
            var raw = new List<List<Vec3>>();
            var e = solid.IntersectAllFaces(pa, pb, pc);
            // The cap is checked after each MoveNext, so at most 20000 top-level items are
            // collected before reading stops.
            var seen = 0;
            while (e != null && e.MoveNext() && seen++ < MaxAllFacesItems) CollectLoops(e.Current, raw, 0);
            structured = SectionGeometry.BuildLoops(plane, raw);
        }
        catch (Exception e)
        {
            // The exception text is kept so that, if the deprecated call is used instead, the
            // method label can say why.
            gatedWarning = e.Message;
        }

        // Points on the intersection the structured curves did not account for: 0 means the section cannot be missing a piece.
        List<Vec3>? gatedPoints = null;
        // A failure here leaves gatedPoints null, and the result is then labelled as unchecked.
        try { gatedPoints = Points(solid.GetAllIntersectionPoints(pa, pb, pc)); } catch { }
        // int.MaxValue stands for "not verifiable", so any counted result from the fallback
        // compares as better.
        var gatedMisses = structured == null || gatedPoints == null ? int.MaxValue : SectionGeometry.CountUnaccounted(plane, gatedPoints, structured);
        // This is the early return: the structured loops are used when they exist and account for
        // every intersection point.
        if (structured is { Count: > 0 } && gatedPoints != null && gatedMisses == 0)
            return new SectionCut(structured, "Solid.IntersectAllFaces", 0, gatedPoints.Count);

        List<SectionLoop>? alt = null;
        try
        {
            var rawAlt = new List<List<Vec3>>();
            // The deprecated call is only reached when the structured loops could not be
            // confirmed.
            CollectLoops(solid.Intersect(pa, pb, pc), rawAlt, 0);
            alt = SectionGeometry.BuildLoops(plane, rawAlt);
        }
        catch { }

        // Without the intersection points nothing can be checked: the deprecated overload is used only when IntersectAllFaces gave no loops.
        if (gatedPoints == null)
        {
            // With nothing to compare against, the fallback is used only if IntersectAllFaces
            // produced no loops at all.
            var useAlt = (structured == null || structured.Count == 0) && alt is { Count: > 0 };
            // The miss count of 0 and the point total of -1 mark this result as one that was not
            // checked against the intersection points.
            return new SectionCut(useAlt ? alt! : structured ?? new List<SectionLoop>(),
                (useAlt ? "Solid.Intersect (deprecated)" : "Solid.IntersectAllFaces") + " (unchecked: GetAllIntersectionPoints failed)", 0, -1);
        }

        var altMisses = alt == null ? int.MaxValue : SectionGeometry.CountUnaccounted(plane, gatedPoints, alt);
        // The fallback wins when it has loops and the structured result is empty or misses more
        // points. For example, 4 misses against 0 chooses Intersect; a tie keeps
        // IntersectAllFaces.
        if (alt is { Count: > 0 } && (structured == null || structured.Count == 0 || altMisses < gatedMisses))
            return new SectionCut(alt, "Solid.Intersect (deprecated; IntersectAllFaces " + (gatedWarning == null ? "accounted for fewer points)" : "threw: " + gatedWarning + ")"), altMisses, gatedPoints.Count);

        structured ??= new List<SectionLoop>();
        // When no structured loops exist, every intersection point counts as missed.
        return new SectionCut(structured, "Solid.IntersectAllFaces", structured.Count == 0 ? gatedPoints.Count : gatedMisses, gatedPoints.Count);
    }

    /// <summary>Walks an intersection's nested collection of curve loops into 3D point lists, one per loop; ignores anything that is not a point.</summary>
    internal static void CollectLoops(object? item, List<List<Vec3>> into, int depth)
    {
        // Strings are excluded because they enumerate as characters, and nesting deeper than three
        // levels is ignored.
        if (item is not System.Collections.IEnumerable enumerable || item is string || depth > 3) return;
        var children = enumerable.Cast<object?>().ToList();
        // A non-empty collection made only of points counts as one loop; mixed or nested
        // collections are searched further, and empty ones add nothing.
        if (children.Count > 0 && children.All(e => e is TsPoint))
        {
            into.Add(children.Cast<TsPoint>().Select(SolidProbe.ToVec3).ToList());
            return;
        }

        foreach (var child in children) CollectLoops(child, into, depth + 1);
    }

    /// <summary>Every point the intersection returned, capped at 100000.</summary>
    internal static List<Vec3> Points(object? source)
    {
        var points = new List<Vec3>();
        // The source may be an enumerator or an enumerable, and anything else gives an empty list.
        var e = source as System.Collections.IEnumerator ?? (source as System.Collections.IEnumerable)?.GetEnumerator();
        // Only points count toward the cap, and items that are not points are skipped.
        while (e != null && e.MoveNext() && points.Count < 100000)
            if (e.Current is TsPoint p) points.Add(SolidProbe.ToVec3(p));
        return points;
    }

    /// <summary>
    /// A contour plate's thickness, measured rather than invented: lines are cast along the outline's normal through the solid, and the
    /// first one that finds material gives the plate's extent along that normal.
    /// </summary>
    internal static PlateThickness? MeasurePlate(ContourPlate plate, Tekla.Structures.Model.Solid solid)
    {
        var outline = PlateOutlineOperations.ReadPolygon(plate.Contour).Select(Vec3.From).ToList();
        // Fewer than three corners cannot define a plate plane.
        if (outline.Count < 3) return null;
        // The Newell normal of the outline polygon is normalised; a result much shorter than unit
        // length means a degenerate outline, which is rejected.
        var normal = SectionGeometry.Newell(outline).Normalized();
        if (normal.Length < 0.5) return null;
        var centre = SectionGeometry.Centroid(outline);

        // The centre, then for every corner: halfway towards it, just either side of its edge's middle, and most of the way towards it.
        var casts = new List<Vec3> { centre };
        // Depending on the outline's winding, inward can point out of the plate, which is why
        // casts are made 2 mm to both sides of each edge's middle.
        for (var i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Count];
            var inward = normal.Cross(b - a).Normalized();
            var edgeMid = (a + b) * 0.5;
            casts.Add(centre + ((a - centre) * 0.5));
            casts.Add(edgeMid + (inward * 2d));
            casts.Add(edgeMid - (inward * 2d));
            casts.Add(centre + ((a - centre) * 0.85));
        }
        // Each corner adds four casts after the centre, so only the first 19 corners are fully
        // tried within the 80-cast limit.
        foreach (var start in casts.Take(80))
        {
            var extent = SolidProbe.ExtentAlong(solid, SolidProbe.ToPoint(start), new TsVector(normal.X, normal.Y, normal.Z), 10000);
            // A hit shorter than 0.1 mm is treated as grazing and skipped; the first real hit
            // gives the near and far extents.
            if (extent is null || extent.Value.Far - extent.Value.Near <= 0.1) continue;
            return new PlateThickness(centre, normal, extent.Value.Near, extent.Value.Far, outline);
        }

        return null;
    }

    /// <summary>One structured read of a plate's as-built outline: its mid-thickness cut.</summary>
    internal static AsBuiltOutlineDto AsBuiltOutline(ContourPlate plate, string solidName, int maxPoints, int outlinePoints)
    {
        // Unlike SectionInGlobal, a missing solid or thickness is reported in the notes of the
        // returned result rather than thrown.
        var type = SolidProbe.CreationType(solidName);
        var name = SolidProbe.DescribeCreationType(solidName);
        var solid = plate.GetSolid(type);
        if (solid == null || !solid.IsValid())
            return new AsBuiltOutlineDto(name, "none", false, false, 0, 0, null, null, null, null, null,
                $"The plate has no valid {type} solid, so the as-built outline could not be read.");

        var thickness = MeasurePlate(plate, solid);
        if (thickness is null)
            return new AsBuiltOutlineDto(name, "none", false, false, 0, 0, null, null, null, null, null,
                "No line along the outline normal hit the plate's solid, so its mid-plane could not be found.");

        var cut = Cut(solid, thickness.MidPlane);
        var outers = cut.Loops.Where(l => l.Role == "outer").ToList();
        var outer = outers.FirstOrDefault();
        // Holes are taken only from region 0, and further outer loops go to otherRegions without
        // their holes.
        var holes = cut.Loops.Where(l => l.Role == "hole" && l.Region == 0).ToList();
        var others = outers.Skip(1).ToList();
        // Truncation here counts 3D points across all loops, including the extra regions.
        var total = cut.Loops.Sum(l => l.Points3.Count);
        IReadOnlyList<PointDto> Global(SectionLoop loop) => loop.Points3.Select(p => new PointDto(R1(p.X), R1(p.Y), R1(p.Z))).ToList();
        var truncated = total > maxPoints;

        // Area is net of the section's own holes.
        var area = outer == null ? 0d : outer.Area - holes.Sum(h => h.Area);
        // cut.Warning is appended as it is, in both the empty and the filled note.
        var notes = outer == null
            ? "The mid-plane cut returned no polygon." + cut.Warning
            : $"As-built mid-thickness section ({name}): {outer.Points3.Count} corners (the contour has {outlinePoints}), {holes.Count} hole(s)" +
              (holes.Count == 0 ? string.Empty : " (" + string.Join(", ", holes.Take(8).Select(SectionGeometry.DescribeHole)) + (holes.Count > 8 ? ", ..." : string.Empty) + ")") +
              (others.Count == 0 ? string.Empty : $", and {others.Count} further separate piece(s) in otherRegions") +
              FormattableString.Invariant($". Global coordinates on the plate's mid-plane, {thickness.MidOffset:0.0} mm from the outline plane. ") +
              $"Notches, copes and cuts are in 'outer'; bolt holes appear only if Tekla's solid contains them (unverified)." +
              (truncated ? $" {total} points in total is over maxPoints ({maxPoints}), so the point lists are left out; raise maxPoints." : string.Empty) + cut.Warning;
        // When over maxPoints, every point list is null, but the area, thickness and mid-offset
        // are still returned.
        return new AsBuiltOutlineDto(name, cut.Method, cut.Complete, truncated, cut.RegionCount,
            R1(area),
            outer == null || truncated ? null : Global(outer),
            truncated ? null : holes.Select(Global).ToList(),
            truncated || others.Count == 0 ? null : others.Select(Global).ToList(),
            R1(thickness.Thickness), R1(thickness.MidOffset), notes);
    }

    /// <summary>
    /// With no loops, a complete check means the plane misses the part; otherwise Tekla's result
    /// was empty, and its warning is appended.
    /// </summary>
    private static string Summarize(SectionCut cut, bool truncated, int maxPoints)
    {
        if (cut.Loops.Count == 0)
            return cut.Complete
                ? "The plane does not cut the part (no section). Check the plane against obdedor_get_part_geometry's box."
                : "Tekla returned no closed section polygon." + cut.Warning;

        var lines = new List<string>();
        foreach (var outer in cut.Loops.Where(l => l.Role == "outer"))
        {
            // Each region's area is net of its own holes. For example, an outer loop of 10000 mm²
            // with two 300 mm² holes reports 9400.
            var holes = cut.Loops.Where(l => l.Role == "hole" && l.Region == outer.Region).ToList();
            lines.Add(FormattableString.Invariant($"region {outer.Region}: {outer.UMax - outer.UMin:0.0} x {outer.VMax - outer.VMin:0.0} (u x v), {outer.Points2.Count} corners, area {outer.Area - holes.Sum(h => h.Area):0} mm2") +
                      (holes.Count == 0 ? string.Empty : $", {holes.Count} hole(s): " + string.Join(", ", holes.Take(8).Select(SectionGeometry.DescribeHole)) + (holes.Count > 8 ? ", ..." : string.Empty)));
        }

        // The region count comes from the cut result, and the per-region lines follow it joined by
        // semicolons.
        var text = $"{cut.RegionCount} region(s). " + string.Join("; ", lines) + ".";
        if (truncated) text += $" Over maxPoints ({maxPoints}): polygons are summarised without points; raise maxPoints to get them.";
        return text + cut.Warning;
    }

    /// <summary>
    /// Math.Round with no mode rounds midpoints to the even digit, and every reported length, area
    /// and coordinate goes through this.
    /// </summary>
    private static double R1(double value) => Math.Round(value, 1);
}
