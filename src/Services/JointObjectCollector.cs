/*
 * Gathers the model objects that make up one joint, each paired with a readable label, starting
 * from a primary member and its secondaries. Collect first asks JointLinks for the plates between
 * the primary and each secondary, then widens the set through welded or bolted detail parts with
 * Grow. It then adds the welds and bolt groups lying wholly inside that set, and finally the cuts
 * and fittings near the joint. Weld and bolt lookups go through LinksOf, which caches them per
 * part ID in _links and checks the shared stopwatch before each uncached read, so the time budget
 * runs from construction and covers every Collect call on the instance. Primary cuts that
 * PrimaryCutOwner assigns to another member's end are reported through leftOut instead of being
 * returned.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;
using Tekla.Structures;
using Tekla.Structures.Datatype;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Given a joint's primary member and its secondaries, gathers the objects that make up the joint:
/// the plates that link the members, the details welded or bolted to them near the joint, the welds
/// and bolt groups that lie wholly among those parts, and the cuts and fittings at the joint.
///
/// Each walk goes a bounded number of steps and runs against a deadline. A cut on the primary that
/// belongs to another member's end is not taken; it is reported to the caller instead.
/// </summary>
internal sealed class JointObjectCollector
{
    private readonly Model _model;
    private readonly TimeSpan _budget;
    /// <summary>
    /// Caps how many items are read from any one enumerator: welds, bolt groups, booleans or
    /// bounding-box hits.
    /// </summary>
    private const int MaxLinksPerPart = 600;
    /// <summary>
    /// A detail on a member is taken only within this many millimetres of the joint's box; it is
    /// also added to the primary's half section when looking for other members' ends.
    /// </summary>
    private const double EndAtPrimaryMm = 300;
    /// <summary>
    /// Cache keyed by part ID; a null value records a failed read so the part is not queried again.
    /// </summary>
    private readonly Dictionary<int, Links> _links;
    private readonly Stopwatch _clock;

    public JointObjectCollector(Model model, TimeSpan budget)
    {
        _model = model;
        _budget = budget;
        _clock = System.Diagnostics.Stopwatch.StartNew();
        _links = new Dictionary<int, Links>();
    }

    /// <summary>
    /// Returns objects with labels; primaryCuts adds the primary's own cuts, and leftOut, when
    /// given, receives notes on primary cuts left to another member. Throws
    /// ModelEditValidationException when nothing joins the members, the joint's place cannot be
    /// read, or the budget runs out.
    /// </summary>
    public List<(ModelObject Object, string Kind)> Collect(Part primary, IReadOnlyList<Part> secondaries, bool primaryCuts = false, List<string> leftOut = null)
    {
        // Keyed by ID, so a secondary listed twice, or equal to the primary, collapses into one
        // entry.
        var members = new Dictionary<int, Part> { [primary.Identifier.ID] = primary };
        foreach (var s in secondaries) members[s.Identifier.ID] = s;
        string Describe(Part p) => members.ContainsKey(p.Identifier.ID)
            ? (p.Identifier.ID == primary.Identifier.ID ? "the primary " : "the secondary ") + Profile(p)
            : Profile(p) + " (id " + p.Identifier.ID.ToString(CultureInfo.InvariantCulture) + ")";

        // Every non-member part taken so far, with its label; it also serves as the exclusion set
        // for the growth and tie checks.
        var traced = new Dictionary<int, (Part Part, string Label)>();
        bool bolted = false;
        var linker = new JointLinks(_budget);
        foreach (var s in secondaries)
        {
            var between = linker.Between(primary, s);
            if (between == null) continue;
            // Records a direct weld or bolt between the primary and a secondary, which lets the
            // joint stand without plates.
            bolted |= between.Direct;
            foreach (var p in between.Plates)
                if (!traced.ContainsKey(p.Id) && !members.ContainsKey(p.Id))
                {
                    // Plates are re-read by ID, and any that do not resolve to a Part are skipped.
                    if (_model.SelectModelObject(new Identifier(p.Id)) is Part plate) traced[p.Id] =
                        (plate, "plate between the members: " + p.ToPrimary + " to " + Describe(primary) + ", " + p.ToSecondary + " to " + Describe(s));
                }
        }
        if (traced.Count == 0 && !bolted)
            throw new ModelEditValidationException(
                "Nothing joins " + Describe(primary) + " and " + string.Join(", ", secondaries.Select(Describe)) +
                ": no plate is welded or bolted to both, and they are not welded or bolted to each other. " +
                "Build the joint first (e.g. obdedor_build_end_plate_connection), or pass objects.");

        // The joint's reference box is the union of the plate boxes, or else the first non-null
        // meeting box of the primary and a secondary. It later drives the 500 mm cut test and the
        // search for other members' ends.
        var ground = Union(traced.Values.Select(p => SolidProbe.BoxOf(p.Part))) ??
                     secondaries.Select(s => Meet(primary, s)).FirstOrDefault(b => b != null) ??
                     throw new ModelEditValidationException("The joint's place could not be read (no solid for its plates or members); pass objects.");
        // A copy of the keys is needed because Grow adds to traced while walking.
        var joined = traced.Keys.ToList();
        Grow(joined, traced, members, Describe);
        var reached = Union(traced.Values.Select(p => SolidProbe.BoxOf(p.Part)).Append(ground)) ?? ground;

        // Second pass for details fixed straight onto a member rather than through a plate. For
        // example, a stiffener welded to the primary 120 mm from the reached box is taken, while
        // one 400 mm away is not.
        var frontier = new List<int>();
        foreach (var m in members.Values)
            foreach (var n in LinksOf(m)?.Neighbours.Values ?? Enumerable.Empty<Part>())
                if (!traced.ContainsKey(n.Identifier.ID) && !members.ContainsKey(n.Identifier.ID) &&
                    JointLinks.IsDetail(n) && !TiedOutside(n, members, traced))
                {
                    var b = SolidProbe.BoxOf(n);
                    if (b != null && Gap((Box)b, reached) <= EndAtPrimaryMm && !ChainEndsOutside(n, members, traced))
                    {
                        traced[n.Identifier.ID] = (n, Kind(n) + " on " + Describe(m) + " at the joint");
                        frontier.Add(n.Identifier.ID);
                    }
                }
        Grow(frontier, traced, members, Describe);

        var pairs = traced.Values.Select(p => ((ModelObject)p.Part, p.Label)).ToList();
        // A weld or bolt group appears in the links of each part it joins, so counted keeps each
        // ID to one entry.
        var inJoint = new HashSet<int>(traced.Keys.Concat(members.Keys));
        var counted = new HashSet<int>();
        foreach (var part in members.Values.Concat(traced.Values.Select(v => v.Part)))
        {
            var links = LinksOf(part);
            if (links == null) continue;
            // A weld is taken only when both its main and secondary objects lie inside the joint.
            foreach (BaseWeld w in links.Welds)
                if (w.MainObject is Part a && w.SecondaryObject is Part b &&
                    inJoint.Contains(a.Identifier.ID) && inJoint.Contains(b.Identifier.ID) &&
                    counted.Add(w.Identifier.ID))
                    pairs.Add((w, "weld: " + Describe(a) + " to " + Describe(b)));
            foreach (var g in links.Bolts)
            {
                var holds = BoltedParts(g);

                // A bolt group is taken only when every part it bolts lies inside the joint; a
                // group with no readable parts is skipped.
                if (holds.Count > 0 && holds.All(x => inJoint.Contains(x.Identifier.ID)) && counted.Add(g.Identifier.ID))
                    pairs.Add((g, "bolt group: " + string.Join(" + ", holds.Select(Describe))));
            }
        }

        // Computed lazily, and only once the first primary cut needs an ownership check.
        List<PrimaryCutOwner.MemberEnd> shared = null, otherEnds = null;
        var leftOwnerCuts = new List<(string Kind, PrimaryCutOwner.MemberEnd Owner)>();
        var cutParts = primaryCuts ? secondaries.Prepend(primary) : secondaries;
        foreach (var s in cutParts)
            foreach (var o in BooleansOf(s))
            {
                // A fitting or cut plane is placed by its plane origin as a point box, and a
                // boolean part by its operative part's box.
                var d = o switch
                {
                    Fitting f => PointBox(f.Plane?.Origin),
                    CutPlane c => PointBox(c.Plane?.Origin),
                    BooleanPart bp => bp.OperativePart == null ? null : SolidProbe.BoxOf(bp.OperativePart),
                    _ => null
                };
                // A cut with no readable position gets MaxValue, so it is skipped like any cut
                // more than 500 mm from the joint.
                var gap = d == null ? double.MaxValue : Gap((Box)d, ground);
                if (gap > 500 || counted.Contains(o.Identifier.ID)) continue;
                // Only cuts on the primary are checked for ownership; cuts on secondaries are
                // always taken once they pass the distance test.
                if (s.Identifier.ID == primary.Identifier.ID && d is Box cut)
                {
                    shared ??= secondaries.Select(x => EndAt(x, primary)).OfType<PrimaryCutOwner.MemberEnd>().ToList();
                    otherEnds ??= OtherEndsAt(primary, ground, members);
                    var owner = PrimaryCutOwner.OwnerElsewhere(
                        new PrimaryCutOwner.CutBox(new Vec3(cut.MinX, cut.MinY, cut.MinZ), new Vec3(cut.MaxX, cut.MaxY, cut.MaxZ)),
                        shared, otherEnds);
                    if (owner != null)
                    {
                        // Recorded under "cut" when KindOf gives null.
                        leftOwnerCuts.Add((CustomComponentDefineOperations.KindOf(o) ?? "cut", owner));
                        continue;
                    }
                }
                counted.Add(o.Identifier.ID);
                pairs.Add((o, CustomComponentDefineOperations.KindOf(o) + " on " + Describe(s) + " at the joint"));
            }
        leftOut?.AddRange(PrimaryCutOwner.Notes(Profile(primary), leftOwnerCuts));

        // Cuts on collected plates and details are taken with no distance test.
        foreach (var (part, _) in traced.Values)
            foreach (var o in BooleansOf(part))
                if (counted.Add(o.Identifier.ID)) pairs.Add((o, CustomComponentDefineOperations.KindOf(o) + " on " + Describe(part)));

        return pairs;
    }

    /// <summary>
    /// Breadth-first walk of up to three layers from the frontier, adding detail neighbours that
    /// are not tied outside. For example, a chain plate, stiffener, shim, packer, cleat adds the
    /// stiffener, shim and packer, but not the cleat. Each label names the part the detail was
    /// reached from.
    /// </summary>
    private void Grow(List<int> frontier, Dictionary<int, (Part Part, string Label)> parts,
                      Dictionary<int, Part> members, Func<Part, string> words)
    {
        for (int depth = 0; depth < 3 && frontier.Count > 0; depth++)
        {
            var next = new List<int>();
            foreach (var id in frontier)
            {
                var part = parts[id].Part;
                foreach (var n in LinksOf(part)?.Neighbours.Values ?? Enumerable.Empty<Part>())
                    if (!parts.ContainsKey(n.Identifier.ID) && !members.ContainsKey(n.Identifier.ID) &&
                        JointLinks.IsDetail(n) && !TiedOutside(n, members, parts))
                    {
                        parts[n.Identifier.ID] = (n, Kind(n) + " fixed to " + words(part));
                        next.Add(n.Identifier.ID);
                    }
            }
            frontier = next;
        }
    }

    /// <summary>
    /// True when links cannot be read, or when any neighbour is a non-detail outside the members.
    /// For a Beam without a plate profile, it also looks one step further: any neighbour not yet
    /// collected that touches an outside non-detail makes the beam tied.
    /// </summary>
    private bool TiedOutside(Part detail, Dictionary<int, Part> members, Dictionary<int, (Part Part, string Label)> parts)
    {
        var links = LinksOf(detail);
        if (links == null) return true;
        if (links.Neighbours.Values.Any(p => !members.ContainsKey(p.Identifier.ID) && !JointLinks.IsDetail(p))) return true;

        if (detail is Beam && !DesignRules.IsPlateProfile(detail.Profile?.ProfileString, null))
            return links.Neighbours.Values.Any(n => !members.ContainsKey(n.Identifier.ID) && !parts.ContainsKey(n.Identifier.ID) &&
                LinksOf(n)?.Neighbours.Values.Any(p => !members.ContainsKey(p.Identifier.ID) && !JointLinks.IsDetail(p)) == true);
        return false;
    }

    /// <summary>
    /// Breadth-first over up to three layers, passing over members and collected parts, and true at
    /// the first non-detail reached.
    /// </summary>
    private bool ChainEndsOutside(Part detail, Dictionary<int, Part> members, Dictionary<int, (Part Part, string Label)> parts)
    {
        var seen = new HashSet<int> { detail.Identifier.ID };
        var layer = new List<Part> { detail };
        for (int depth = 0; depth < 3 && layer.Count > 0; depth++)
        {
            var next = new List<Part>();
            foreach (var p in layer)
                foreach (var n in LinksOf(p)?.Neighbours.Values ?? Enumerable.Empty<Part>())
                {
                    int id = n.Identifier.ID;
                    if (members.ContainsKey(id) || parts.ContainsKey(id) || !seen.Add(id)) continue;
                    if (!JointLinks.IsDetail(n)) return true;
                    next.Add(n);
                }
            layer = next;
        }
        return false;
    }

    /// <summary>
    /// Neighbours are the far side of each weld and every part each bolt group holds, excluding the
    /// part itself. Any failure other than WorkPlaneRestoreException caches null, which the callers
    /// treat as no neighbours, or as tied outside in TiedOutside.
    /// </summary>
    private Links LinksOf(Part part)
    {
        int id = part.Identifier.ID;
        if (_links.TryGetValue(id, out var known)) return known;
        // The deadline is checked only on a cache miss, so cached parts are still answered after
        // it passes.
        if (_clock.Elapsed > _budget)
            throw new ModelEditValidationException("Collecting the joint's objects took longer than " +
                _budget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s; pass objects instead.");
        var neighbours = new Dictionary<int, Part>();
        var welds = new List<BaseWeld>();
        var bolts = new List<BoltGroup>();
        try
        {
            var we = part.GetWelds(); int n = 0;
            while (we != null && we.MoveNext() && n++ < MaxLinksPerPart)
                if (we.Current is BaseWeld w)
                {
                    welds.Add(w);
                    // The other end of a weld is its secondary object when this part is the main
                    // one, and its main object otherwise.
                    Take(w.MainObject?.Identifier.ID == id ? w.SecondaryObject : w.MainObject, ref neighbours, id);
                }

            var be = part.GetBolts(); n = 0;
            while (be != null && be.MoveNext() && n++ < MaxLinksPerPart)
                if (be.Current is BoltGroup g)
                {
                    bolts.Add(g);
                    foreach (var p in BoltedParts(g)) Take(p, ref neighbours, id);
                }

        }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException)
        { _links[id] = null; return null; }
        var links = new Links(neighbours, welds, bolts);
        _links[id] = links;
        return links;
    }

    private static void Take(ModelObject other, ref Dictionary<int, Part> n, int id)
    {
        // A part seen through several welds or bolts keeps a single entry under its ID.
        if (other is Part p && p.Identifier.ID != id) n[p.Identifier.ID] = p;
    }

    /// <summary>
    /// Lists the bolt group's parts in order: bolted part, part bolted to, then others, with
    /// duplicates by ID removed and non-parts skipped.
    /// </summary>
    private static List<Part> BoltedParts(BoltGroup group)
    {
        var parts = new List<Part>();
        void Add(object o)
        {
            if (o is Part p && !parts.Any(x => x.Identifier.ID == p.Identifier.ID)) parts.Add(p);
        }
        Add(group.PartToBeBolted);
        Add(group.PartToBoltTo);
        foreach (var o in group.OtherPartsToBolt?.OfType<object>() ?? Array.Empty<object>()) Add(o);
        return parts;
    }

    /// <summary>
    /// Keeps only fittings, cut planes and boolean parts; on a failure the objects found so far are
    /// returned.
    /// </summary>
    private static List<ModelObject> BooleansOf(Part part)
    {
        var found = new List<ModelObject>();
        try
        {
            var en = part.GetBooleans();
            while (en != null && en.MoveNext() && found.Count < MaxLinksPerPart)
                if (en.Current is Fitting or CutPlane or BooleanPart) found.Add(en.Current);
        }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException) { }
        return found;
    }

    private static string Kind(Part p) => p is ContourPlate || DesignRules.IsPlateProfile(p.Profile?.ProfileString, null)
        ? "plate " + Profile(p) : "part " + Profile(p);
    private static string Profile(Part p) => (p.Profile?.ProfileString ?? p.GetType().Name).Trim();

    /// <summary>
    /// Nulls are skipped; the result is null only when there are no boxes or all are null.
    /// </summary>
    private static Box? Union(IEnumerable<Box?> boxes)
    {
        Box? u = null;
        foreach (var b in boxes) if (b is { } x && u is { } acc) u = new Box(
            Math.Min(acc.MinX, x.MinX), Math.Min(acc.MinY, x.MinY), Math.Min(acc.MinZ, x.MinZ),
            Math.Max(acc.MaxX, x.MaxX), Math.Max(acc.MaxY, x.MaxY), Math.Max(acc.MaxZ, x.MaxZ));
        else if (b is { } first) u = first;
        return u;
    }

    /// <summary>Where the boxes of two members meet, each widened by 50 mm.</summary>
    private static Box? Meet(Part a, Part b)
    {
        var (ba, bb) = (SolidProbe.BoxOf(a), SolidProbe.BoxOf(b));
        if (ba == null || bb == null) return null;
        return ((Box)ba).Expand(50).Intersect(((Box)bb).Expand(50));
    }

    /// <summary>
    /// Distance between two boxes, zero when they overlap. Each axis gap is zero when the ranges
    /// overlap. For example, x ranges 0..100 and 150..200 with a y gap of 120 give sqrt(50² + 120²)
    /// = 130.
    /// </summary>
    internal static double Gap(Box a, Box b)
    {
        double Axis(double aMin, double aMax, double bMin, double bMax) => Math.Max(0, Math.Max(aMin - bMax, bMin - aMax));
        double dx = Axis(a.MinX, a.MaxX, b.MinX, b.MaxX), dy = Axis(a.MinY, a.MaxY, b.MinY, b.MaxY), dz = Axis(a.MinZ, a.MaxZ, b.MinZ, b.MaxZ);
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static Box? PointBox(Point p) => p == null ? null : new Box(p.X, p.Y, p.Z, p.X, p.Y, p.Z);

    /// <summary>A member's centre line, ends taken in the order the line is stored.</summary>
    private static (Vec3 A, Vec3 B)? CentreLine(Part part)
    {
        try
        {
            // Only the first and last points are used; fewer than two points gives null.
            var points = part.GetCenterLine(false)?.OfType<Point>().ToList();
            return points == null || points.Count < 2 ? null :
                ((Vec3 A, Vec3 B))(new Vec3(points[0].X, points[0].Y, points[0].Z),
                                   new Vec3(points[points.Count - 1].X, points[points.Count - 1].Y, points[points.Count - 1].Z));
        }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException) { return null; }
    }

    /// <summary>
    /// Distance from p to segment ab, with the projection clamped to the segment. For example,
    /// a=(0,0,0), b=(1000,0,0), p=(1200,50,0) gives t clamped from 1.2 to 1, then sqrt(200² + 50²)
    /// ≈ 206. A near-zero segment is treated as point a.
    /// </summary>
    private static double ToSegment(Vec3 p, Vec3 a, Vec3 b)
    {
        var d = b - a;
        double n = d.Dot(d);
        double t = n < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / n));
        return (a + d * t - p).Length;
    }

    /// <summary>The distance from a member's centre line to its outer faces, across the wider way.</summary>
    private static double HalfSection(Part part)
    {
        double height = 0, width = 0;
        try { part.GetReportProperty("HEIGHT", ref height); part.GetReportProperty("WIDTH", ref width); }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException) { }
        // HEIGHT 400 and WIDTH 200 give 200; when neither gives a positive value, 150 is used.
        double across = Math.Max(height, width);
        return across > 0 ? across / 2 : 150;
    }

    /// <summary>The end of a member that is nearer the joint's primary, as the owner of a cut is named.</summary>
    private static PrimaryCutOwner.MemberEnd EndAt(Part member, Part primary)
    {
        // Null when either centre line is unreadable; on a tie the stored first end counts as
        // nearer.
        if (CentreLine(member) is not var (a, b) || CentreLine(primary) is not var (x, y)) return null;
        var near = ToSegment(a, x, y) <= ToSegment(b, x, y) ? a : b;
        return new PrimaryCutOwner.MemberEnd(member.Identifier.ID, Profile(member), near, HalfSection(member));
    }

    /// <summary>Members whose end comes within reach of the primary, with that end where it is, for naming the beam a cut at the joint belongs to.</summary>
    private List<PrimaryCutOwner.MemberEnd> OtherEndsAt(Part primary, Box region, Dictionary<int, Part> members)
    {
        var found = new List<PrimaryCutOwner.MemberEnd>();
        if (CentreLine(primary) is not var (a, b)) return found;
        // For example, a primary with HEIGHT 400 gives a reach of 500, and the search box grows by
        // 1000 on every side.
        double across = HalfSection(primary) + EndAtPrimaryMm;
        var box = region.Expand(500 + across);
        try
        {
            var en = _model.GetModelObjectSelector().GetObjectsByBoundingBox(
                new Point(box.MinX, box.MinY, box.MinZ), new Point(box.MaxX, box.MaxY, box.MaxZ));
            int n = 0;
            while (en != null && en.MoveNext() && n++ < MaxLinksPerPart)
                if (en.Current is Beam other && !members.ContainsKey(other.Identifier.ID) && !JointLinks.IsDetail(other) &&
                    CentreLine(other) is var (x, y))
                {
                    double da = ToSegment(x, a, b), db = ToSegment(y, a, b);
                    var near = da <= db ? x : y;
                    if (Math.Min(da, db) <= across) found.Add(new PrimaryCutOwner.MemberEnd(other.Identifier.ID, Profile(other), near, HalfSection(other)));
                }
        }
        catch (Exception ex) when (ex is not WorkPlaneRestoreException) { }
        return found;
    }

    /// <summary>
    /// One part's cached neighbours by ID, plus the welds and bolt groups read from it.
    /// </summary>
    private sealed record Links(Dictionary<int, Part> Neighbours, List<BaseWeld> Welds, List<BoltGroup> Bolts);
}
