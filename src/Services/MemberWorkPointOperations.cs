using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Which work point, if any, do a set of chosen members share?  A work point is where the
/// member lines pass within a tolerance of a common point.  Each line is read in the model's
/// global mm, either the reference line or the centreline; a beam's line runs from its start
/// point to its end point, and a polybeam is decomposed into its straight segments.
/// </summary>
public static class MemberWorkPointOperations
{
    public const int MinMembers        = 2;
    public const int MaxMembers        = 12;
    public const int MaxSelectionExamined = 5000;

    /// <summary>Work points shared by a set of members.  members null falls back to the
    /// current Tekla selection.</summary>
    public static WorkPointsResultDto Find(Model model, List<string>? members, string line, double tolerance)
        => GlobalPlane.Run(model, () =>
        {
            int ignored = 0, selected = 0;
            var named = new List<(string Given, ModelObject Model)>();
            var seen  = new HashSet<int>();

            if (members is null)
            {
                var selection = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                while (selection.MoveNext())
                {
                    // Cap BEFORE comparing: a mistaken whole-model selection must not
                    // enumerate tens of thousands of objects.
                    if (++selected > MaxSelectionExamined)
                        throw new ModelEditValidationException(
                            "more than " + MaxSelectionExamined.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                            + " objects are selected; select the " + MinMembers + " to " + MaxMembers + " members only, or pass members.");

                    var o = selection.Current;
                    if (o is not (Beam or PolyBeam)) { ignored++; continue; }
                    // Duplicates are detected by model ID, so the same part selected twice counts
                    // once; the member cap is checked only on distinct parts.
                    if (seen.Add(o.Identifier.ID))
                    {
                        named.Add((o.Identifier.GUID.ToString(), o));
                        // The count is checked after adding, so the 13th distinct member throws;
                        // exactly 12 is accepted.
                        if (named.Count > MaxMembers)
                            throw new ModelEditValidationException(
                                "more than " + MaxMembers + " beams, columns or polybeams are selected; select "
                                + MinMembers + " to " + MaxMembers + ", or pass members.");
                    }
                    // A repeat is not counted as ignored.
                }
                if (named.Count < MinMembers)
                    throw new ModelEditValidationException(
                        "members was omitted and " + named.Count + " beam(s), column(s) or polybeam(s) are selected in Tekla "
                        + "(" + ignored + " other object(s) ignored); select " + MinMembers + " to " + MaxMembers + " members, or pass members.");
            }
            else
            {
                var missing = new List<string>();
                var duplicates = new List<string>();
                foreach (var id in members)
                {
                    var o = ModelEditOperations.Resolve(model, id, out var error);
                    if (o is null) { missing.Add(id + ": " + error); continue; }
                    if (o is not (Beam or PolyBeam))
                        { missing.Add(id + " is a " + o.GetType().Name + "; only beams, columns and polybeams have a member line."); continue; }
                    // A repeated id names the same member twice and is not used again.
                    if (!seen.Add(o.Identifier.ID)) duplicates.Add(id);
                    else named.Add((id, o));
                }
                // All bad ids are reported together in one message, rather than failing on the
                // first.
                if (missing.Count > 0) throw new ModelEditValidationException(string.Join(" ", missing));
                // Only distinct members count toward the minimum; two ids naming the same part
                // leave one member and fail here.
                if (named.Count < MinMembers)
                    throw new ModelEditValidationException(
                        "members names only " + named.Count + " distinct member(s) (" + string.Join(", ", duplicates) + " repeat(s) one already given, "
                        + "by id or GUID); give " + MinMembers + " to " + MaxMembers + " different members.");
            }

            var infos = new List<MemberLineInfo>(named.Count);
            for (int i = 0; i < named.Count; i++)
                infos.Add(ReadLine((Part)named[i].Model, line, i + 1));

            // For each member the piece the others bracket, not always its first or last.
            var chosen = WorkPointMath.ChooseSegments(infos.Select(l => l.Segments).ToList());

            var dtoMembers = new List<WorkPointMemberDto>(infos.Count);
            var lines      = new List<WorkPointMath.MemberLine>();
            for (int i = 0; i < infos.Count; i++)
            {
                MemberLineInfo info = infos[i];
                // For a polybeam the chosen segment is the one nearest the other members, so the
                // pair and node geometry uses that piece and not the whole polyline.
                var chosenSegment = info.Segments[chosen[i]];
                (double A, double B)? built = info.IsBeam && info.BuiltEnds is { } ends
                    ? WorkPointMath.BuiltRange(chosenSegment, ends.S, ends.E)
                    : null;
                // The built range is set only for a beam whose as-built centreline was read.
                // Polybeams and beams without one report no distance beyond the end.
                lines.Add(chosenSegment with { Built = built });

                string? note = info.Note;
                if (info.Segments.Count > 1)
                    note = (string.IsNullOrEmpty(note) ? null : note + " ")
                        + "A polybeam: segment " + (chosen[i] + 1) + " of " + info.Segments.Count
                        + " (the one nearest the other members) is used; stations run along the whole polyline, and how far the work point is beyond an end is not computed.";
                // The reported start and end points span the whole polyline: the first segment's
                // start and the last segment's far end, whichever segment was chosen.
                var firstSegment = info.Segments[0];
                var lastSegment  = info.Segments[info.Segments.Count - 1];
                dtoMembers.Add(new WorkPointMemberDto(
                    i + 1, info.Guid, info.Id, info.Type, info.Profile,
                    P1(firstSegment.Point),
                    P1(lastSegment.Point + lastSegment.Direction * lastSegment.Length),
                    note));
            }

            var pairs = new List<WorkPointPairDto>();
            for (int a = 0; a < lines.Count; a++)
                for (int b = a + 1; b < lines.Count; b++)
                    pairs.Add(Pair(a + 1, b + 1, WorkPointMath.Pair(lines[a], lines[b])));

            WorkPointNodeDto? node = null;
            // A common node is sought only for three or more lines. With two, the pair's own work
            // point and eccentricity already say everything.
            if (lines.Count >= 3 && WorkPointMath.Node(lines) is { } nodePoint)
            {
                var offsets = lines
                    .Select((m, i) => new WorkPointOffsetDto(i + 1, R1(WorkPointMath.DistanceToLine(nodePoint, m))))
                    .ToList();
                // A member is listed as off the node only when its rounded offset exceeds the
                // tolerance, so an offset equal to the tolerance counts as on it.
                node = new WorkPointNodeDto(P1(nodePoint), offsets,
                    offsets.Where(o => o.Offset > tolerance).Select(o => o.Member).ToList());
            }

            return new WorkPointsResultDto(line, tolerance, dtoMembers, pairs, node,
                Message(pairs, node, tolerance, ignored, line));
        });

    /// <summary>
    /// One member's line in global mm.  A beam with no line from Tekla falls back to its start
    /// and end points, and its line is turned to run from its start point to its end point.
    /// For a beam the ends as built (after cuts and fittings) are read as well.
    /// </summary>
    private static MemberLineInfo ReadLine(Part part, string line, int index)
    {
        // The part is selected again before its lines are read, so its geometry reflects the
        // current model state.
        part.Select();

        string guid = ((ModelObject)part).Identifier.GUID.ToString();
        string type = part is Beam beam ? beam.Type.ToString() : part.GetType().Name;
        string profile = part.Profile?.ProfileString ?? string.Empty;
        string? note = null;

        // The reference line is used only when line is exactly "reference"; any other value reads
        // the centreline.
        var ln = ReadPoints(() => line == "reference" ? part.GetReferenceLine(false) : part.GetCenterLine(false));
        // The start and end points are used only for a beam. A polybeam with no line goes on to
        // the error below.
        if (ln.Count < 2 && part is Beam b2)
        {
            ln = [V(b2.StartPoint), V(b2.EndPoint)];
            note = "Tekla returned no " + line + " line, so the member's start and end points are used.";
        }
        if (ln.Count < 2)
            throw new ModelEditValidationException(
                "member " + index + " (" + guid + "): Tekla returned no " + line + " line for it.");
        // A beam is a line from start to end: read in the wrong order, the line would make
        // the sign of an offset an artefact of the store rather than of the geometry.
        if (part is Beam ref1)
        {
            var bs = V(ref1.StartPoint); 
            var be = V(ref1.EndPoint);
            var first = ln[0];
            var last = ln[ln.Count - 1];
            // Flip the read points when they run against the beam's start-to-end direction
            // (negative dot product), so the line always runs from start to end. Only the two
            // extreme points are kept, so a beam is always one straight segment.
            if ((last - first).Dot(be - bs) < 0) (first, last) = (last, first);
            ln = [first, last];
        }

        // Segments can come back empty when every point coincides, for example identical start and
        // end points; that is reported as zero length.
        var segments = WorkPointMath.Segments(ln);
        if (segments.Count == 0)
            throw new ModelEditValidationException(
                "member " + index + " (" + guid + "): its " + line + " line has zero length.");

        // A beam's ends as built, read from its centreline with cuts and fittings applied.
        (Vec3 S, Vec3 E)? built = null;
        if (part is Beam)
        {
            // The true argument reads the centreline with cuts and fittings applied. Only its
            // first and last points are used as the built ends.
            var ce = ReadPoints(() => part.GetCenterLine(true));
            if (ce.Count >= 2) built = (ce[0], ce[ce.Count - 1]);
        }
        return new MemberLineInfo(guid, ((ModelObject)part).Identifier.ID, type, profile, part is Beam, segments, built, note);
    }

    /// <summary>
    /// A line Tekla fails to give, by returning null or by throwing, reads as no points.
    /// </summary>
    private static List<Vec3> ReadPoints(Func<System.Collections.ArrayList?> read)
    {
        try
        {
            // Non-point entries in the returned list are dropped, and a null list reads as empty.
            return read()?.OfType<Tekla.Structures.Geometry3d.Point>().Select(V).ToList() ?? [];
        }
        catch { return []; }
    }

    private sealed record MemberLineInfo(
        string Guid, int Id, string Type, string Profile, bool IsBeam,
        List<WorkPointMath.MemberLine> Segments,
        (Vec3 S, Vec3 E)? BuiltEnds, string? Note);

    private static WorkPointPairDto Pair(int a, int b, WorkPointMath.PairResult r)
        => new(a, b, R1(r.AngleDeg), R1(r.Eccentricity), r.Parallel,
               r.WorkPoint is { } wp ? P1(wp) : null,
               N1(r.AStation), N1(r.BStation), r.ANearEnd, r.BNearEnd, N1(r.ABeyondEnd), N1(r.BBeyondEnd));

    private static string Message(IReadOnlyList<WorkPointPairDto> pairs, WorkPointNodeDto? node,
                                  double tolerance, int ignored, string line)
    {
        var said = new List<string>();
        if (node is not null)
            said.Add(node.OffMembers.Count == 0
                ? "All " + node.Offsets.Count + " members' " + line + " lines pass within " + F(tolerance) + " mm of one work point " + Format(node.Point) + "."
                : "Members " + string.Join(", ", node.OffMembers) + " are more than " + F(tolerance) + " mm from the common work point "
                + Format(node.Point) + " (least squares over all lines): their lines do not meet the others there.");
        else if (pairs.Count == 1)
        {
            var only = pairs[0];
            said.Add(only.Parallel
                ? "The two " + line + " lines are parallel, " + F(only.Eccentricity) + " mm apart: there is no work point."
                : only.Eccentricity <= tolerance
                    ? "The two " + line + " lines meet at " + Format(only.WorkPoint) + " (eccentricity " + F(only.Eccentricity) + " mm)."
                    : "The two " + line + " lines miss each other by " + F(only.Eccentricity) + " mm (more than "
                    + F(tolerance) + "); the work point given is the midpoint of the shortest gap.");
        }
        // Parallel pairs are left out of the eccentricity count even when they are far apart; they
        // are counted separately.
        var worst = pairs.Where(p => !p.Parallel && p.Eccentricity > tolerance).Count();
        if (pairs.Count > 1)
            said.Add(pairs.Count + " pairs: " + worst + " with an eccentricity over " + F(tolerance) + " mm, "
                + pairs.Count(p => p.Parallel) + " parallel.");
        if (pairs.Any(p => p.ABeyondEnd is not null || p.BBeyondEnd is not null))
            said.Add("Where aBeyondEnd/bBeyondEnd is set, the work point lies past that member's end as built (after cuts and fittings), which is normal for a member cut back from the node.");
        if (ignored > 0) said.Add(ignored + " selected object(s) that are not beams, columns or polybeams were ignored.");
        said.Add("Stations are mm along each member's line from its start. Global mm; the active work plane does not matter.");
        return string.Join(" ", said);
    }

    // Rounding to one decimal and culture-invariant formatting for what is returned.
    private static Vec3 V(Tekla.Structures.Geometry3d.Point p) => new(p.X, p.Y, p.Z);
    private static PointDto P1(Vec3 v) => new(R1(v.X), R1(v.Y), R1(v.Z));
    /// <summary>
    /// Math.Round defaults to banker's rounding, so 2.25 becomes 2.2 and 2.35 becomes 2.4.
    /// </summary>
    private static double R1(double value) => Math.Round(value, 1);
    private static double? N1(double? value) => value is { } v ? R1(v) : null;
    /// <summary>
    /// "0.#" drops a trailing zero, so 5.0 prints as "5" and 5.25 as "5.3", with a point as the
    /// decimal separator in every culture.
    /// </summary>
    private static string F(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    private static string Format(PointDto p) => string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", p.X, p.Y, p.Z);
}
