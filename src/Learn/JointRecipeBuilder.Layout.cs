/*
 * Fills a recipe bolt's grid from scanned hole positions and renders recipes as keys and readable
 * text. Layout chooses a row axis and a column axis and clusters the holes' projections on them.
 * From those clusters it sets the row and column counts, pitch and gauge, the row offsets below
 * the top of an end or fin plate, the fin plate's first bolt line and the smallest hole-to-edge
 * gap. Signature and DetailKey give equal strings for recipes that agree field by field.
 * DetailText, WeldText and BoltText feed DescribeRecipe, which strings them into sentences.
 * PairKey keys a joint by its type, names and profiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;
using DP = TeklaMcpServer.Learn.DesignRules;

namespace TeklaMcpServer.Learn
{
    public static partial class JointRecipeBuilder
    {
        // Where the bolts sit: row/column counts and pitch/gauge from the hole grid, or from the group's
        // spacings when no hole positions were scanned. Bolts running level stack their rows vertically;
        // otherwise the stacking axes come from the host member's own frame, falling back to the group's X/Y.
        private static void Layout(JointRecipeContext ctx, JointWork w, LearnBolt b, ScanBolt geo, RecipeBolt bolt)
        {
            // With no scanned holes, the counts come from the group's spacings, and zero entries
            // are skipped. For example, SpacingY {70, 70, 0} gives 3 rows and two pitch values,
            // each rounded by DP.Round.
            if (geo == null || geo.Positions.Count == 0)
            {
                bolt.Columns = b.SpacingX.Count(s => s > 0) + 1;
                bolt.Rows = b.SpacingY.Count(s => s > 0) + 1;
                bolt.Pitch = b.SpacingY.Where(s => s > 0).Select(s => DP.Round(s, 0)).ToList();
                bolt.Gauge = b.SpacingX.Where(s => s > 0).Select(s => DP.Round(s, 0)).ToList();
                return;
            }
            var axis = JointGeometry.V(geo.Axis).Normalized();
            // The host is the bolted detail in the leading main plate role; without one, the primary member.
            var hostable = b.PartIds.Where(p => w.DetailIds.Contains(p) && ctx.Class.ContainsKey(p)).ToList();
            // Candidates are ranked by their role's index in MainPlateRoles, and roles not in that
            // list rank 99, so they come last. OrderBy is stable, so ties keep their part order.
            // An empty candidate list yields 0, and the host then falls back to w.P.
            var hostId = hostable.OrderBy(p => { int ci = Array.IndexOf(MainPlateRoles, ctx.Class[p].Role); return ci < 0 ? 99 : ci; })
                .FirstOrDefault();
            int hostMarkTag;
            // The host member comes from HostOf only when a detail was found and is mapped there.
            // Otherwise it is the primary member, and its frame in ctx.Axes supplies the fallback
            // stacking axes.
            var host = hostId != 0 && ctx.HostOf.TryGetValue(hostId, out hostMarkTag) ? ctx.Members[hostMarkTag] : w.P;
            var axes = ctx.Axes[host.Id];
            ValueTuple<string, Vec3> rowAxis, colAxis;
            // |axis.Z| below 0.7 means the bolt axis leans more than about 45.6 degrees from
            // vertical, so the bolts are treated as level.
            if (Math.Abs(axis.Z) < 0.7)
            {
                // Level bolts: holes stack vertically, gauge across.
                var up = (new Vec3(0, 0, 1) - axis * axis.Z).Normalized();
                rowAxis = ("vertical", up); colAxis = ("across", axis.Cross(up).Normalized());
            }
            else
            {
                // Only host axes more than 60 degrees from the bolt axis (|dot| < 0.5) can lie in
                // the hole plane.
                var candidates = new[] { ("up", axes.Up), ("along", axes.Along), ("side", axes.Side) }
                    .Where(x => Math.Abs(x.Item2.Dot(axis)) < 0.5).ToList();
                // Fewer than two host axes across the bolts: the group's own X/Y.
                if (candidates.Count < 2)
                    candidates = new[] { ("x", JointGeometry.V(geo.XAxis).Normalized()), ("y", JointGeometry.V(geo.YAxis).Normalized()) }.ToList();
                // "up" is the row axis when it survives the filter; otherwise the first candidate
                // is. The column axis is the first candidate with a different name.
                rowAxis = candidates.FirstOrDefault(x => x.Item1 == "up").Item2.Length > 0.5 ? candidates.First(x => x.Item1 == "up") : candidates[0];
                colAxis = candidates.First(x => x.Item1 != rowAxis.Item1);
            }
            var points = geo.Positions.Select(JointGeometry.V).ToList();
            // Each hole is projected on both axes and the projections are grouped by
            // JointGeometry.Cluster. The number of groups is the number of rows or columns.
            var rows = JointGeometry.Cluster(points.Select(p => p.Dot(rowAxis.Item2)), 2);
            var cols = JointGeometry.Cluster(points.Select(p => p.Dot(colAxis.Item2)), 2);
            // A grid with more cells than holes: try the group's own X/Y and keep it when it needs fewer cells.
            if (rows.Count * cols.Count > points.Count)
            {
                var x = JointGeometry.V(geo.XAxis).Normalized();
                var y = JointGeometry.V(geo.YAxis).Normalized();
                var altRows = JointGeometry.Cluster(points.Select(p => p.Dot(y)), 2);
                var altCols = JointGeometry.Cluster(points.Select(p => p.Dot(x)), 2);
                if (altRows.Count * altCols.Count < rows.Count * cols.Count)
                { rowAxis = ("y", y); colAxis = ("x", x); rows = altRows; cols = altCols; }
            }
            bolt.Rows = rows.Count;
            bolt.Columns = cols.Count;
            // Pitch and gauge are worked out by JointGeometry.Steps from the row and column
            // clusters.
            bolt.Pitch = JointGeometry.Steps(rows);
            bolt.Gauge = JointGeometry.Steps(cols);
            if (hostId != 0 && ctx.Details.TryGetValue(hostId, out var hostDetail) && hostDetail.Outline.Count >= 3)
            {
                // This applies only to level bolts, whose row axis is "vertical", on an end or fin
                // plate. Top is the highest outline point on that axis, and rows are listed from
                // the top down. For example, top 300 with rows at 250 and 180 gives [50, 120].
                if (rowAxis.Item1 == "vertical" && (ctx.Class[hostId].Role is "end plate" or "fin plate"))
                {
                    var top = hostDetail.Outline.Max(p => JointGeometry.V(p).Dot(rowAxis.Item2));
                    bolt.RowsFromTop = rows.OrderByDescending(r => r).Select(r => DP.Round(top - r, 0)).ToList();
                }
                // Fin plate: distance from the plate's edge at the secondary member's end to the nearest bolt line.
                if (ctx.Class[hostId].Role == "fin plate" && w.S != null)
                {
                    // The plate outline is measured in the secondary member's frame. The edge is
                    // the outline's minimum or maximum along that member, depending on which end
                    // of it meets the joint.
                    var aa = ctx.Axes[w.S.Id];
                    var sExt = JointGeometry.Extents(aa, hostDetail.Outline);
                    var edge = w.SecondaryEnd == "start" ? sExt.AMin : sExt.AMax;
                    // Holes are grouped by their first coordinate in the secondary member's frame.
                    // The bolt line nearest the edge sets the distance: edge 1000 with lines at
                    // 960 and 900 gives 40.
                    var lines = JointGeometry.Cluster(points.Select(p => aa.ToFrame(p).Item1), 2);
                    if (lines.Count > 0) bolt.FirstLineFromFace = DP.Round(lines.Min(l => Math.Abs(edge - l)), 0);
                }
            }
            // The minimum is taken over every candidate host detail that has a normal and at least
            // three outline points. Holes outside a plate's polygon are ignored. EdgeMin stays
            // null when no hole falls inside any plate.
            double? gap = null;
            foreach (var pid in hostable)
            {
                var d = ctx.Details[pid];
                if (d.Normal == null || d.Outline.Count < 3) continue;
                var n = JointGeometry.V(d.Normal);
                var (polygon, _, _, uAxis, vAxis, origin) = JointGeometry.Plane2D(d.Outline, n);
                foreach (var p in points)
                {
                    var rel = p - origin; var a = rel.Dot(uAxis); var c = rel.Dot(vAxis);
                    if (!JointGeometry.Inside(polygon, a, c)) continue;
                    var g = JointGeometry.DistanceToOutline(polygon, a, c);
                    gap = !gap.HasValue ? (double?)g : Math.Min(gap.Value, g);
                }
            }
            bolt.EdgeMin = gap.HasValue ? DP.Round(gap.Value, 0) : (double?)null;
        }

        /// <summary>
        /// Missing values are written as "-". Count is left out here because Signature appends it
        /// separately.
        /// </summary>
        private static string DetailKey(RecipeDetail d) =>
            d.Role + "|" + d.On + "|" + (d.Thickness.HasValue ? F(d.Thickness.Value) : "-") + "|" + (d.Size ?? "-")
            + "|" + (d.Profile ?? "-") + "|" + (d.Arrangement ?? "-") + "|" + (d.RelationKey ?? "-");

        /// <summary>
        /// Sections are joined with "||" and items with ";". Profiles pass through DP.Squash and
        /// are upper-cased, and pitch and gauge pass through JointGeometry.Round5. EdgeMin,
        /// RowsFromTop, FirstLineFromFace and EndDistance are not part of the signature.
        /// </summary>
        internal static string Signature(JointRecipe r)
        {
            return string.Join("||",
                string.Join("|", r.JointType, r.PrimaryRole + " " + DP.Squash(r.PrimaryProfile).ToUpperInvariant(), r.SecondaryRole + " " + DP.Squash(r.SecondaryProfile).ToUpperInvariant(), r.Component),
                string.Join(";", r.Details.Select(d => DetailKey(d) + "|x" + d.Count.ToString(CultureInfo.InvariantCulture))),
                string.Join(";", r.Welds.Select(w => string.Format("{0}>{1}|{2}|{3}|{4}|{5}|x{6}", w.From, w.To, w.Type, F(w.Size), w.BothSides ? "both" : "one", w.Shop ? "shop" : "site", w.Count))),
                string.Join(";", r.Bolts.Select(b => string.Format("{0}|{1}|M{2}|{3}|{4}x{5}|p{6}|g{7}|{8}|x{9}",
                    b.Parts, b.Standard, F(b.Size), b.Bolts, b.Rows, b.Columns,
                    string.Join(",", b.Pitch.Select(v => F(JointGeometry.Round5(v)))),
                    string.Join(",", b.Gauge.Select(v => F(JointGeometry.Round5(v)))), b.Site ? "site" : "shop", b.Groups))));
        }

        /// <summary>
        /// The name becomes "&lt;role&gt; splice" only when both members share one truss role;
        /// otherwise the joint type is kept.
        /// </summary>
        private static string SpliceName(string type, string primaryRole, string secondaryRole) =>
            primaryRole == secondaryRole && LearnRoles.IsTrussRole(primaryRole) ? primaryRole + " splice" : type;

        internal static string JointLabel(string type, string primaryRole, string primaryProfile, string secondaryRole, string secondaryProfile)
        {
            // An empty secondary role means a single-member joint, labelled by the primary member
            // alone, such as "column HEA200 base".
            if (secondaryRole.Length == 0)
                switch (type) { case "column base": return primaryRole + " " + primaryProfile + " base";
                    case "column top": return primaryRole + " " + primaryProfile + " top";
                    case "free beam end": case "free brace end": return "free end of " + primaryRole + " " + primaryProfile;
                    default: return type + " on " + primaryRole + " " + primaryProfile; }
            switch (type)
            {
                case "beam to column flange": return secondaryRole + " " + secondaryProfile + " to " + primaryRole + " " + primaryProfile + " flange";
                case "beam to column web": return secondaryRole + " " + secondaryProfile + " to " + primaryRole + " " + primaryProfile + " web";
                case "beam to beam web": return secondaryRole + " " + secondaryProfile + " to " + primaryRole + " " + primaryProfile + " web";
                case "beam on beam": return secondaryRole + " " + secondaryProfile + " on " + primaryRole + " " + primaryProfile;
                case "column on beam": return secondaryRole + " " + secondaryProfile + " on " + primaryRole + " " + primaryProfile;
                case "column top under beam": return secondaryRole + " " + secondaryProfile + " top under " + primaryRole + " " + primaryProfile;
                case "brace splice": case "beam splice": case "column splice":
                    // "/secondary profile" is appended only when DP.SameProfile reports that the
                    // two profiles differ.
                    return SpliceName(type, primaryRole, secondaryRole) + " " + primaryProfile + (DP.SameProfile(primaryProfile, secondaryProfile) ? string.Empty : "/" + secondaryProfile);
                case "corner": return "corner " + primaryRole + " " + primaryProfile + " / " + secondaryRole + " " + secondaryProfile;
                case "truss node": return secondaryRole + " " + secondaryProfile + " at " + primaryRole + " " + primaryProfile + " (truss node)";
                // The column member is always named last: the roles swap order depending on
                // whether the primary role is "column".
                case "truss bearing": return primaryRole == "column" ? secondaryRole + " " + secondaryProfile + " bearing on column " + primaryProfile + " (truss bearing)" : primaryRole + " " + primaryProfile + " bearing on column " + secondaryProfile + " (truss bearing)";
                case "resting on": return secondaryRole + " " + secondaryProfile + " resting on " + primaryRole + " " + primaryProfile;
                case "crossing": return secondaryRole + " " + secondaryProfile + " crossing " + primaryRole + " " + primaryProfile;
                default: return secondaryRole + " " + secondaryProfile + " to " + primaryRole + " " + primaryProfile + " (" + type + ")";
            }
        }

        // What a detail is fixed by: the members it is welded to and those it is bolted to. Nothing unless it
        // has both, or when it is welded to the host and not shared.
        private static string FixingText(JointRecipeContext ctx, JointWork w, int id, ScanMember host, bool shared)
        {
            var welded = new List<int>();
            if (ctx.MainOf(id) is int main && main != id && ctx.Scan.MemberIds.Contains(main)) welded.Add(main);
            welded.AddRange(ctx.WeldedTo(id).Where(ctx.Scan.MemberIds.Contains));
            welded = welded.Distinct().OrderBy(m => m).ToList();
            var bolted = ctx.BoltedTo(id).Where(ctx.Scan.MemberIds.Contains).Distinct().Except(welded).OrderBy(m => m).ToList();
            // A detail welded to the host and not shared gives null, because its fixing goes
            // without saying.
            if (welded.Count == 0 || bolted.Count == 0 || (!shared && welded.Contains(host.Id)))
                return null;
            // With at most one scanned member, every member is called "other member".
            string ObjectName(int m) => ctx.Scan.MemberIds.Count <= 1 ? "other member" : ctx.NameMember(m, w);
            string names(List<int> ids) => ids.Count == 1 ? ObjectName(ids[0]) : DP.Join(ids.Select(ObjectName).ToList()) + " members";
            return "welded to the " + names(welded) + ", bolted to the " + names(bolted);
        }

        internal static string DetailText(RecipeDetail d, JointRecipe recipe = null)
        {
            string count = d.Count > 1 ? d.Count.ToString(CultureInfo.InvariantCulture) + " x " : string.Empty;
            // "on the <role>" is added only for two-member recipes and only when no fixing text
            // already places the detail. When both roles match, it names the side instead, as in
            // "on the primary beam".
            string on = (recipe != null && recipe.SecondaryRole.Length > 0 && d.Fixing == null)
                ? (d.On == "primary" ? " on the " + recipe.PrimaryRole : d.On == "secondary" ? " on the " + recipe.SecondaryRole : string.Empty)
                : string.Empty;
            if (recipe != null && recipe.PrimaryRole == recipe.SecondaryRole && on.Length > 0)
                on = " on the " + d.On + " " + recipe.PrimaryRole;
            // A profile wins over a thickness. The size in brackets shows only when there is no
            // profile.
            string c = d.Role + (d.Profile != null ? (" " + d.Profile) : (d.Thickness.HasValue ? " " + F(d.Thickness.Value) : string.Empty));
            string g = d.Size != null && d.Profile == null ? (" (" + d.Size + ")") : string.Empty;
            var tail = new List<string>();
            if (d.Fixing != null) tail.Add(d.Fixing);
            if (d.Arrangement != null) tail.Add(d.Arrangement);
            if (d.Relation != null && d.Role != "other") tail.Add(d.Relation);
            else if (d.Relation != null) tail.Add(d.Relation);
            return count + c + g + on + (tail.Count > 0 ? ", " + string.Join(", ", tail) : string.Empty);
        }

        /// <summary>
        /// For example: "plate -&gt; beam: fillet 6 both sides, shop (x2)".
        /// </summary>
        internal static string WeldText(RecipeWeld w) =>
            w.From + " -> " + w.To + ": " + w.Type + " " + F(w.Size) + (w.BothSides ? " both sides" : string.Empty)
            + ", " + (w.Shop ? "shop" : "site") + (w.Count > 1 ? string.Format(" (x{0})", w.Count) : string.Empty);

        internal static string BoltText(RecipeBolt b)
        {
            // The grid text is omitted when either count is zero, as in groups laid out from
            // spacings that produced nothing.
            string grid = b.Rows > 0 && b.Columns > 0 ? string.Format("{0} row(s) x {1} column(s)", b.Rows, b.Columns) : string.Empty;
            var where = new List<string>();
            if (b.Gauge.Count > 0) where.Add("gauge " + string.Join("/", b.Gauge.Select(F)));
            if (b.Pitch.Count > 0) where.Add("pitch " + string.Join("/", b.Pitch.Select(F)));
            string holes = b.HolesOnly ? "holes for " : string.Empty;
            // EndDistance is tied to the first word of Parts, which is taken as the part measured
            // from. Groups is shown only when it is above one.
            return string.Format("{0}{1}: {2}{3} x {4}", b.Direct == true ? "bolted directly, " : string.Empty, b.Parts, holes, b.Bolts, DP.BoltLabel(b.Size, b.Standard))
                + (grid.Length > 0 ? ", " + grid : string.Empty) + (where.Count > 0 ? " (" + string.Join(", ", where) + ")" : string.Empty)
                + (b.EndDistance.HasValue ? ", " + F(b.EndDistance.Value) + " from the " + b.Parts.Split(' ')[0] + "'s end" : string.Empty)
                + ", " + (b.Site ? "site" : "shop") + (b.Groups > 1 ? string.Format(" (x{0} groups)", b.Groups) : string.Empty);
        }

        private static string DescribeRecipe(JointRecipe r)
        {
            // The label, the component, then details, welds and bolts become sentences joined by
            // ". ". A recipe with no details still says "no detail parts".
            string connection = JointLabel(r.JointType, r.PrimaryRole, r.PrimaryProfile, r.SecondaryRole, r.SecondaryProfile) + ", " + r.Component;
            var parts = new List<string> { connection };
            if (r.Details.Count > 0) parts.Add(string.Join("; ", r.Details.Select(d => DetailText(d, r))));
            else parts.Add("no detail parts");
            if (r.Welds.Count > 0) parts.Add("welds: " + string.Join("; ", r.Welds.Select(WeldText)));
            if (r.Bolts.Count > 0) parts.Add("bolts: " + string.Join("; ", r.Bolts.Select(BoltText)));
            return string.Join(". ", parts) + ".";
        }

        /// <summary>
        /// The joint type, the member names and the upper-cased, squashed profiles of both members
        /// form the key.
        /// </summary>
        private static string PairKey(JointWork w) =>
            string.Join("|", w.Type, w.PrimaryName, DP.Squash(w.P.Profile).ToUpperInvariant(), w.SecondaryName, DP.Squash(w.S?.Profile).ToUpperInvariant());
    }
}
