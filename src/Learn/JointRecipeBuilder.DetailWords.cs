/*
 * Turns scanned connection details into short English phrases, each paired with a compact key: a
 * bent cleat's legs with their bolts and welds, where a detail sits along its host member, its
 * chamfers and clips, and the welds between parts of a joint. Keys are built from rounded numbers
 * and sorted codes, so matching arrangements give matching text. OffsetFree strips the trailing
 * distance from such a key. DescribeWelds names each end of a weld through Label, merges identical
 * welds, grades their length against the detail's perimeter and passes that grade to Vary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Assembles the natural-language recipes for the connection library from the detail inventory,
    /// the constructability scan and the strong connection regions.
    /// </summary>
    public static partial class JointRecipeBuilder
    {
        #region Details as words

        /// <summary>
        /// Builds a phrase such as "profile, length long: leg …; leg …" and a key
        /// "L&lt;length&gt;|&lt;width&gt;:&lt;codes&gt;|…". As a side effect it writes length, legA
        /// and legB into numbers. It reads legs[0] and legs[1], so the detail needs at least two
        /// legs.
        /// </summary>
        private static (string rel, string key) CleatText(
            JointRecipeContext ctx, JointWork w, int id, ScanDetail d, Dictionary<string, double> numbers)
        {
            var legs = d.Legs; var centre = JointGeometry.V(d.Centre);
            // Without a stored length, the length is the spread of the outline projected on the
            // axis: points projecting to 20 and 170 give 150. Without an axis it is 0.
            double length = d.Length ?? (d.Axis == null ? 0 : d.Outline.Select(p => JointGeometry.V(p).Dot(d.Axis)).DefaultIfEmpty(0).Max() - d.Outline.Select(p => JointGeometry.V(p).Dot(d.Axis)).DefaultIfEmpty(0).Min());
            numbers["length"] = JointGeometry.Round5(length);
            numbers["legA"] = JointGeometry.Round5(legs[0].Width); numbers["legB"] = JointGeometry.Round5(legs[1].Width);
            // Bolt groups and welds are deduplicated by Id, keeping the first of each. An id with
            // no entry gives an empty list.
            var bolts = (ctx.BoltsOf.TryGetValue(id, out var bb) ? bb : new List<LearnBolt>()).GroupBy(b => b.Id).Select(g => g.First()).ToList();
            var welds = (ctx.WeldsOf.TryGetValue(id, out var ws) ? ws : new List<LearnWeld>()).GroupBy(x => x.Id).Select(g => g.First()).ToList();
            var legWords = new List<string>();
            var shapeCodes = new List<string>();
            for (var i = 0; i < 2; i++)
            {
                var n = JointGeometry.V(legs[i].Normal).Normalized();
                // A bolt group or weld belongs to a leg when its direction lies within about 8
                // degrees of the leg normal (|cos| > 0.99), in either sense.
                var legBolts = bolts.Where(b => JointGeometry.V(b.Direction).Normalized().AbsDot(n) > 0.99).ToList();
                var legWelds = welds.Where(x => JointGeometry.V(x.Direction).Normalized().AbsDot(n) > 0.99).ToList();
                var parts = new List<string>();
                var codes = new List<string>();
                if (legBolts.Count > 0)
                {
                    // The count sums all groups on the leg, but the label and the code use the
                    // first group's size and standard: four bolts of size 20 give "b4M20".
                    var count = legBolts.Sum(b => b.Bolts);
                    // Only parts accepted by ctx.IsPack are named, each name once.
                    var packs = legBolts.SelectMany(b => b.PartIds).Where(ctx.IsPack).Distinct().Select(p => ctx.PackName(p)).Distinct(StringComparer.Ordinal).ToList();
                    parts.Add($"bolted {count} x {DesignRules.BoltLabel(legBolts[0].Size, legBolts[0].Standard)}" + (packs.Count > 0 ? " to the " + string.Join(" + ", packs) : string.Empty));
                    codes.Add($"b{count}M{F(legBolts[0].Size)}");
                }
                if (legWelds.Count > 0)
                {
                    var w0 = legWelds[0];
                    var sides = legWelds.Select(ctx.PackName).Distinct(StringComparer.Ordinal).ToList();
                    // Only the first weld's type and size are reported. The size is the larger of
                    // the above and below sizes, rounded to one decimal, and "both sides" is added
                    // only when both are positive.
                    parts.Add($"welded to the {string.Join(" + ", sides)} ({WeldType(w0)} {F(DesignRules.Round(Math.Max(w0.SizeAbove, w0.SizeBelow), 1))}" + (w0.SizeAbove > 0 && w0.SizeBelow > 0 ? " both sides" : string.Empty) + ")");
                    codes.Add("w");
                }
                // A leg with no bolts or welds reads "free" and gets the code "-", so a key can
                // look like "L150|100:b4M20|80:-".
                legWords.Add($"leg {F(JointGeometry.Round5(legs[i].Width))} " + (parts.Count == 0 ? "free" : string.Join(" and ", parts)));
                shapeCodes.Add(F(JointGeometry.Round5(legs[i].Width)) + ":" + (codes.Count == 0 ? "-" : string.Join("+", codes)));
            }
            // A detail taken from a solid is called a bent plate and followed by its thickness;
            // otherwise the trimmed profile text is used.
            var basis = d.FromSolid ? "bent plate " : d.Profile.Trim();
            // The leg codes are sorted ordinally, so the key does not depend on which leg came
            // first.
            return (basis + (d.FromSolid ? F(d.Thickness.GetValueOrDefault()) : string.Empty) + ", " + F(numbers["length"]) + " long: " + string.Join("; ", legWords),
                    "L" + F(numbers["length"]) + "|" + string.Join("|", shapeCodes.OrderBy(k => k, StringComparer.Ordinal)));
        }

        /// <summary>
        /// Strips a trailing number from a key. When a number was stripped and something remains,
        /// the rest is returned, marked with "~" unless it already ends with "+" or "-".
        /// </summary>
        internal static string OffsetFree(string key, out bool hadOffset)
        {
            // Walks back over digits and dots. "top+12.5" gives "top+", "end40" gives "end~",
            // "web" comes back unchanged, and an all-digit key such as "45" also comes back
            // unchanged with hadOffset false, because nothing would remain.
            var i = key.Length; while (i > 0 && (char.IsDigit(key[i - 1]) || key[i - 1] == '.')) i--;
            hadOffset = i < key.Length && i > 0;
            if (!hadOffset) return key;
            var free = key.Substring(0, i);
            if (!free.EndsWith("+", StringComparison.Ordinal) && !free.EndsWith("-", StringComparison.Ordinal)) free += "~";
            return free;
        }

        /// <summary>
        /// Describes c.Station, the detail's position along the host axis, relative to the other
        /// member, the joint end or the nearer end, tried in that order. Positions within rowTol =
        /// max(10, t) count as level; t = 12 gives 12.
        /// </summary>
        private static (string rel, string key) StationRelation(JointRecipeContext ctx, JointWork w,
            ScanMember host, ScanMember? other, DetailClass c, double t)
        {
            var hostAx = ctx.Axes[host.Id];
            var rowTol = Math.Max(10, t);
            // Flange and web references apply only when the host is the primary member and a
            // secondary exists.
            if (other != null && w.S != null && host.Id == w.P.Id)
            {
                var otherAx = ctx.Axes[other.Id];
                var secPoint = otherAx.EndPoint(w.SecondaryEnd ?? "end");
                // When the other member's Up is mostly along the host axis (|dot| ≥ 0.8), its
                // flanges cross the host's length. With H 300, Tf 10, station 1000 and dir +1, the
                // flange centres sit at 1145 and 855.
                if (Math.Abs(otherAx.Up.Dot(hostAx.Along)) >= 0.8)
                {
                    var dir = otherAx.Up.Dot(hostAx.Along) >= 0 ? 1.0 : -1.0;
                    var frame = hostAx.ToFrame(secPoint);
                    var station = frame.Item1;
                    var topFlangeCentre = station + dir * (otherAx.H / 2 - otherAx.Tf / 2);
                    var bottomFlangeCentre = station - dir * (otherAx.H / 2 - otherAx.Tf / 2);
                    var dTop = c.Station - topFlangeCentre; var dBot = c.Station - bottomFlangeCentre;
                    if (Math.Abs(dTop) <= rowTol) return ($"level with the {other.Profile.Trim()} top flange", "top");
                    if (Math.Abs(dBot) <= rowTol) return ($"level with the {other.Profile.Trim()} bottom flange", "bottom");
                    // A detail level with the bottom of a haunch on the other member.
                    var haunches = w.DetailIds.Where(i => ctx.Class.TryGetValue(i, out var hc) && (hc.Role == "haunch" || hc.Role == "haunch flange") && ctx.HostOf[i] == other.Id)
                        .SelectMany(i => ctx.Details[i].Outline).Select(p => hostAx.ToFrame(JointGeometry.V(p)).Item1).ToList();
                    if (haunches.Count > 0)
                    {
                        // The haunch bottom is the haunch point furthest toward -dir. It gets 15
                        // more tolerance than a flange.
                        var bottom = dir > 0 ? haunches.Min() : haunches.Max();
                        if (Math.Abs(c.Station - bottom) <= rowTol + 15) return ($"level with the {other.Profile.Trim()} haunch bottom", "haunch");
                    }
                    // The nearer flange is used, with a tie going to the top flange. A detail at
                    // 1170 against a top flange at 1145 gives "25 mm above the … top flange" and
                    // the key "top+25".
                    var dSigned = Math.Abs(dTop) <= Math.Abs(dBot) ? dTop : dBot;
                    var which = Math.Abs(dTop) <= Math.Abs(dBot) ? "top" : "bottom";
                    var v = JointGeometry.Round5(Math.Abs(dSigned)); var above = dSigned * dir > 0;
                    return ($"{F(v)} mm {(above ? "above" : "below")} the {other.Profile.Trim()} {which} flange", $"{which}{(above ? "+" : "-")}{F(v)}");
                }
                // A member whose Up does not run along the host is measured from the station of
                // its joint end point. The key "webN" carries no sign, so OffsetFree turns "web40"
                // into "web~".
                var stY = hostAx.ToFrame(secPoint).Item1;
                var off = JointGeometry.Round5(c.Station - stY);
                if (Math.Abs(c.Station - stY) <= rowTol) return ($"in line with the {other.Profile.Trim()} web", "web");
                return ($"{F(Math.Abs(off))} mm from the {other.Profile.Trim()} web", $"web{F(Math.Abs(off))}");
            }
            // A detail at the tip of a haunch on the secondary member.
            var jointEnd = host.Id == w.P.Id ? w.PrimaryEnd : w.SecondaryEnd;
            // On the secondary member a haunch tip is AMin at an "end" joint and AMax otherwise.
            // The tolerance is max(30, 2t + 10), which is 34 for t = 12.
            if (jointEnd != null && host.Id == w.S?.Id)
            {
                var tips = w.DetailIds.Where(i => ctx.Class.TryGetValue(i, out var hc) && hc.Role == "haunch" && ctx.HostOf[i] == host.Id)
                    .Select(i => jointEnd == "end" ? ctx.Class[i].AMin : ctx.Class[i].AMax).ToList();
                if (tips.Count > 0 && tips.Any(tip => Math.Abs(c.Station - tip) <= Math.Max(30, 2 * t + 10))) return ("at the haunch tip", "haunchTip");
            }
            if (jointEnd != null)
            {
                var off = JointGeometry.Round5(Math.Abs(c.Station - hostAx.Station(jointEnd)));
                // A column is named by its base or top, depending on whether the joint end is its
                // lower end.
                var where = host.Role == "column" ? (jointEnd == hostAx.LowerEnd ? "column base" : "column top") : "member end";
                return ($"{F(off)} mm from the {where}", $"end{F(off)}");
            }
            // Without a joint end, the distance is to the nearer end: station 200 on a 6000 member
            // gives 200.
            var nearer = JointGeometry.Round5(Math.Min(c.Station, hostAx.Length - c.Station));
            return ($"{F(nearer)} mm from the nearer end", $"near{F(nearer)}");
        }

        /// <summary>
        /// Returns null when there are neither chamfers nor clips. Clip detection projects the
        /// outline onto its plane and needs a normal and at least five points.
        /// </summary>
        private static string? Clips(ScanDetail d)
        {
            var parts = new List<string>();
            if (d.Chamfers > 0) parts.Add($"{d.Chamfers} chamfered corner(s)" + (d.ChamferSize != null ? " " + F(JointGeometry.Round5(d.ChamferSize.Value)) : string.Empty));
            if (d.Normal != null && d.Outline.Count >= 5)
            {
                var plan = JointGeometry.Plane2D(d.Outline, JointGeometry.V(d.Normal));
                var (count, corner) = JointGeometry.Clips(plan.Poly, plan.SmallArm, plan.BigArm);
                if (count > 0) parts.Add($"{count} clip(s)" + (corner != null ? " " + F(corner.Value) : string.Empty));
            }
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }
        #endregion

        #region Joint assembly

        /// <summary>
        /// Names a part for a bolt or weld line. A detail of this joint takes its role, a part
        /// outside the two members takes a marked role or "part", and when both members share a
        /// role name they are told apart as primary and secondary.
        /// </summary>
        private static string Label(JointRecipeContext ctx, JointWork w, int partId, Services.Vec3? boltAxis, int? weldedDetail)
        {
            if (ctx.Class.TryGetValue(partId, out var c) && w.DetailIds.Contains(partId)) return c.Role;
            var m = partId == w.P.Id ? w.P : w.S?.Id == partId ? w.S : null;
            if (m == null) return ctx.Members.TryGetValue(partId, out var other) ? ctx.RoleName(other) + " (another member)" : (ctx.Class.TryGetValue(partId, out var c2) ? c2.Role + " (of another joint)" : "part");
            var name = ctx.RoleName(m);
            var actor = w.S != null && name == w.SecondaryName && name == w.PrimaryName ? (m.Id == w.P.Id ? "primary " : "secondary ") + name : name;
            var ax = ctx.Axes[m.Id];
            if (boltAxis != null)
            {
                // For an I-section with a bolt axis, the first component of at least 0.8, checked
                // in the order flange, web, end, picks the word; otherwise nothing is added.
                var (a, b, cc) = ax.Dir(boltAxis.Value);
                var part = Math.Abs(b) >= 0.8 ? " flange" : Math.Abs(cc) >= 0.8 ? " web" : Math.Abs(a) >= 0.8 ? " end" : string.Empty;
                return actor + (ax.IsI ? part : string.Empty);
            }
            if (weldedDetail != null && ctx.Details.TryGetValue(weldedDetail.Value, out var d) && ax.IsI)
            {
                var local = ax.ToFrame(JointGeometry.V(d.Centre));
                // A detail outside the member's length or width is named after the member alone.
                if (local.Item1 < -1 || local.Item1 > ax.Length + 1 || Math.Abs(local.Item3) >= ax.B / 2 - 1) return actor;
                // At a flange face it is on the flange; beside the web, between the flanges and
                // facing sideways, it is on the web.
                if (Math.Abs(local.Item2) >= ax.H / 2 - 1) return actor + " flange";
                // On the web means beside the web face, between the inner flange faces, and
                // classed as facing sideways.
                if (Math.Abs(local.Item3) >= ax.Tw / 2 - 1 && Math.Abs(local.Item2) < ax.H / 2 - ax.Tf && ctx.Class.TryGetValue(weldedDetail.Value, out var wc) && wc.Facing == "side")
                    return actor + " web";
            }
            return actor;
        }

        private static List<RecipeWeld> DescribeWelds(JointRecipeContext ctx, JointWork w, Func<int, string>? nameOf = null)
        {
            // Keeps only welds whose two ends are both in the joint: its details, the primary
            // member and any secondary member. Welds from the primary to the secondary are added
            // to those of the details, and duplicate ids are dropped. The ! operators require both
            // ids on every weld here.
            var joint = new HashSet<int>(w.DetailIds) { w.P.Id }; if (w.S != null) joint.Add(w.S.Id);
            var present = w.S != null && ctx.WeldsOf.TryGetValue(w.P.Id, out var primaryWelds) ? primaryWelds.Where(x => x.MainId == w.S.Id || x.SecondaryId == w.S.Id) : Array.Empty<LearnWeld>();
            var between = ctx.Input.Welds.Count == 0 ? new List<LearnWeld>() : w.DetailIds.SelectMany(id => ctx.WeldsOf.TryGetValue(id, out var l) ? (IEnumerable<LearnWeld>)l : Array.Empty<LearnWeld>()).Concat(present)
                .Where(x => joint.Contains(x.MainId!.Value) && joint.Contains(x.SecondaryId!.Value)).GroupBy(x => x.Id).Select(g => g.First()).ToList();
            var grouped = new List<(string Key, RecipeWeld Weld, int A, int B, double Length, int MainId, int SecondaryId)>();
            foreach (var x in between)
            {
                var a = x.MainId!.Value; var b = x.SecondaryId!.Value;
                // A detail of the joint comes first.
                if (!w.DetailIds.Contains(a) && w.DetailIds.Contains(b)) (a, b) = (b, a);
                // Each end passes the other as the welded detail only when that other end is a
                // detail, so Label can place it on a flange or web.
                var an = Label(ctx, w, a, null, w.DetailIds.Contains(b) ? b : (int?)null);
                var bn = Label(ctx, w, b, null, w.DetailIds.Contains(a) ? a : (int?)null);
                // Between two parts of the same kind the names go in ordinal order.
                if (w.DetailIds.Contains(a) == w.DetailIds.Contains(b) && string.CompareOrdinal(an, bn) > 0)
                {
                    (an, bn) = (bn, an);
                    (a, b) = (b, a);
                }
                var weld = new RecipeWeld
                {
                    From = an,
                    To = bn,
                    Type = WeldType(x),
                    Size = DesignRules.Round(Math.Max(x.SizeAbove, x.SizeBelow), 1),
                    BothSides = x.SizeAbove > 0 && x.SizeBelow > 0,
                    Shop = x.Shop
                };
                // Welds with equal names, type, size, sides and shop share a key. The scanned
                // length falls back to 0 when it is missing.
                grouped.Add(($"{weld.From}>{weld.To}|{weld.Type}|{F(weld.Size)}|{weld.BothSides}|{weld.Shop}", weld, a, b, ctx.Scan.WeldLengths.TryGetValue(x.Id, out var wl) ? wl : 0, x.MainId!.Value, x.SecondaryId!.Value));
            }

            var merged = new List<RecipeWeld>();
            // Groups are handled in ordinal key order. Each keeps its first weld record and sets
            // Count to the group size.
            foreach (var group in grouped.GroupBy(r => r.Key, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var weld = group.First().Weld;
                weld.Count = group.Count();
                // For each part pair, the total length is compared with the perimeter of A's
                // outline: at least 80% is "all round", at least 45% "most edges", else "partial".
                // A perimeter of 400 with 200 welded gives "most edges".
                var classes = group.GroupBy(r => (r.A, r.B)).Select(pair =>
                {
                    var total = pair.Sum(r => r.Length);
                    var perimeter = ctx.Details.TryGetValue(pair.Key.A, out var detail) && detail.Outline.Count >= 3 ? JointGeometry.Perimeter(detail.Outline) : 0;
                    if (total <= 0 || perimeter <= 0) return "unknown";
                    return total >= 0.8 * perimeter ? "all round" : total >= 0.45 * perimeter ? "most edges" : "partial";
                }).ToList();
                // The most common class wins, and a tie keeps the class met first.
                weld.LengthClass = classes.GroupBy(c => c).OrderByDescending(c => c.Count()).First().Key;
                // Between lists the names of the original main and secondary ids, in that order,
                // without the swaps made above.
                if (nameOf != null) weld.Between = group.Select(r => new List<string> { nameOf(r.MainId), nameOf(r.SecondaryId) }).ToList();
                merged.Add(weld);
                Vary(w, $"weld {weld.From} to {weld.To} length", weld.LengthClass ?? string.Empty);
            }

            return merged;
        }

        internal static string WeldType(LearnWeld w)
        {
            // Drops the prefix, turns underscores into spaces and lowercases: "WELD_TYPE_FILLET"
            // becomes "fillet".
            string Short(string t) => (t ?? string.Empty).Replace("WELD_TYPE_", string.Empty).Replace('_', ' ').Trim().ToLowerInvariant();
            var a = Short(w.TypeAbove); var b = Short(w.TypeBelow);
            // An empty or "none" type above yields the type below, even when that is "none" too. A
            // matching or missing type below yields the above type alone; otherwise both are
            // joined with " + ".
            return a is "none" or "" ? b : (b is "none" or "" || b == a) ? a : $"{a} + {b}";
        }
        #endregion
    }
}
