/*
 * Collects and describes the bolt groups that belong to each joint work in a recipe.
 * AssignComponentBolts fills ctx.BoltWork by sending each component bolt to one work. ExtraBolts
 * reads that map and adds the secondary member's nearby bolts. DescribeBolts gathers a work's own
 * bolts, the primary's bolts that reach the secondary, and those extras. It removes duplicates by
 * id, labels the parts each group joins, and derives the layout and end distance. Groups whose
 * keys match are merged into one counted entry, and end and edge distances are reported through
 * Vary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// The generator: turns one detail's modelled facts into its recipe.
    /// </summary>
    public static partial class JointRecipeBuilder
    {
        /// <summary>
        /// Each connected component's bolts go with the work they relate to, and each of
        /// those bolts to its nearest chosen point.
        /// </summary>
        private static void AssignComponentBolts(JointRecipeContext ctx)
        {
            // Maps each component id to every work that lists it, so a work with several
            // components appears under each of them.
            var worksOf = new Dictionary<int, List<JointWork>>();
            foreach (var w in ctx.Works)
                foreach (var c in w.ComponentIds) Learn.JointRecipeBuilder.AddTo(worksOf, c, w);
            // Bolts with no component, or whose component no work lists, get no BoltWork entry.
            foreach (var b in ctx.Input.Bolts.Where(b => b.ComponentId.HasValue && worksOf.ContainsKey(b.ComponentId.Value)))
            {
                var works = worksOf[b.ComponentId.Value];
                // With hole positions, the work whose point lies nearest the holes' centroid wins,
                // and on a tie the earlier work stays because OrderBy is stable. Without
                // positions, the first work registered for the component is taken.
                ctx.BoltWork[b.Id] = ctx.BoltGeometry.TryGetValue(b.Id, out var g) && g.Positions.Count > 0
                    ? works.OrderBy(x => (x.Point - JointGeometry.Centroid(g.Positions)).Length).First()
                    : works[0];
            }
        }

        /// <summary>
        /// The bolts assigned to this work, then the secondary member's own bolts that
        /// join at least two parts, belong to the work's components, lie inside the
        /// work's box and sit nearer the worked end than the far one.
        /// </summary>
        private static IEnumerable<LearnBolt> ExtraBolts(JointRecipeContext ctx, JointWork w)
        {
            // Yields the bolts that AssignComponentBolts sent to this work, but only those that
            // also have an entry in ctx.Bolts.
            foreach (var kv in ctx.BoltWork.Where(kv => kv.Value == w))
                if (ctx.Bolts.TryGetValue(kv.Key, out var copy)) yield return copy;
            // Without a secondary member, a worked end or that member's frame, only the assigned
            // bolts are yielded.
            if (w.S == null || w.SecondaryEnd == null || !ctx.Axes.TryGetValue(w.S.Id, out var secFrame))
                yield break;
            if (!ctx.BoltsOf.TryGetValue(w.S.Id, out var secBolts))
                yield break;
            var here = secFrame.EndPoint(w.SecondaryEnd);
            var far = secFrame.EndPoint(w.SecondaryEnd == "start" ? "end" : "start");
            // Several entries with one bolt id are reduced to the first.
            foreach (var e in secBolts.GroupBy(b => b.Id).Select(g => g.First()))
            {
                // A group that fastens a single part is not a connection and is skipped.
                if (e.PartIds.Distinct().Count() < 2) continue;
                // A bolt owned by a component outside this work is skipped; a bolt with no
                // component passes.
                if (e.ComponentId is int owner && !w.ComponentIds.Contains(owner)) continue;
                if (!ctx.BoltGeometry.TryGetValue(e.Id, out var g) || g.Positions.Count == 0) continue;
                var p = JointGeometry.Centroid(g.Positions);
                // The box test runs axis by axis. With Half 100 and the work point at the origin,
                // a centroid at (50, -80, 120) fails on Z. A centroid equally far from both ends
                // is rejected because of >=.
                if (Math.Abs(p.X - w.Point.X) > w.Half || Math.Abs(p.Y - w.Point.Y) > w.Half || Math.Abs(p.Z - w.Point.Z) > w.Half
                    || (p - here).Length >= (p - far).Length)
                    continue;
                yield return e;
            }
        }

        /// <summary>
        /// The face of a member a bolt axis goes through: an angle's leg, a box's wall,
        /// or an I or channel's web or flange.
        /// </summary>
        private static string DirectFace(JointRecipeContext ctx, ScanMember m, Vec3? axis)
        {
            // Angles are labelled leg whatever the axis, even when no axis or frame is known.
            var shape = JointPlacement.ShapeOf(m.ProfileType, m.Profile);
            if (shape == "angle") return " leg";
            if (!axis.HasValue || !ctx.Axes.TryGetValue(m.Id, out var frame)) return string.Empty;
            // Splits the bolt axis into the member frame's components. For unit vectors, a
            // magnitude of at least 0.8 means the axis lies within about 37 degrees of that
            // direction.
            var (_, y, z) = frame.Dir(axis.Value);
            if (shape == "box") return " wall";
            if (shape == "I" || shape == "channel")
                return Math.Abs(z) >= 0.8 ? " web" : Math.Abs(y) >= 0.8 ? " flange" : string.Empty;
            return string.Empty;
        }

        private static bool AnchorPlate(JointRecipeContext ctx, int partId) =>
            ctx.Class.TryGetValue(partId, out var c) && c.Role == "base plate";

        /// <summary>
        /// The work's bolt groups as recipe entries; identical groups are merged and counted.
        /// </summary>
        private static List<RecipeBolt> DescribeBolts(JointRecipeContext ctx, JointWork w, JointFrameGeo frame = null, Func<int, string> nameOf = null)
        {
            // Bolts attached to any of the work's detail parts.
            var own = w.DetailIds.SelectMany(id => ctx.BoltsOf.TryGetValue(id, out var list) ? list : new List<LearnBolt>());
            // The primary member's bolts that also list the secondary; this is empty when the work
            // has no secondary.
            IEnumerable<LearnBolt> between = w.S == null || !ctx.BoltsOf.TryGetValue(w.P.Id, out var primaryBolts)
                ? Array.Empty<LearnBolt>()
                : primaryBolts.Where(b => b.PartIds.Contains(w.S.Id));
            // The three sources can repeat a bolt, so grouping by id keeps the first copy.
            // Ordering by id keeps rows, and so the merged output, in a fixed order.
            var bolts = own.Concat(between).Concat(ExtraBolts(ctx, w))
                .GroupBy(b => b.Id).Select(g => g.First()).OrderBy(b => b.Id).ToList();
            var rows = new List<(string Key, RecipeBolt Bolt, RecipeBoltPlace Place)>();
            foreach (var f in bolts)
            {
                var geo = ctx.BoltGeometry.TryGetValue(f.Id, out var sg) ? sg : null;
                Vec3? axis = geo != null ? JointGeometry.V(geo.Axis).Normalized() : (Vec3?)null;
                // Direct means at least two distinct parts, all of them the primary or the
                // secondary.
                var isDirect = w.S != null && f.PartIds.Distinct().Count() >= 2 && f.PartIds.All(p => p == w.P.Id || p == w.S.Id);
                // Direct groups name the secondary, then the primary, each with its face. Other
                // groups label each distinct part, fold equal labels into one with a count (two
                // parts labelled "stiffener" become "stiffener x2") and sort them ordinally.
                var parts = isDirect
                    ? new[] { w.S, w.P }.Select(m => Label(ctx, w, m.Id, null, null) + DirectFace(ctx, m, axis)).ToList()
                    : f.PartIds.Distinct().Select(p => Label(ctx, w, p, axis, null))
                        .GroupBy(l => l, StringComparer.Ordinal)
                        .Select(g => g.Count() > 1 ? string.Format("{0} x{1}", g.Key, g.Count()) : g.Key)
                        .OrderBy(l => l, StringComparer.Ordinal)
                        .ToList();
                // Single-part groups are marked as anchor rods on a base plate, and otherwise as
                // bolting through that part alone unless they are holes only.
                if (f.PartIds.Count > 0 && f.PartIds.Distinct().Count() == 1)
                    parts[0] += AnchorPlate(ctx, f.PartIds[0]) ? " (anchor rods)" : f.HolesOnly ? string.Empty : " (bolts through it alone)";
                var n = new RecipeBolt
                {
                    Parts = string.Join(" + ", parts),
                    Standard = f.Standard,
                    Size = f.Size,
                    Bolts = f.Bolts,
                    Site = f.Site,
                    HoleType = f.HoleType,
                    HolesOnly = f.HolesOnly,
                    Tolerance = f.Tolerance > 0 ? DesignRules.Round(f.Tolerance, 1) : (double?)null,
                    Direct = isDirect ? true : (bool?)null,
                };
                Layout(ctx, w, f, geo, n);
                // A direct group whose holes lie on one straight line is read as a single column.
                if (isDirect && geo?.Positions != null && geo.Positions.Count >= 2)
                {
                    var points = geo.Positions.Select(JointGeometry.V).ToList();
                    // The hole farthest from the first sets the line direction. The holes count as
                    // one column only if that span exceeds 1 and every hole lies within 2 of the
                    // line.
                    var farthest = points.OrderByDescending(p => (p - points[0]).Length).First();
                    var line = (farthest - points[0]).Normalized();
                    if ((farthest - points[0]).Length > 1
                        && points.All(p => ((p - points[0]) - line * (p - points[0]).Dot(line)).Length <= 2))
                    {
                        // Positions along the line are clustered within 2, so holes at 0, 75 and
                        // 150 give three rows, and the steps between stations become the pitch.
                        var stations = JointGeometry.Cluster(points.Select(p => p.Dot(line)), 2);
                        n.Rows = stations.Count;
                        n.Columns = 1;
                        n.Pitch = JointGeometry.Steps(stations);
                        n.Gauge = new List<double>();
                    }
                }
                if (isDirect && geo?.Positions != null && geo.Positions.Count > 0
                    && w.SecondaryEnd != null && ctx.Axes.TryGetValue(w.S.Id, out var secFrame))
                {
                    var station = secFrame.Station(w.SecondaryEnd);
                    // The end distance is the smallest gap, along the secondary's first frame
                    // coordinate, between any hole and the worked end's station, rounded to a
                    // whole number.
                    n.EndDistance = DesignRules.Round(geo.Positions.Min(p => Math.Abs(secFrame.ToFrame(JointGeometry.V(p)).Item1 - station)), 0);
                    Vary(w, "bolts " + n.Parts + " end distance", F(JointGeometry.Round5(n.EndDistance.Value)));
                }
                var place = frame == null || nameOf == null ? null : JointPlacement.Bolt(frame, geo, f.PartIds.Distinct().Select(nameOf));
                // Groups that agree on parts, standard, size, bolt count, layout, site or shop,
                // hole type and holes-only share a key. Pitch and gauge go through Round5 first,
                // so small differences still merge; tolerance and end distance are not in the key.
                var key = string.Format("{0}|{1}|{2}|{3}|{4}x{5}|p{6}|g{7}|{8}|{9}|{10}",
                    n.Parts, n.Standard, F(n.Size), n.Bolts, n.Rows, n.Columns,
                    string.Join(",", n.Pitch.Select(v => F(JointGeometry.Round5(v)))),
                    string.Join(",", n.Gauge.Select(v => F(JointGeometry.Round5(v)))),
                    n.Site ? "site" : "shop", n.HoleType, n.HolesOnly);
                rows.Add((key, n, place));
                // The edge distance is reported only when Layout set EdgeMin.
                if (n.EdgeMin is double edge)
                    Vary(w, "bolts " + n.Parts + " edge distance", F(JointGeometry.Round5(edge)));
            }
            // Each key becomes one entry: the first row's bolt carries the number of merged groups
            // and up to four placements. It gets no placements when the frame is missing or no row
            // has a place.
            return rows.GroupBy(r => r.Key, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g =>
                {
                    var first = g.First().Bolt;
                    first.Groups = g.Count();
                    if (frame != null)
                    {
                        var places = g.Where(r => r.Place != null).Select(r => r.Place).Take(4).ToList();
                        first.Places = places.Count > 0 ? places : null;
                    }
                    return first;
                })
                .ToList();
        }
    }
}
