/*
 * Builds a recipe for each joint from its classified plate and section details. HostIn and
 * HostAlone decide which member a detail belongs to, using welds first, then assembly membership,
 * then bolts and, in HostIn, distance. SecondPass refines roles from welded neighbours once
 * classing is done. Describe then derives stiffener arrangements, builds one RecipeDetail per
 * detail, and records differing materials, corner clips and positions in the work's
 * VariationItems. It removes duplicate details, orders them, describes welds and bolts, and stores
 * the finished JointRecipe with its signature on the work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    public static partial class JointRecipeBuilder
    {
        /// <summary>
        /// Chooses which of this work's parts a detail belongs to. It tries, in order: a direct
        /// weld, a weld chain through other details, the main part of its assembly, a bolt, and
        /// finally the part whose axis is nearest the detail's centre. The last step always picks
        /// one part, so a result is returned whenever the parts array is non-empty.
        /// </summary>
        private static ScanMember HostIn(JointRecipeContext ctx, JointWork w, int id)
        {
            // Works with no secondary member search only the primary.
            var parts = w.S == null ? new[] { w.P } : new[] { w.P, w.S };
            // Welded to either part of this work.
            foreach (var p in parts)
                if (ctx.IsWelded(id, p.Id)) return p;
            // Welded to one of them through a chain of other details, up to three hops.
            var seen = new HashSet<int> { id };
            // Breadth-first search seeded with the detail itself so it is never revisited. For
            // example, detail 7 is welded to detail 8, which is welded to the primary. Hop 0
            // queues 8, and hop 1 finds the primary and returns it.
            var frontier = new List<int> { id };
            for (int hop = 0; hop < 3 && frontier.Count > 0; hop++)
            {
                var next = new List<int>();
                foreach (int p in frontier)
                    foreach (int q in ctx.WeldedTo(p))
                    {
                        // Each neighbour is checked against the parts before it is expanded, so
                        // the shortest chain wins. Only ids in ctx.Details are followed further,
                        // so a chain never passes through another member.
                        var own = parts.FirstOrDefault(m => m.Id == q);
                        if (own != null) return own;
                        if (ctx.Details.ContainsKey(q) && seen.Add(q)) next.Add(q);
                    }
                frontier = next;
            }
            // The main part of its assembly, if that is one of this work's parts.
            if (ctx.MainOf(id) is int m0)
            {
                var home = parts.FirstOrDefault(m => m.Id == m0);
                if (home != null) return home;
            }
            foreach (var p in parts)
                if (ctx.IsBolted(id, p.Id)) return p;
            // Neither welded nor bolted to them: the nearest one.
            var c = JointGeometry.V(ctx.Details[id].Centre);
            // Ordering is stable, so when distances tie, the primary (listed first) wins.
            return parts.OrderBy(m => Distance(ctx.Axes[m.Id], c)).First();
        }

        // ── details with no work of their own --------------------------------

        private static ScanMember HostAlone(JointRecipeContext ctx, int id)
        {
            // Preference order for a detail outside any work: a member welded to it, its
            // assembly's main part if that is a member, a member one detail-hop away by weld, then
            // a bolted member. Only ids in ctx.Members count as hosts.
            foreach (int n in ctx.WeldedTo(id))
                if (ctx.Members.TryGetValue(n, out var m)) return m;
            if (ctx.MainOf(id) is int main && ctx.Members.TryGetValue(main, out var c)) return c;
            // One hop further: the member welded to a detail it is welded to.
            foreach (int n in ctx.WeldedTo(id).Where(ctx.Details.ContainsKey))
                foreach (int h in ctx.WeldedTo(n))
                    if (ctx.Members.TryGetValue(h, out var m)) return m;
            foreach (int n in ctx.BoltedTo(id))
                if (ctx.Members.TryGetValue(n, out var m)) return m;
            return null; // no member found
        }

        // ── second pass: roles settled by adjacency ---------------------------

        /// <summary>
        /// Once every detail has been classed, its welded neighbours settle roles it could not
        /// be given alone: a plate facing up or skew and welded to a haunch is its flange, a plate
        /// welded to a column's base plate is a base plate stiffener, and a thin plate with no
        /// welds, bolted together with two other parts, is a packing plate.
        /// </summary>
        private static void SecondPass(JointRecipeContext ctx)
        {
            // Iterates a copy of the entries. Each rule ends with continue, so the first matching
            // rule decides the new role.
            foreach (var kv in ctx.Class.ToList())
            {
                int id = kv.Key;
                var cls = kv.Value;
                var dd = ctx.Details[id];
                // Only welded neighbours that have a class contribute their roles. The note is
                // cleared with each reclassification because DetailRecipe uses the note as the
                // relation text only for the "other" role.
                var near = ctx.WeldedTo(id).Where(ctx.Class.ContainsKey)
                              .Select(n => ctx.Class[n].Role).ToList();
                // A plate facing up or skew, welded to a haunch, is the haunch's flange.
                if ((cls.Role == "other" || cls.Role == "flange cover plate")
                    && (cls.Facing == "skew" || cls.Facing == "up") && near.Contains("haunch"))
                { cls.Role = "haunch flange"; cls.Note = null; continue; }
                // A plate welded to a column's base plate, not lying along the column,
                // stiffens the base plate.
                if (ctx.Members[ctx.HostOf[id]].Role == "column" && near.Contains("base plate")
                    && cls.Role is not ("base plate" or "end plate" or "cap plate") && cls.Facing != "along")
                { cls.Role = "base plate stiffener"; cls.Note = null; continue; }
                // A thin plate with no welds, bolted together with two other parts, is packing.
                if (!ctx.WeldsOf.ContainsKey(id) && ctx.BoltsOf.TryGetValue(id, out var lb)
                    && lb.Any(g => g.PartIds.Count(p => p != id) >= 2)
                    && dd.Thickness.GetValueOrDefault(99) <= 12
                    && dd.Kind is ("plate" or "flat")
                    && cls.Role is ("other" or "flange cover plate" or "doubler plate"
                                    or "side plate" or "end plate" or "cap plate"))
                { cls.Role = "packing plate"; cls.Note = null; continue; }
            }
        }

        // ── one joint ---------------------------------------------------------

        private static void Describe(JointRecipeContext ctx, JointWork w)
        {
            // Only classed details are described, sorted by id, so that the first row kept for
            // each duplicate key is the lowest id.
            var metal = w.DetailIds.Where(ctx.Class.ContainsKey).OrderBy(i => i).ToList();
            // Computed before the rows because DetailRecipe reads each detail's arrangement from
            // it.
            var arrangement = StiffenerArrangement(ctx, metal);
            var rows = metal.Select(i => (id: i, d: DetailRecipe(ctx, w, i, arrangement))).ToList();
            foreach (var (did, rd) in rows)
            {
                // Two details of the same role with different materials leave that role's
                // variation item holding both values, for example "S275/S355".
                if (!string.IsNullOrEmpty(rd.Material)) Vary(w, rd.Role + " material", rd.Material);
                if (rd.Clips != null) Vary(w, rd.Role + " corners", rd.Clips);
            }
            RecipeJointFrame frame = null;
            // Placement is captured only on request. When Frame returns null, CrossingFrame is
            // tried and supplies the frame. If both fail, geo, names and nameOf all stay null.
            var geo = !ctx.CapturePlacement ? null
                : JointPlacement.Frame(ctx, w, out frame)
                  ?? JointPlacement.CrossingFrame(ctx, w, out frame);
            var names = geo == null ? null : JointPlacement.Names(ctx, metal);
            // Rows whose DetailKey matches are merged into one. The rest are sorted by role rank,
            // then host side, then thickness (missing counts as 0), then relation text, all
            // compared ordinally for a stable order.
            var details = rows
                .GroupBy(x => DetailKey(x.d), StringComparer.Ordinal)
                .Select(g => g.First().d)
                .OrderBy(d => RoleOrder(d.Role)).ThenBy(d => d.On, StringComparer.Ordinal)
                .ThenBy(d => d.Thickness ?? 0).ThenBy(d => d.Relation ?? string.Empty, StringComparer.Ordinal)
                .ToList();

            // The lambda is built only when `names` exists; indexing a null `names` would throw.
            // The joint's members are not among `names`: they are "primary" and "secondary", as
            // the rebuild reads them, and a part outside the joint is "other".
            Func<int, string> nameOf = geo == null ? null
                : i => names.TryGetValue(i, out var name) ? name : i == w.P.Id ? "primary" : i == w.S?.Id ? "secondary" : "other";
            // Welds and bolts receive a null nameOf when no placement frame was captured.
            var welds = DescribeWelds(ctx, w, nameOf);
            var bolts = DescribeBolts(ctx, w, geo, nameOf);

            // Distinct component names are sorted and joined with " + ". A work with no component
            // ids is marked as modelled by hand.
            var component = w.ComponentIds.Count == 0 ? "none: modelled by hand"
                : string.Join(" + ", w.ComponentIds.Select(i => ctx.ComponentNames[i])
                                      .Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal));

            var r = new JointRecipe
            {
                JointType = w.Type,
                PrimaryRole = w.PrimaryName,
                PrimaryProfile = w.P.Profile.Trim(),
                SecondaryRole = w.SecondaryName,
                SecondaryProfile = w.S?.Profile.Trim() ?? string.Empty,
                Component = component,
                Details = details,
                Welds = welds,
                Bolts = bolts,
                Frame = frame
            };
            // The signature is taken from the completed recipe before the description is added,
            // and the recipe is then attached to the work.
            r.Signature = Signature(r);
            r.Description = DescribeRecipe(r);
            w.Instance = r;
        }

        /// <summary>
        /// Records a value per key and merges differing values. For example, "S355" followed by
        /// "S275" gives "S275/S355", since the two are sorted ordinally. Repeating the same value
        /// leaves the entry unchanged.
        /// </summary>
        private static void Vary(JointWork w, string key, string value)
        {
            w.VariationItems[key] =
                w.VariationItems.TryGetValue(key, out var old) && !string.Equals(old, value, StringComparison.Ordinal)
                    ? string.Join("/", new[] { old, value }.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
                    : value;
        }

        /// <summary>
        /// One side or both sides, read from the two sides at each station.
        /// </summary>
        private static Dictionary<int, string> StiffenerArrangement(JointRecipeContext ctx, List<int> ids)
        {
            // Maps detail id to "both sides" or "one side". Details in other roles are absent, so
            // their Arrangement stays null unless set later.
            var both = new Dictionary<int, string>();
            // Stiffeners, diaphragms and base plate stiffeners pair up only when both the role and
            // the station match exactly.
            foreach (var g in ids.Where(i => ctx.Class[i].Role is ("web stiffener" or "diaphragm" or "base plate stiffener"))
                                 .GroupBy(i => (ctx.Class[i].Role, ctx.Class[i].Station)))
            {
                // A group counts as both sides when its members lie on both sides of the web.
                Flush(ctx, both, g.ToList());
            }
            // Seat, doubler and haunch-flange plates are grouped per host, sorted by station, and
            // split wherever the next station is more than 5 past the previous one. Stations 0, 3
            // and 20 give clusters {0, 3} and {20}. Stations 0, 4 and 8 stay one cluster, because
            // each gap is measured from the last plate added.
            foreach (var g in ids.Where(i => ctx.Class[i].Role is ("seat plate" or "doubler plate" or "haunch flange"))
                                 .GroupBy(i => ctx.HostOf[i]))
            {
                var cluster = new List<int>();
                foreach (var i in g.OrderBy(x => ctx.Class[x].Station).ToList())
                {
                    if (cluster.Count > 0 && ctx.Class[i].Station - ctx.Class[cluster[cluster.Count - 1]].Station > 5) Flush(ctx, both, cluster);
                    cluster.Add(i);
                }
                // Flushes the final cluster. Flush empties the list, so the same list starts each
                // new cluster.
                Flush(ctx, both, cluster);
            }
            return both;
        }

        /// <summary>Marks a cluster of details at one station as on both sides of the host's web when
        /// they lie on both, else on one side, and empties the cluster.</summary>
        private static void Flush(JointRecipeContext ctx, Dictionary<int, string> both, List<int> cluster)
        {
            var sides = cluster.Select(i => ctx.Class[i].Side).Distinct(StringComparer.Ordinal).ToList();
            // A cluster counts as two-sided when any member spans both sides, or when members
            // appear on both the + and the - side.
            bool two = sides.Contains("both") || (sides.Contains("+side") && sides.Contains("-side"));
            foreach (var i in cluster) both[i] = two ? "both sides" : "one side";
            cluster.Clear();
        }

        /// <summary>
        /// Sort rank for details in a recipe. Unlisted roles such as "other" rank 30, after every
        /// named role, and are then ordered by the later keys in Describe.
        /// </summary>
        private static int RoleOrder(string role)
        {
            switch (role)
            {
                case "end plate": return 0;
                case "fin plate": return 1;
                case "cleat": return 2;
                case "side plate": return 3;
                case "base plate": return 4;
                case "cap plate": return 5;
                case "flange splice plate (outer)": return 6;
                case "flange splice plate (inner)": return 7;
                case "web splice plate": return 8;
                case "gusset": return 9;
                case "haunch": return 10;
                case "haunch flange": return 11;
                case "web stiffener": return 12;
                case "diaphragm": return 13;
                case "doubler plate": return 14;
                case "base plate stiffener": return 15;
                case "seat plate": return 16;
                case "flange cover plate": return 17;
                case "packing plate": return 18;
                default: return 30;
            }
        }

        /// <summary>
        /// Builds one detail row. When the detail is assigned to a different work, its host among
        /// this work's parts is re-derived with HostIn. The axes still come from the classed host.
        /// </summary>
        private static RecipeDetail DetailRecipe(JointRecipeContext ctx, JointWork w, int id, Dictionary<int, string> arrangement)
        {
            var d = ctx.Class[id];
            var dd = ctx.Details[id];
            var host = ctx.Members[ctx.HostOf[id]];
            bool grown = ctx.WorkOf.TryGetValue(id, out var pw) && pw != w;
            var hostIn = grown ? HostIn(ctx, w, id) : host;
            var axes = ctx.Axes[host.Id];
            // The work's other member relative to the host; null when the work has a single
            // member.
            var partner = w.S == null ? null : (host.Id == w.P.Id ? w.S : w.P);
            double? thk = dd.Thickness.HasValue ? DesignRules.Round(dd.Thickness.Value, 1) : (double?)null;
            var rd = new RecipeDetail
            {
                Fixing = FixingText(ctx, w, id, hostIn, grown),
                Role = d.Role,
                On = w.S == null ? "member" : hostIn.Id == w.P.Id ? "primary" : "secondary",
                Thickness = thk,
                Size = d.SizeA > 0 || d.SizeB > 0
                           ? F(JointGeometry.Round5(d.SizeA)) + " x " + F(JointGeometry.Round5(d.SizeB))
                           : null,
                Profile = dd.Kind is ("angle" or "section" or "other") ? dd.Profile : null,
                Material = dd.Material.Length > 0 ? dd.Material : null,
                Arrangement = arrangement.TryGetValue(id, out var a) ? a : null,
                Clips = Clips(dd)
            };
            // Role-specific measurements go here; the map is dropped to null when nothing was
            // added.
            var numbers = new Dictionary<string, double>(StringComparer.Ordinal);
            double t = thk ?? 0;
            switch (d.Role)
            {
                case "web stiffener":
                case "diaphragm":
                    // When OffsetFree reports drift, the full relation text is recorded as a
                    // "<role> position" variation so differing positions surface there.
                    var text = StationRelation(ctx, w, host, partner, d, t);
                    rd.Relation = text.rel; rd.RelationKey = OffsetFree(text.key, out bool drift);
                    if (drift) Vary(w, d.Role + " position", text.rel);
                    // Full depth when it spans the web between the flanges.
                    bool full = axes.IsI ? (d.UMax - d.UMin) >= (axes.H - 2 * axes.Tf - 10) : (d.UMax - d.UMin) >= (axes.H - 10);
                    // Appended after any side arrangement, giving for example "both sides, full
                    // depth", or just "partial depth".
                    rd.Arrangement += (rd.Arrangement == null ? "" : ", ") + (full ? "full depth" : "partial depth");
                    // Only top and bottom stiffeners are compared with the partner's flange. A
                    // thickness of 15 against a flange of 10 gives "1.5 x <profile> flange 10".
                    if (partner != null && partner.FlangeThickness > 0 && thk > 0
                        && (text.key is "top" or "bottom"))
                        rd.ThicknessRatio = (thk.Value / partner.FlangeThickness.Value).ToString("0.0#", CultureInfo.InvariantCulture)
                                            + " x " + partner.Profile.Trim() + " flange " + F(DesignRules.Round(partner.FlangeThickness.Value, 1));
                    break;
                case "end plate":
                case "cap plate":
                case "base plate":
                    // over is how far the plate runs above the member's top face (H/2), and under
                    // how far it runs below the bottom face. With H 400, UMax 260 and UMin −200,
                    // over is 60 and under is 0, which reads as "extended 60 beyond the top
                    // flange, flush at the bottom flange".
                    double over = JointGeometry.Round5(d.UMax - axes.H / 2), under = JointGeometry.Round5(-axes.H / 2 - d.UMin);
                    numbers["height"] = JointGeometry.Round5(d.UMax - d.UMin);
                    numbers["width"] = JointGeometry.Round5(d.SMax - d.SMin);
                    if (d.Role == "end plate")
                    {
                        numbers["extensionAbove"] = over; numbers["extensionBelow"] = under;
                        string up, down;
                        var above = axes.Up;
                        // When the member's up axis is mostly horizontal (|Z| under 0.7), the
                        // flanges are named "+up" and "-up" rather than top and bottom.
                        if (Math.Abs(above.Z) < 0.7) { up = "+up"; down = "-up"; } else { up = "top"; down = "bottom"; }
                        // Within 5 either way counts as flush. A negative value reads as "short
                        // of" the flange.
                        rd.Relation = Math.Abs(over) <= 5 && Math.Abs(under) <= 5 ? "flush with both flanges"
                            : (Math.Abs(over) <= 5 ? "flush at the " + up + " flange" : over > 0 ? "extended " + F(over) + " beyond the " + up + " flange" : F(-over) + " short of the " + up + " flange") + ", "
                              + (Math.Abs(under) <= 5 ? "flush at the " + down + " flange" : under > 0 ? "extended " + F(under) + " beyond the " + down + " flange" : F(-under) + " short of the " + down + " flange");
                        rd.RelationKey = "ext" + F(over) + "/" + F(under);
                    }
                    else
                    {
                        // Centre offsets along the web (U) and across it (S). Both within 5 reads
                        // as centred.
                        double d0 = JointGeometry.Round5((d.UMax + d.UMin) / 2), d1 = JointGeometry.Round5((d.SMax + d.SMin) / 2);
                        numbers["offsetAlong"] = d0; numbers["offsetAcross"] = d1;
                        string at = d.Role == "base plate" ? "under the column"
                            : host.Role == "column" ? "on the column top" + (partner == null ? "" : ", under the " + ctx.RoleName(partner) + " " + partner.Profile.Trim())
                            : "on the member end";
                        rd.Relation = at + (Math.Abs(d0) <= 5 && Math.Abs(d1) <= 5 ? ", centred" : ", centre off by " + F(d0) + " along the web and " + F(d1) + " across");
                        rd.RelationKey = "off" + F(d0) + "/" + F(d1);
                    }
                    break;
                case "fin plate":
                    // A fin plate needs a web to measure against: the host's own web when the
                    // plate sits on it, otherwise the partner's or the secondary's.
                    if (!(d.OnHostWeb || partner != null || w.S != null)) break;
                    var onWeb = d.OnHostWeb ? host : (partner ?? w.S);
                    var wa = ctx.Axes[onWeb.Id];
                    // Extents are taken over the plate's outline, or over its centre alone when
                    // there is no outline. topOffset is the drop from the web member's top (H/2)
                    // to the plate's top.
                    var ce = JointGeometry.Extents(wa, dd.Outline.Count > 0 ? dd.Outline : new List<double[]> { dd.Centre });
                    numbers["topOffset"] = JointGeometry.Round5(wa.H / 2 - ce.UMax);
                    numbers["plateHeight"] = JointGeometry.Round5(ce.USize);
                    numbers["plateWidth"] = JointGeometry.Round5(ce.ASize);
                    rd.Relation = "on the " + onWeb.Profile.Trim() + " web, top " + F(numbers["topOffset"]) + " below its top";
                    rd.RelationKey = "top" + F(numbers["topOffset"]);
                    break;
                case "haunch":
                    // Depth is measured from the member's bottom face (−H/2) down to the haunch's
                    // lowest point. Length is its span along the axis.
                    numbers["depth"] = JointGeometry.Round5(-axes.H / 2 - d.UMin);
                    numbers["length"] = JointGeometry.Round5(d.AMax - d.AMin);
                    rd.Relation = "under the " + host.Profile.Trim() + " end, " + F(numbers["depth"]) + " deep, " + F(numbers["length"]) + " long";
                    rd.RelationKey = "h" + F(numbers["depth"]) + "x" + F(numbers["length"]);
                    break;
                case "flange splice plate (outer)":
                case "flange splice plate (inner)":
                case "web splice plate":
                    rd.Relation = "across the splice";
                    break;
                case "gusset":
                    if (partner == null) break;
                    // Uses the partner's profile when the partner is a brace, otherwise the
                    // host's.
                    rd.Relation = "in the plane of the " + (partner.Role == "brace" ? partner : host).Profile.Trim() + " brace";
                    break;
                case "other":
                    // Unclassified plates reuse their class note as the relation text. SecondPass
                    // clears that note whenever it reassigns the role.
                    rd.Relation = d.Note;
                    break;
                case "cleat":
                    // A cleat with two legs.
                    if (dd.Legs?.Count == 2)
                    {
                        var cl = CleatText(ctx, w, id, dd, numbers);
                        rd.Relation = cl.rel; rd.RelationKey = cl.key;
                        if (dd.FromSolid) rd.Profile = "bent PL" + F(thk ?? 0); // read from a solid: a bent plate
                    }
                    break;
            }
            rd.Numbers = numbers.Count == 0 ? null : numbers;

            return rd;
        }

    }
}
