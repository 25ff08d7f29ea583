/*
 * Finds repeated framing details along main members and reports the places that break the pattern.
 * Build takes the measured pattern members as hosts and turns each distinct joint, keyed by host,
 * framing member and end, into an Event through Describe. Describe reads the host stiffeners
 * inside a station window around the framing end and writes a signature from them. Build then
 * groups events by host role and profile, face, and framing role and profile, and takes the most
 * frequent signature in each group as its typical detail. It raises a finding for each place that
 * departs from that detail without OnlyAdds showing it merely adds to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    // Along-member regularity. Where a main member receives the same framing at several places - a
    // beam onto a column, major beams into each other - what the host carries there is described:
    // the stiffeners on the host itself within that framing place's depth, their position against
    // the framing member's flanges or centreline, and their usual weld to the host. Places are
    // grouped by host and framing; a place that differs from the usual detail, and doesn't merely
    // add to it, is raised as a question - a missing stiffener may mean a framing we didn't find,
    // not a defect.
    public static class MemberPatternBuilder
    {
        /// <summary>
        /// Signature of a place with no stiffening in its window; text output prints "no
        /// stiffeners" in its place, and a pattern whose typical signature is this raises no
        /// findings.
        /// </summary>
        public const string Nothing = "nothing"; // a framing place with no host detail

        /// <summary>
        /// Caps the exceptions listed on each pattern; findings raised through ctx.Find are not
        /// limited by it.
        /// </summary>
        public const int MaxExceptions = 10;
        /// <summary>
        /// At most 60 groups are kept, largest first.
        /// </summary>
        const int MaxPatterns = 60;

        public const string PatternExceptionKind = "memberPatternException";

        internal static MemberPatternsSection Build(JointRecipeContext ctx)
        {
            // Only pattern members that also have measured member data become hosts; the set
            // removes duplicate ids.
            var hosts = new HashSet<int>(ctx.Scan.PatternMemberIds.Where(ctx.Members.ContainsKey));
            var result = new MemberPatternsSection { MembersExamined = hosts.Count };
            if (hosts.Count == 0)
            {
                result.Notes.Add("No column or long beam was measured, so no along-member pattern was looked for.");
                return result;
            }

            // All stiffening a host carries, by main member then by station.
            var stiffeningByHost = ctx.Class
                .Where(kv => JointRecipeRoles.IsStiffening(kv.Value.Role) && ctx.HostOf.TryGetValue(kv.Key, out var h) && hosts.Contains(h))
                .GroupBy(kv => ctx.HostOf[kv.Key])
                .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).OrderBy(c => ctx.Class[c].Station).ToList());
            // Keyed by the member the haunch sits on; Describe looks this up by the framing
            // member's id, so these are haunches on the framing member, and any host qualifies.
            var haunchesByHost = ctx.Class
                .Where(kv => kv.Value.Role is "haunch" or "haunch flange" && ctx.HostOf.ContainsKey(kv.Key))
                .GroupBy(kv => ctx.HostOf[kv.Key])
                .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());

            var events = new List<Event>();
            // A member joint and a component joint can both report the same host, framing member
            // and end; only the first one becomes an event.
            var seen = new HashSet<(int Host, int Framing, string End)>();
            foreach (var j in ctx.Scan.Joints)
                if (j.Kind is "member" or "component" && j.SecondaryId is { } framing
                    && hosts.Contains(j.PrimaryId) && ctx.Members.ContainsKey(framing)
                    && seen.Add((j.PrimaryId, framing, j.End)))
                    events.Add(Describe(ctx, j.PrimaryId, framing, j.End,
                        stiffeningByHost.TryGetValue(j.PrimaryId, out var hs) ? hs : new List<int>(),
                        haunchesByHost.TryGetValue(framing, out var fh2) ? fh2 : new List<int>()));
            // Counts every distinct place, including those in groups too small to be listed.
            result.FramingEvents = events.Count;

            // Groups with a single place show no repetition and are dropped; ties in size fall
            // back to ordinal key order so the output is stable.
            foreach (var group in events.GroupBy(e => e.Key, StringComparer.Ordinal)
                         .Where(g => g.Count() >= 2)
                         .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Take(MaxPatterns))
            {
                var places = group.ToList();
                // Key parts are host role, squashed profile, face, framing role and framing
                // profile; the displayed profiles come from the first place's trimmed member data
                // instead.
                var parts = group.Key.Split('|');
                // The first entry of these counts is used as the typical signature. Share example:
                // 3 matching places out of 5 gives 0.6.
                var freq = DesignRules.Counts(places.Select(e => e.Signature), 20);
                var pattern = new MemberPattern
                {
                    Key = group.Key,
                    HostRole = parts[0], HostProfile = ctx.Members[places[0].HostId].Profile.Trim(),
                    Face = parts[2],
                    FramingRole = parts[3], FramingProfile = ctx.Members[places[0].FramingId].Profile.Trim(),
                    Events = places.Count,
                    Members = places.Select(e => e.HostId).Distinct().Count(),
                    Typical = freq[0].Value, Matching = freq[0].Count,
                    Share = DesignRules.Round((double)freq[0].Count / places.Count, 2),
                    Variants = freq.Take(8).ToList()
                };
                pattern.Rule = RuleText(pattern);
                // Lists every non-typical place, including those that only add to the typical
                // detail, ordered by host and then by where.
                pattern.Exceptions = places.Where(e => !string.Equals(e.Signature, pattern.Typical, StringComparison.Ordinal))
                    .OrderBy(e => e.HostId).ThenBy(e => e.Where, StringComparer.Ordinal).Take(MaxExceptions)
                    .Select(e => new PatternException { HostId = e.HostId, FramingId = e.FramingId, Where = e.Where, Has = e.Signature, DetailIds = e.DetailIds })
                    .ToList();
                result.Patterns.Add(pattern);

                // A finding needs a real typical detail, at least 3 places and a share of at least
                // 0.6. So 3 of 5 qualifies, but 2 of 4 (0.5) or 7 of 12 (0.58 after rounding) does
                // not.
                if (pattern.Typical != Nothing && pattern.Events >= 3 && pattern.Share >= 0.6)
                {
                    // Items from the first place with the typical signature serve as the reference
                    // detail.
                    var usual = places.First(e => string.Equals(e.Signature, pattern.Typical, StringComparison.Ordinal)).Items;
                    // A place with no stiffening has no items, so OnlyAdds fails and it is always
                    // raised here.
                    foreach (var e in places.Where(e => !string.Equals(e.Signature, pattern.Typical, StringComparison.Ordinal) && !OnlyAdds(usual, e.Items)).OrderBy(e => e.HostId))
                        ctx.Find(PatternExceptionKind,
                            DesignRules.Capital(pattern.HostRole) + " " + pattern.HostProfile + " id " + e.HostId
                            + " at " + e.Where + ", where " + pattern.FramingRole + " " + pattern.FramingProfile + " id " + e.FramingId
                            + " frames into the " + pattern.Face + ": " + (e.Signature == Nothing ? "no stiffeners" : e.Signature)
                            + ", while " + pattern.Matching + " of " + pattern.Events + " such places have " + pattern.Typical + ". Missing or different by intent?",
                            new[] { e.HostId, e.FramingId }.Concat(e.DetailIds));
                }
            }

            result.Notes.Add("Hosts are the measured columns and beams longer than the long-beam length; a framing place is a member joint whose primary is the host. What the host carries there: its web stiffeners, diaphragms and doubler plates within the framing member's depth plus 60 mm (beam into column) or its width (beam into beam), with their position against the framing member's flanges or web and the usual weld to the host. Patterns with fewer than 2 places are not listed.");
            return result;
        }

        /// <summary>
        /// Builds the one-line rule for a pattern from its roles, profiles, face, counts and
        /// typical signature, with the host role pluralised and an article chosen for the framing
        /// role.
        /// </summary>
        public static string RuleText(MemberPattern p)
        {
            return DesignRules.Capital(DesignRules.Plural(p.HostRole, 2)) + " " + p.HostProfile + ": where "
                + Article(p.FramingRole) + " " + p.FramingRole + " " + p.FramingProfile + " frames into the " + p.Face + " "
                + "(" + p.Events + " place(s) on " + p.Members + " member(s)): " + (p.Typical == Nothing ? "no stiffeners" : p.Typical) + " at " + p.Matching + " of " + p.Events + ".";
        }

        /// <summary>
        /// True when every usual item is present at the place. A usual one-sided web stiffener is
        /// also satisfied by a pair with the same remaining text. An empty usual list gives false.
        /// </summary>
        internal static bool OnlyAdds(IReadOnlyCollection<string> usual, IReadOnlyCollection<string> place)
        {
            var have = new HashSet<string>(place, StringComparer.Ordinal);
            return usual.Count > 0 && usual.All(u => have.Contains(u)
                || u.Contains(" (one side)") && have.Contains(u.Replace(" (one side)", " pair"))); // measured on either half of the pair
        }

        /// <summary>
        /// Looks only at the first letter, so an empty word gets "a".
        /// </summary>
        static string Article(string word) => word.Length > 0 && "aeiou".IndexOf(char.ToLowerInvariant(word[0])) >= 0 ? "an" : "a";

        static Event Describe(JointRecipeContext ctx, int hostId, int framingId, string end,
            List<int> hostStiffeners, List<int> framingHaunches)
        {
            var host = ctx.Members[hostId];
            var framing = ctx.Members[framingId];
            var fh = ctx.Axes[hostId];
            var ff = ctx.Axes[framingId];
            // The framing member's end named by the joint, which is the point where it meets the
            // host.
            var point = ff.EndPoint(end);
            // Flange or web is chosen only when the framing axis lies within about 25 degrees of
            // the host's up or side direction (dot product 0.9). Non-I hosts always get "side".
            var face = fh.IsI ? (Math.Abs(ff.Along.Dot(fh.Up)) >= 0.9 ? "flange"
                : Math.Abs(ff.Along.Dot(fh.Side)) >= 0.9 ? "web" : "skewed side") : "side";
            // Profiles are squashed and upper-cased so that spelling variants of one section fall
            // into the same group.
            var key = string.Join("|", host.Role, DesignRules.Squash(host.Profile).ToUpperInvariant(), face,
                framing.Role, DesignRules.Squash(framing.Profile).ToUpperInvariant());

            // The framing end's station along the host, the centre of the search window.
            var (pl, _, _) = fh.ToFrame(point);
            // If the framing member's depth runs along the host, the window is its depth plus 60
            // mm each way; otherwise it is its width, but at least 100 mm each way. Example at pl
            // 2000: H 300 gives 1790 to 2210, and B 80 gives 1900 to 2100.
            var stiffenedTouchesColumn = Math.Abs(ff.Up.Dot(fh.Along)) >= 0.8; // framing member's depth runs along the host
            // Orients the framing member's top against the host's station direction, for the
            // flange and above/below tests.
            int sign = ff.Up.Dot(fh.Along) >= 0 ? 1 : -1;
            double lo, hi;
            if (!stiffenedTouchesColumn)
            {
                lo = pl - Math.Max(100, ff.B); hi = pl + Math.Max(100, ff.B);
            }
            else
            {
                lo = pl - ff.H / 2 - 60; hi = pl + ff.H / 2 + 60;
            }
            // Outline corners of haunches within 1500 mm of the framing end, projected to host
            // stations.
            var haunchStations = framingHaunches.Where(i => (JointGeometry.V(ctx.Details[i].Centre) - point).Length <= 1500)
                .SelectMany(i => ctx.Details[i].Outline).Select(p => fh.ToFrame(JointGeometry.V(p)).Item1).ToList();
            double? reach = null;
            if (stiffenedTouchesColumn && haunchStations.Count > 0)
            {
                // Reach is the haunch corner lying furthest toward the framing member's bottom,
                // and the window is widened to include it plus 60 mm.
                reach = sign > 0 ? haunchStations.Min() : haunchStations.Max();
                lo = Math.Min(lo, reach.Value - 60);
                hi = Math.Max(hi, reach.Value + 60);
            }
            // Inclusive window; the stiffener lists arrive sorted by station.
            var there = hostStiffeners.Where(i => ctx.Class[i].Station >= lo && ctx.Class[i].Station <= hi).ToList();

            // Columns are located by level at the framing end's height; beams by the station
            // rounded to whole millimetres.
            var where = host.Role == "column"
                ? ctx.LevelAt(point.Z)
                : pl.ToString("0", CultureInfo.InvariantCulture) + " mm along it";
            if (there.Count == 0)
                return new Event(hostId, framingId, key, Nothing, where, new List<int>(), new List<string>());

            // Cluster by station; describe each plate - its role, its weld, and where its face sits
            // against the framing member's flanges or web.
            var clusters = new List<List<int>>();
            // A new cluster starts when a station is more than 5 mm past the cluster's first
            // plate. Stations 100, 103 and 107 give two clusters, because 107 − 100 = 7.
            foreach (var i in there.OrderBy(i => ctx.Class[i].Station))
            {
                if (clusters.Count == 0 || ctx.Class[i].Station - ctx.Class[clusters[clusters.Count - 1][0]].Station > 5) clusters.Add(new());
                clusters[clusters.Count - 1].Add(i);
            }
            var texts = new List<string>();
            foreach (var cluster in clusters)
            {
                var pos = cluster.Average(i => ctx.Class[i].Station);
                // The whole cluster is described by its first plate's role.
                var role = ctx.Class[cluster[0]].Role;
                var sides = cluster.Select(i => ctx.Class[i].Side).Distinct().ToList();
                // Only web stiffeners carry a side note: plates on both sides read as a pair,
                // anything else as one side.
                var half = role == "web stiffener" ? (sides.Contains("+side") && sides.Contains("-side") ? " pair" : " (one side)") : string.Empty;
                // Most common thickness, rounded to 0.1 mm; it is null when no plate has one.
                var thickness = cluster.Select(i => ctx.Details[i].Thickness).Where(x => x.HasValue).Select(x => DesignRules.Round(x.GetValueOrDefault(), 1))
                    .GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => (double?)g.Key).FirstOrDefault();
                string against;
                // The flanges sit at mid-depth ± (H/2 − Tf/2). With H 300, Tf 10, pl 2000 and sign
                // 1, the top flange is at 2145 and the bottom at 1855, matched within max(10,
                // thickness). After that the haunch bottom is tried with 15 mm more, then an
                // offset rounded to 5 mm.
                if (stiffenedTouchesColumn)
                {
                    double topFlange = pl + sign * (ff.H / 2 - ff.Tf / 2), bottomFlange = pl - sign * (ff.H / 2 - ff.Tf / 2);
                    var band = Math.Max(10, thickness ?? 0);
                    against = Math.Abs(pos - topFlange) <= band ? "at the top flange"
                        : Math.Abs(pos - bottomFlange) <= band ? "at the bottom flange"
                        : reach.HasValue && Math.Abs(pos - reach.Value) <= band + 15 ? "at the haunch bottom"
                        : JointRecipeBuilder.F(JointGeometry.Round5(Math.Abs(pos - pl))) + " mm " + ((pos - pl) * sign > 0 ? "above" : "below") + " mid-depth";
                }
                else
                    against = Math.Abs(pos - pl) <= Math.Max(10, thickness ?? 0) ? "in line with its web"
                        : JointRecipeBuilder.F(JointGeometry.Round5(Math.Abs(pos - pl))) + " mm from its web";
                // For example, "web stiffener pair 12 at the top flange".
                texts.Add(role + half + (thickness is null ? string.Empty : " " + JointRecipeBuilder.F(thickness.Value)) + " " + against);
            }
            // Only welds joining these plates to the host count, each weld once. They are grouped
            // by type, the larger of the two sizes, and shop or site, and the most common group is
            // kept.
            var weld = there.SelectMany(i => ctx.WeldsOf.TryGetValue(i, out var ws) ? ws : Enumerable.Empty<LearnWeld>())
                .Where(w => w.MainId == hostId || w.SecondaryId == hostId)
                .GroupBy(w => w.Id).Select(g => g.First())
                .GroupBy(w => JointRecipeBuilder.WeldType(w) + " " + JointRecipeBuilder.F(DesignRules.Round(Math.Max(w.SizeAbove, w.SizeBelow), 1)) + " " + (w.Shop ? "shop" : "site"), StringComparer.Ordinal)
                .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

            var description = MergePairs(texts) + (weld == null ? null : "; " + weld);
            // Items keep the unmerged texts plus the weld, so OnlyAdds compares single plates even
            // when the signature merged a flange pair.
            return new Event(hostId, framingId, key, description, where, there.OrderBy(i => i).ToList(), texts.Concat(weld == null ? Array.Empty<string>() : new[] { weld }).ToList());
        }

        // The same detail at the top and at the bottom flange reads as one: "... at both flanges".
        static string MergePairs(List<string> texts)
        {
            // Only the first top-flange text and the first bottom-flange text are considered.
            var top = texts.FirstOrDefault(t => t.EndsWith(" at the top flange", StringComparison.Ordinal));
            var bottom = texts.FirstOrDefault(t => t.EndsWith(" at the bottom flange", StringComparison.Ordinal));
            if (top != null && bottom != null)
            {
                var a = top.Substring(0, top.Length - " at the top flange".Length);
                var b = bottom.Substring(0, bottom.Length - " at the bottom flange".Length);
                if (string.Equals(a, b, StringComparison.Ordinal))
                {
                    var merged = new List<string> { a + " at both flanges" };
                    // Reference comparison removes just the two merged entries, so another text
                    // with equal content stays in the list.
                    merged.AddRange(texts.Where(t => !ReferenceEquals(t, top) && !ReferenceEquals(t, bottom)));
                    return string.Join(" + ", merged);
                }
            }
            return string.Join(" + ", texts);
        }

        /// <summary>
        /// Signature is the grouping text for one place. DetailIds are the stiffeners found in its
        /// window, and Items are the separate plate and weld texts used by OnlyAdds.
        /// </summary>
        sealed record Event(int HostId, int FramingId, string Key, string Signature, string Where, List<int> DetailIds, List<string> Items);
    }
}
