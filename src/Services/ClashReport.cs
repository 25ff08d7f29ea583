using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Turns the clashes a check collected into the answer of obdedor_run_clash_check: the counts over
/// every clash, the worst pairs listed with their location, and the pairs that look intended (a
/// holes-only bolt group, a rod through a hole, a bolt clear of the part) counted by reason.
/// </summary>
internal static class ClashReport
{
    /// <summary>The time the reads after a check may take, ids and report together.</summary>
    public static readonly TimeSpan PostProcessBudget = TimeSpan.FromSeconds(15);

    private const int MaxHotSpots = 10;
    private const int MaxClashingIds = 1000;
    private const int MaxExpectedSample = 3;

    /// <summary>What the report may still spend once the id reads are done.</summary>
    public static TimeSpan RemainingPostProcess(Stopwatch post)
    {
        // Clamped so callers never get a negative timeout: 17 s spent of the 15 s budget gives
        // zero, not -2 s.
        var left = PostProcessBudget - post.Elapsed;
        return left < TimeSpan.Zero ? TimeSpan.Zero : left;
    }

    /// <summary>The clash type's name without the CLASH_TYPE_ prefix; a part clash is CLASH.</summary>
    public static string TypeName(int type)
    {
        var e = (ClashCheckData.ClashTypeEnum)type;
        // An int the enum does not name would print as a bare number, so it becomes e.g.
        // "TYPE_99".
        if (!Enum.IsDefined(typeof(ClashCheckData.ClashTypeEnum), e)) return "TYPE_" + type;
        var name = e.ToString();
        if (name.StartsWith("CLASH_TYPE_", StringComparison.Ordinal)) name = name.Substring("CLASH_TYPE_".Length);
        // Names without the prefix pass unchanged; only CLASH_PART is renamed.
        return name == "CLASH_PART" ? "CLASH" : name;
    }

    /// <summary>The object's box: a part's solid, a bolt group's bolt positions grown by the head radius; null when it cannot be read.</summary>
    public static Box? BoxOf(ModelObject obj)
    {
        try
        {
            switch (obj)
            {
                case Part part:
                    return SolidProbe.BoxOf(part);
                case BoltGroup bolts:
                    var points = bolts.BoltPositions.OfType<Point>().ToList();
                    // An empty position list gives null here; Min and Max would throw on it.
                    if (points.Count == 0) return null;
                    return new Box(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z),
                        points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)).Expand(ClashExpectation.HeadRadius(bolts.BoltSize));
                default:
                    return null;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static Box ToBox(AABB box) => new Box(box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z, box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z);

    public static double SmallestSide(Box box) => Math.Min(box.MaxX - box.MinX, Math.Min(box.MaxY - box.MinY, box.MaxZ - box.MinZ));

    public static Box Union(IEnumerable<Box> boxes)
    {
        // Min and Max throw on an empty sequence, so at least one box is required.
        var all = boxes.ToList();
        return new Box(all.Min(b => b.MinX), all.Min(b => b.MinY), all.Min(b => b.MinZ), all.Max(b => b.MaxX), all.Max(b => b.MaxY), all.Max(b => b.MaxZ));
    }

    /// <summary>The centre and box of a clashing volume, in global mm rounded to 0.1 mm.</summary>
    public static ClashLocationDto Location(Box box, int volumeCount, string source)
    {
        // One decimal in mm: 1234.56 becomes 1234.6.
        static PointDto P(double x, double y, double z) => new PointDto(Math.Round(x, 1), Math.Round(y, 1), Math.Round(z, 1));
        var centre = box.Centre;
        return new ClashLocationDto(P(centre.X, centre.Y, centre.Z),
            new BoundingBoxDto(P(box.MinX, box.MinY, box.MinZ), P(box.MaxX, box.MaxY, box.MaxZ)), volumeCount, source);
    }

    public static ClashCheckResultDto Build(Model model, ClashReportInput input, ItemTimeBudget budget)
    {
        var rq = input.Request;
        var warnings = input.Warnings;
        // A clash whose objects straddle the checked set (one inside, one outside) is not about it.
        bool Inside(int id) => input.ScopeIds.Count == 0 || input.ScopeIds.Contains(id);
        // Both ids must be resolved; a record with an unknown id is never counted as outside. An
        // empty scope puts every id inside, so nothing straddles.
        bool Straddles(ClashRecord r) => r.Id1 > 0 && r.Id2 > 0 && Inside(r.Id1) != Inside(r.Id2);
        var outside = input.Records.Where(Straddles).ToList();
        var records = input.Records.Where(r => !Straddles(r)).ToList();

        ModelObject Read(int id)
        {
            // Reads are cached, and a failed or unbudgeted read caches null, so an id is never
            // retried once it has missed.
            if (input.Objects.TryGetValue(id, out var known)) return known;
            ModelObject read = null;
            if (budget.TryTakeItem())
            {
                try { read = model.SelectModelObject(new Tekla.Structures.Identifier(id)); }
                catch (Exception) { read = null; }
            }

            input.Objects[id] = read;
            return read;
        }

        // Counted over every in-scope record, including those with an unresolved id; equal counts
        // are ordered by type name so the output is stable.
        var countsByType = records.GroupBy(r => r.Type).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new ClashTypeCountDto(g.Key, g.Count())).ToList();
        var resolved = records.Where(r => r.Id1 > 0 && r.Id2 > 0).ToList();
        // Each resolved record counts once for each of its two objects; the top ten are kept,
        // equal counts ordered by lower id.
        var hotSpots = resolved.SelectMany(r => new[] { r.Id1, r.Id2 }).GroupBy(id => id)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(MaxHotSpots)
            .Select(g => new ClashObjectCountDto(g.Key, g.Count())).ToList();
        var clashingIds = resolved.SelectMany(r => new[] { r.Id1, r.Id2 }).Distinct().OrderBy(id => id).ToList();

        // One pair of objects is one row, worst overlap first; a pair met several times counts its occurrences.
        var pairs = resolved.GroupBy(r => (Math.Min(r.Id1, r.Id2), Math.Max(r.Id1, r.Id2)))
            .Select(g => (First: g.OrderByDescending(r => r.OverlapMm ?? -1).First(), Count: g.Count()))
            .OrderByDescending(p => p.First.OverlapMm ?? -1).ThenByDescending(p => p.Count).ThenBy(p => p.First.Id1).ToList();

        var byObjectTypes = new Dictionary<string, int>(StringComparer.Ordinal);
        var rows = new List<ClashDto>();
        var expected = new List<ClashDto>();
        int notClassified = 0;
        // Pairs arrive worst overlap first (a missing overlap ranks as -1, below any measured
        // one), so when the budget runs out it is the lower-ranked pairs that go unclassified.
        foreach (var (record, count) in pairs)
        {
            string reason = null;
            // Once time or the item budget is gone, the remaining pairs are not read; their reason
            // stays null, so they are listed as unexpected clashes.
            if (budget.TimedOut || budget.ItemBudgetSpent)
            {
                notClassified++;
            }
            else
            {
                var a = Read(record.Id1);
                var b = Read(record.Id2);
                // The two type names are sorted so "Beam / BoltGroup" is one key whichever side
                // each object was on; an unread object counts as "?".
                var types = string.Join(" / ", new[] { a, b }.Select(o => o?.GetType().Name ?? "?").OrderBy(n => n, StringComparer.Ordinal));
                byObjectTypes[types] = byObjectTypes.TryGetValue(types, out var n) ? n + 1 : 1;
                // Tried in both orders because ExpectedReason only matches a bolt group or rod as
                // its first argument.
                reason = a == null || b == null ? null : ExpectedReason(a, b) ?? ExpectedReason(b, a);
            }

            var location = record.Location;
            // A box overlap is worked out only for pairs that will be listed (not expected, still
            // under MaxClashes), and only when an item is left in the budget.
            if (location == null && rq.IncludeLocation && reason == null && rows.Count < rq.MaxClashes && budget.TryTakeItem())
            {
                var boxA = BoxOf(Read(record.Id1));
                var boxB = BoxOf(Read(record.Id2));
                var common = boxA.HasValue && boxB.HasValue ? boxA.Value.Intersect(boxB.Value) : null;
                if (common.HasValue) location = Location(common.Value, 1, "boxOverlap");
            }

            var row = new ClashDto(record.Type, record.OverlapMm, record.Id1, record.Id2, count, location,
                record.OverlapMm.HasValue ? "tekla" : null, reason == null ? null : true, reason);
            if (reason != null) expected.Add(row);
            // An expected pair always counts in the expected totals but is listed only when
            // IncludeExpected is set.
            if (reason == null || rq.IncludeExpected) rows.Add(row);
        }

        // Truncation is also reported when the check itself gave reasons; the maxClashes reason is
        // put first.
        bool truncated = rows.Count > rq.MaxClashes || input.TruncatedReasons.Count > 0;
        var truncatedReasons = new List<string>(input.TruncatedReasons);
        if (rows.Count > rq.MaxClashes)
        {
            truncatedReasons.Insert(0, $"maxClashes {rq.MaxClashes}: {rows.Count} pair(s) found, the worst {rq.MaxClashes} listed");
            rows = rows.Take(rq.MaxClashes).ToList();
        }

        if (notClassified > 0)
            warnings.Add($"{notClassified} lower-ranked pair(s) were not read within the time left, so their object types and whether they look intended are unknown.");

        var byReason = expected.GroupBy(e => e.Reason).OrderByDescending(g => g.Count())
            .Select(g => new ClashReasonCountDto(g.Key, g.Count())).ToList();
        // No sample when expected pairs are already among the listed rows.
        var sample = rq.IncludeExpected ? null : expected.Take(MaxExpectedSample).ToList();
        string status = input.Status == "completed" ? "ok" : input.Status;
        // Zero objects checked overrides every other status, "completed" included.
        if (input.ObjectsChecked == 0) status = "nothing_to_check";

        string message = input.NotStartedReason
            ?? $"{records.Count} clash(es) between {clashingIds.Count} object(s)"
               + (countsByType.Count == 0 ? string.Empty : " (" + string.Join(", ", countsByType.Select(c => c.Count + " " + c.Type)) + ")")
               + $"; {rows.Count} pair(s) listed."
               + ClashExpectation.Summary(expected.Count, rows.Count, rq.IncludeExpected, sample?.Count ?? 0, notClassified)
               + (input.MessageDetail == null ? string.Empty : " " + input.MessageDetail);

        var run = new ClashCheckRunDto(Math.Round(input.SecondsToStart, 2), input.SecondsToDone.HasValue ? Math.Round(input.SecondsToDone.Value, 2) : null,
            Math.Round(input.Clock.Elapsed.TotalSeconds, 2), input.Late, input.StopAccepted, input.SelectionRestored, input.Options);
        // Only the first 1000 clashing ids are returned, while the full count is passed alongside.
        return new ClashCheckResultDto(status, input.Method, rq.Scope, input.ObjectsChecked, input.NotFound, input.ReportedByTekla, input.Received,
            outside.Count, countsByType,
            byObjectTypes.OrderByDescending(p => p.Value).Select(p => new ClashObjectTypesCountDto(p.Key, p.Value)).ToList(),
            hotSpots, null, rows, truncated, truncated ? string.Join("; ", truncatedReasons) : null, run, warnings, message,
            clashingIds.Take(MaxClashingIds).ToList(), expected.Count, clashingIds.Count, byReason, sample,
            notClassified > 0 ? notClassified : null);
    }

    /// <summary>Why a clash of <paramref name="a"/> with <paramref name="b"/> looks intended, or null.</summary>
    private static string ExpectedReason(ModelObject a, ModelObject b)
    {
        if (a is BoltGroup bolts && b is Part part)
        {
            if (!bolts.Bolt) return ClashExpectation.HolesOnlyReason;
            var box = SolidProbe.BoxOf(part);
            var positions = bolts.BoltPositions.OfType<Point>().Select(p => (p.X, p.Y, p.Z));
            if (box.HasValue && ClashExpectation.BoltsClearOfBox(positions, ClashExpectation.HeadRadius(bolts.BoltSize),
                    box.Value.MinX, box.Value.MinY, box.Value.MinZ, box.Value.MaxX, box.Value.MaxY, box.Value.MaxZ))
                return ClashExpectation.BoltClearanceReason;
            return null;
        }

        // A round bar through a hole of a bolt group on the other part: Tekla's clash check ignores holes.
        if (a is Beam rod && b is Part holed)
        {
            string profileType = string.Empty;
            rod.GetReportProperty("PROFILE_TYPE", ref profileType);
            if (!ClashExpectation.IsRoundBarProfile(rod.Profile?.ProfileString, profileType)) return null;
            var holes = holed.GetBolts();
            while (holes.MoveNext())
            {
                if (holes.Current is not BoltGroup group) continue;
                // The hole's diameter is the bolt size plus its tolerance, e.g. 20 + 2 = 22 mm.
                double diameter = group.BoltSize + group.Tolerance;
                foreach (var p in group.BoltPositions.OfType<Point>())
                {
                    double distance = ClashExpectation.DistanceToLine(p.X, p.Y, p.Z,
                        rod.StartPoint.X, rod.StartPoint.Y, rod.StartPoint.Z, rod.EndPoint.X, rod.EndPoint.Y, rod.EndPoint.Z);
                    // The first bolt position of any group that lies on the rod's axis is enough.
                    if (ClashExpectation.HoleOnAxis(distance, diameter)) return ClashExpectation.RodThroughHoleReason;
                }
            }
        }

        return null;
    }
}
