using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using Part = Tekla.Structures.Model.Part;
using TM = Tekla.Structures.Model;
using TS = Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services;

/// <summary>
/// What was read back after a write batch: the shapes it produced and the support gaps found.
/// StoppedReason says why reading stopped early, if it did; Count is the number of objects read
/// and ContactsChecked the number of welds and bolt groups measured.
/// </summary>
internal sealed record PostWriteRead(
    Dictionary<string, ReadShape> Shapes,
    List<SupportGapFinding> Gaps,
    string? StoppedReason,
    int Count,
    int ContactsChecked = 0);

/// <summary>
/// Reads back the objects a structural batch ended with.
///
/// <para><b>The first pass</b> reads each object's kind, label, profile, placement points and
/// bounding box, capped by count and by time. An object that is no longer present is reported
/// as unknown.
/// </para>
///
/// <para><b>The second pass</b> tests both ends of each beam or polybeam read in the first pass
/// against the parts found within 600 mm of that end, and lets SupportGaps judge whether the end
/// is supported. A last pass measures whether the parts each weld or bolt group joins meet.
/// </para>
/// </summary>
internal static class PostWriteReader
{
    public const int MaxGapMembers = 200;
    public const int MaxNeighbours = 30;
    public const double EndSearchMm = 600.0;
    const double InLineDegrees = 15.0;

    /// <summary>
    /// The most welds and bolt groups collected for the contact pass per call.
    /// </summary>
    public const int MaxContactChecks = 500;

    #region PASS 1: the shapes

    /// <summary>Read the written objects back, one at a time and capped by count and by time.</summary>
    public static PostWriteRead Read(
        TM.Model model,
        IReadOnlyList<string> ids,
        bool gapCheck,
        int maxObjects,
        TimeSpan budget,
        bool contactCheck = false)
    {
        // Every read runs inside GlobalPlane.Run, so the points, boxes and faces below are taken
        // in the one plane that pass two measures distances and search boxes in.
        return GlobalPlane.Run(model, () =>
        {
        var result = new Dictionary<string, ReadShape>(StringComparer.OrdinalIgnoreCase);
        var pending = new List<(string id, Part part, string label, Vec3 from, Vec3 to)>();

        // The welds and bolt groups met on the way, measured by the contact pass at the end.
        var wanted = new List<(string id, TM.ModelObject obj)>();
        var watch = Stopwatch.StartNew();
        string? stopped = null;
        int count = 0;
        // Ids are deduplicated case-insensitively, matching the result dictionary, so a repeated
        // id is read and counted once and cannot fill the count cap twice.
        foreach (var id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The count cap is tested before the time cap, so when both are reached the stop
            // reason names the count.
            if (count >= maxObjects)
            {
                stopped = $"at most {maxObjects} objects are read back per call";
                break;
            }
            if (watch.Elapsed > budget)
            {
                stopped = $"the read-back time of {budget.TotalSeconds:0} s per call was spent";
                break;
            }
            // An id that resolves to nothing still uses one place under maxObjects.
            count++;
            var obj = ModelEditOperations.Resolve(model, id, out _);
            if (obj is null)
            {
                // A missing object is recorded with the unknown kind, its own id as label and
                // every shape field null, so the caller still sees a result under each id it asked
                // for.
                result[id] = new ReadShape(id, "unknown", true, id,
                    null, null, null, null, null, null, null);
                continue;
            }
            // Joiners are gathered before ShapeOf runs, so a weld or bolt group whose shape fails
            // to read is still measured in the contact pass; past 500 of them the rest are left
            // unmeasured and no stop reason is given.
            bool wantContacts = contactCheck && wanted.Count < MaxContactChecks
                && (obj is TM.BaseWeld || obj is TM.BoltGroup);
            if (wantContacts)
                wanted.Add((id, obj));
            try
            {
                var shape = ShapeOf(id, obj);
                result[id] = shape;
                // Only beams and polybeams with at least two points whose profile gives no plate
                // thickness have their ends tested; a beam worded as a plate is left out, and past
                // 200 members the rest are skipped without a stop reason.
                if (gapCheck && pending.Count < MaxGapMembers
                    && obj is TM.Part p
                    && shape.Points is { Count: >= 2 }
                    && (obj is TM.Beam or TM.PolyBeam)
                    && WriteVerification.ProfileThickness(shape.Profile) is null)
                    pending.Add((id, p, shape.Label ?? id,
                        Vec3.From(shape.Points[0]), Vec3.From(shape.Points[shape.Points.Count - 1])));
            }
            catch (Exception)
            {
                // This member's reading went no further; the next is read all the same.
            }
        }
        var gaps = new List<SupportGapFinding>();
        // A member's faces are used at both of its ends, and for every end of its neighbours:
        // read each one once.
        var faces = new Dictionary<int, FaceSet?>();
        // Pass two starts only after pass one has ended, so every member it tests was read within
        // the same time budget and a late stop leaves some ends untested.
        foreach (var (id, member, label, from, to) in pending)
        {
            if (watch.Elapsed > budget)
            {
                // A shortfall already reported takes precedence: that one is the stop that cost
                // the caller something.
                if (stopped is null)
                    stopped = $"the read-back time of {budget.TotalSeconds:0} s per call was spent "
                        + "before every member end was tested";
                break;
            }
            try
            {
                var own = FacesOf(member, faces);
                if (own is null) continue;
                // The axis runs from the first point to the last; a polybeam's in-line test uses
                // this chord, not its end segment.
                var axis = (to - from).Normalized();
                // e is 1 for the start and 2 for the end, and it is handed to SupportGaps.Judge as
                // the end's number.
                for (int e = 1; e <= 2; e++)
                {
                    var end = e == 1 ? from : to;
                    var contacts = Contacts(model, member, own, axis, end, faces);
                    var gap = SupportGaps.Judge(id, label, e, end.ToPoint(), contacts);
                    if (gap is not null) gaps.Add(gap);
                }
            }
            catch (Exception)
            {
                // One member whose faces or criteria could not be settled never asserts an open
                // end: the other members of the batch are measured all the same.
            }
        }

        // The contact pass: each weld and bolt group collected above is checked for whether the
        // two parts it joins actually meet.
        int contactsChecked = 0;
        foreach (var (id, obj) in wanted)
        {
            if (watch.Elapsed > budget)
            {
                // A shortfall already reported takes precedence: the other one is why this
                // member's joiner is not measured.
                if (stopped is null)
                    stopped = $"the read-back time of {budget.TotalSeconds:0} s per call was spent "
                        + "before every weld and bolt group was measured";
                break;
            }
            try
            {
                // Null means the joiner could not be measured, and then it is not counted in
                // ContactsChecked; a measured joiner counts whether or not it yields a finding.
                if (JoinerContact(id, obj, faces) is { } measured)
                {
                    contactsChecked++;
                    if (measured.finding is not null) gaps.Add(measured.finding);
                }
            }
            catch (Exception)
            {
                // A joiner whose reading went no further is left out; the other joiners of the
                // batch are measured all the same.
            }
        }

        return new PostWriteRead(result, gaps, stopped, count, contactsChecked);
        });
    }

    /// <summary>
    /// Measures the two parts a weld or a bolt group joins.
    /// <para>Null when the joiner cannot be measured: it joins fewer than two distinct parts, a
    /// part cannot be selected, or its faces cannot be read. Otherwise the distance between the
    /// parts, with a finding when they lie more than 2 mm apart.</para>
    /// </summary>
    static (SupportGapFinding? finding, double distance)? JoinerContact(
        string id, TM.ModelObject joiner, Dictionary<int, FaceSet?> faces)
    {
        Part? part, secondary;
        string what;
        if (joiner is TM.BaseWeld weld)
        {
            part = weld.MainObject as Part;
            secondary = weld.SecondaryObject as Part;
            // Polygon welds are tested before the general weld wording, so the label names the
            // more specific kind.
            what = $"{(weld is TM.PolygonWeld ? "Polygon weld" : "Weld")} (id {weld.Identifier.ID})";
        }
        else if (joiner is TM.BoltGroup bolts)
        {
            // A bolt group that also bolts other parts is not measured here.
            if ((bolts.GetOtherPartsToBolt() as System.Collections.ArrayList)?.Count > 0)
                return null;
            part = bolts.PartToBoltTo as Part;
            secondary = bolts.PartToBeBolted as Part;
            what = $"Bolt group (id {bolts.Identifier.ID})";
        }
        else
        {
            return null;
        }
        // Parts are compared by model id, so a weld with both sides on one part is not measured.
        if (part is null || secondary is null || part.Identifier.ID == secondary.Identifier.ID)
            return null; // a single-ended connection has no gap to measure
        // A part that no longer selects is dropped, which makes the joiner unmeasurable rather
        // than reporting a gap against stale data.
        if (!part.Select()) part = null;
        if (!secondary.Select()) secondary = null;

        if (part is not null && secondary is not null
            && FacesOf(part, faces) is { } a && FacesOf(secondary, faces) is { } b
            && SolidDistance.Between(a, b) is { } closest)
        {
            var gap = closest.Distance;
            // Up to 2 mm counts as touching; a measured 1.5 mm returns no finding, while 2.4 mm
            // yields one reading "2.4 mm apart".
            if (gap <= 2.0)
                return (null, gap);
            // End number 0 marks a joiner finding, apart from the member ends 1 and 2; the
            // secondary part's label is the one reported.
            return (new SupportGapFinding(id, 0, gap, LabelOf(secondary),
                FormattableString.Invariant(
                    $"{what} joins {LabelOf(part)} and {LabelOf(secondary)}, but they are {gap:0.#} mm apart: it touches nothing on one side.")), gap);
        }
        return null;
    }

    /// <summary>One object's kind and whatever half of its shape is readable off it.</summary>
    static ReadShape ShapeOf(string id, TM.ModelObject obj)
    {
        var kind = obj.GetType().Name;
        if (obj is not TM.Part part)
        {
            if (obj is TM.BoltGroup bolts)
            {
                var points = new List<PointDto>();
                foreach (var position in bolts.BoltPositions ?? new System.Collections.ArrayList())
                    if (position is TS.Point p) points.Add(P(p));
                PointDto? normal = null;
                // The cast to ModelObject calls the base class's coordinate system, the one the
                // normal is taken from.
                var system = ((TM.ModelObject)bolts).GetCoordinateSystem();
                if (system is not null)
                {
                    var cross = new Vec3(system.AxisX.X, system.AxisX.Y, system.AxisX.Z)
                        .Cross(new Vec3(system.AxisY.X, system.AxisY.Y, system.AxisY.Z));
                    // The normal is X cross Y, left null when those axes are parallel or zero and
                    // the cross product has no length.
                    normal = cross.Length > 1e-9 ? cross.Normalized().ToPoint() : null;
                }
                return new ReadShape(id, kind, false, FormattableString.Invariant(
                    $"bolt group {bolts.BoltSize:0.#} {bolts.BoltStandard} (id {bolts.Identifier.ID})"),
                    null, null, null, null, points, normal, BoltGroupReadOperations.ReadBoltLength(bolts));
            }
            return new ReadShape(id, kind, false,
                $"{Word(obj)} (id {obj.Identifier.ID})",
                null, null, null, null, null, null, null);
        }
        var (min, max) = Box(part);
        IReadOnlyList<PointDto>? points_list;
        switch (part)
        {
            case TM.Beam beam:
                points_list = new List<PointDto>(2) { P(beam.StartPoint), P(beam.EndPoint) };
                break;
            case TM.ContourPlate contour:
                points_list = Contour(contour.Contour?.ContourPoints);
                break;
            case TM.PolyBeam poly:
                points_list = Contour(poly.Contour?.ContourPoints);
                break;
            default:
                points_list = null;
                break;
        }
        var profile = part.Profile?.ProfileString;
        return new ReadShape(id, kind, false, LabelOf(part), profile, points_list, min, max, null, null, null);
    }

    static (PointDto? min, PointDto? max) Box(Part part)
    {
        try
        {
            var solid = part.GetSolid();
            // The bounding box is a best effort: a part whose solid throws or is null still
            // returns its label, profile and points.
            return solid is null ? (null, null) : (P(solid.MinimumPoint), P(solid.MaximumPoint));
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    static List<PointDto>? Contour(System.Collections.ArrayList? points)
    {
        if (points is null) return null;
        var list = new List<PointDto>();
        foreach (var candidate in points)
            if (candidate is TS.Point p) list.Add(P(p));
        return list;
    }

    /// <summary>A part's label: its kind, its profile and its id.</summary>
    internal static string LabelOf(Part part) =>
        (Word(part) + " " + part.Profile?.ProfileString).TrimEnd() + $" (id {part.Identifier.ID})";

    static string Word(TM.ModelObject obj) => obj switch
    {
        TM.Beam { Type: TM.Beam.BeamTypeEnum.COLUMN } => "column",
        // A beam whose profile carries a plate thickness is worded as a plate.
        TM.Beam beam when WriteVerification.ProfileThickness(beam.Profile?.ProfileString) is not null => "plate",
        TM.Beam => "beam",
        TM.PolyBeam => "polybeam",
        TM.ContourPlate => "plate",
        TM.BentPlate => "bent plate",
        TM.LoftedPlate => "lofted plate",
        TM.BoltGroup => "bolt group",
        TM.BaseWeld => "weld",
        TM.Fitting => "fitting",
        TM.CutPlane => "cut plane",
        TM.BooleanPart => "cut",
        TM.BaseComponent component => $"component {component.Name}",
        _ => obj.GetType().Name,
    };

    /// <summary>
    /// Coordinates are rounded to 0.001 mm so the same point reads the same in every reply.
    /// </summary>
    static PointDto P(TS.Point p) => new(System.Math.Round(p.X, 3), System.Math.Round(p.Y, 3), System.Math.Round(p.Z, 3));
    #endregion

    #region PASS 2: the contacts

    static List<SupportGaps.Contact> Contacts(
        TM.Model model, Part member, FaceSet own, Vec3 axis, Vec3 end,
        Dictionary<int, FaceSet?> faces)
    {
        var contacts = new List<SupportGaps.Contact>();
        // The search is an axis-aligned cube 1200 mm on a side centred on the end, so a part up to
        // about 1039 mm away along a diagonal can be picked up and passed to SupportGaps.
        var box = new TS.Point(end.X - EndSearchMm, end.Y - EndSearchMm, end.Z - EndSearchMm);
        var box2 = new TS.Point(end.X + EndSearchMm, end.Y + EndSearchMm, end.Z + EndSearchMm);
        var selector = model.GetModelObjectSelector();
        var seen = new HashSet<int>();
        var enumerator = selector.GetObjectsByBoundingBox(box, box2);
        // The cap counts contacts kept, not objects enumerated, so parts whose faces or distance
        // cannot be read do not use up the 30.
        while (enumerator.MoveNext() && contacts.Count < MaxNeighbours)
        {
            if (enumerator.Current is not Part other
                || other.Identifier.ID == member.Identifier.ID || !seen.Add(other.Identifier.ID)) continue;
            var faces2 = FacesOf(other, faces);
            if (faces2 is null) continue;
            if (SolidDistance.Between(own, faces2) is not { } closest) continue;
            // A beam whose axis runs within 15 degrees of this member's axis, either way, is in
            // line with it.
            TS.Point oa, ob;
            // The absolute dot product makes direction irrelevant: cos 15° ≈ 0.966, so a beam
            // running 10° off the axis either way counts as in line, one at 20° does not.
            bool inLine = other is TM.Beam braced
                && (oa = braced.StartPoint) is not null && (ob = braced.EndPoint) is not null
                && System.Math.Abs(new Vec3(ob.X - oa.X, ob.Y - oa.Y, ob.Z - oa.Z).Normalized().Dot(axis))
                   >= System.Math.Cos(InLineDegrees * System.Math.PI / 180.0);
            contacts.Add(new SupportGaps.Contact(
                other.Identifier.ID.ToString(CultureInfo.InvariantCulture), LabelOf(other),
                closest.Distance, closest.OnFirst.ToPoint(), closest.OnSecond.ToPoint(), inLine));
        }
        return contacts;
    }

    /// <summary>
    /// Each part's faces, read once and kept by the part's id; null where they cannot be read.
    /// </summary>
    static FaceSet? FacesOf(Part part, Dictionary<int, FaceSet?> cache)
    {
        // A part whose faces failed is cached as null as well, so its solid is never read a second
        // time in this call.
        if (cache.TryGetValue(part.Identifier.ID, out var hit))
            return hit;
        FaceSet? faces;
        try { faces = SolidFaceOutlines.ReadSet(part.GetSolid()); }
        catch (Exception) { faces = null; }
        return cache[part.Identifier.ID] = faces;
    }
    #endregion

    #region Tagging
    /// <summary>
    /// Writes one value into the named user-defined attribute on every given object.
    /// <para>Nothing is written when the attribute catalog cannot be read, the attribute is
    /// unknown or refused, or a macro is running. An object that cannot be found, whose types
    /// the attribute does not cover, or that will not take the value is counted as skipped.
    /// Returns the ids written, the number skipped and the refusal, if any.</para>
    /// </summary>
    public static (List<string> updated, int skipped, string? refusal) Tag(
        TM.Model model, IReadOnlyList<string> ids, string value, string udaName,
        Semantic.UdaCatalog catalog, Microsoft.Extensions.Logging.ILogger logger)
    {
        var updated = new List<string>();
        Semantic.UdaDefinition? definition;
        string? refusal;
        int skipped;
        try
        {
            // The catalog is read without a refresh (a cached view is reused), and tagging never
            // changes the catalog itself.
            definition = UdaCatalogOperations.Ensure(model, catalog, refresh: false, logger, throttled: false).Find(udaName);
        }
        catch (Exception ex)
        {
            // When nothing can be written, every id is counted as skipped.
            return (updated, ids.Count, "the UDA catalog could not be read: " + ex.Message);
        }
        // A refusal that only says the attribute is not assigned to parts does not stop the
        // write: each object's own types are checked below.
        refusal = OriginTag.Refusal(definition, udaName, ["PART"]);
        // Any other refusal, or an attribute missing from the catalog, stops the whole write
        // before a single object is touched.
        if (definition is null || (refusal is not null && !refusal.Contains("is not assigned to")))
            return (updated, ids.Count, refusal);
        // The macro check comes after the catalog checks, so a catalog refusal is reported first
        // when both hold.
        try { MacroGuard.ThrowIfMacroRunning(); }
        catch (InvalidOperationException op) { return (updated, ids.Count, op.Message); }
        skipped = 0;
        foreach (var id in ids)
        {
            try
            {
                var obj = ModelEditOperations.Resolve(model, id, out _);
                if (obj is null)
                {
                    skipped++;
                    continue;
                }
                var word = obj.GetType().Name;
                // Columns are passed separately, so an attribute limited to columns or to beams is
                // judged by the beam's own type.
                var catalog_types = OriginTag.CatalogTypes(word, obj is TM.Beam column && column.Type == TM.Beam.BeamTypeEnum.COLUMN);
                // The type check runs before SetUserProperty, so an object outside the attribute's
                // types is never written to.
                if (OriginTag.Refusal(definition, udaName, catalog_types) is not null
                    || !obj.SetUserProperty(udaName, value))
                {
                    skipped++;
                    continue;
                }
                updated.Add(id);
            }
            catch (Exception)
            {
                skipped++;
            }
        }
        return (updated, skipped, null);
    }
    #endregion
}
