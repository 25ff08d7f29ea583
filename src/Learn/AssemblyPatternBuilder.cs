/*
 * Groups the model's parts into assemblies keyed by their main part, summarises each assembly's
 * secondaries, shop welds, site bolts, length and weight, and then folds assemblies into patterns
 * by main role and main profile. Build is the entry point: it fills a private Assembly per main
 * part, groups them into AssemblyPattern entries with role counts and medians, and for column
 * patterns works out stiffeners per framing level from FramingLevels. Each pattern is then passed
 * to MissingSecondaries, which raises findings through ctx.Find and returns how many lacking
 * assemblies it held back, so Build can report them in a note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Infers the model's assemblies and the recurring patterns they follow. A Tekla assembly is a main part
    /// plus the secondaries welded or bolted to it, and the model carries them (ASSEMBLY.MAINPART.GUID).
    /// Assemblies are grouped by the role and profile of their main part; only member main parts count.
    ///
    /// Secondaries are named by the role the joint scan gave them; a plate the scan did not reach is 'plate'.
    ///
    /// The one finding is an assembly without a secondary at least 80 % of the assemblies of its main
    /// profile carry. Assemblies whose components share none with the components that make the siblings'
    /// part are left out of the prompt and only counted in a note.
    /// </summary>
    public static class AssemblyPatternBuilder
    {
        /// <summary>
        /// Caps how many patterns are built after ordering by size; profile groups past this cap
        /// get no pattern and no missing-secondary findings.
        /// </summary>
        private const int MaxPatterns = 80;

        /// <summary>The finding kind of an assembly missing a secondary.</summary>
        public const string MissingSecondaryKind = "assemblyMissingSecondary";

        /// <summary>
        /// The weld dictionary holds, per main id, the welds whose two ends resolve to the same
        /// non-null main, so welds between different assemblies or to unassigned parts are not
        /// counted.
        /// </summary>
        internal static AssemblyPatternsSection Build(JointRecipeContext ctx)
        {
            var section = new AssemblyPatternsSection();
            var list = new List<Assembly>();

            // Welds per main part between two parts of the same assembly.
            var mainOf = ctx.Input.Welds
                .Where(w => w.MainId != null && w.SecondaryId != null
                    && ctx.MainOf(w.MainId.Value) != null && ctx.MainOf(w.SecondaryId.Value) == ctx.MainOf(w.MainId.Value))
                .GroupBy(w => ctx.MainOf(w.MainId.Value)!.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            // ctx.Scan.AssemblyMain maps a part id to its main id, so grouping by value gives one
            // group per assembly, keyed by the main id.
            foreach (var grp in ctx.Scan.AssemblyMain.GroupBy(kv => kv.Value))
            {
                int main = grp.Key;
                // Only main parts the scan marks as members and that have part data become
                // assemblies; other groups are skipped and not counted in section.Assemblies.
                if (!ctx.Scan.MemberIds.Contains(main) || !ctx.Parts.ContainsKey(main))
                {
                    continue;
                }

                // Parts with no entry in ctx.Parts are dropped. The main is appended if it is
                // missing, so Parts always holds the main, which the weight sum and length rely
                // on.
                var parts = grp.Select(kv => kv.Key).Where(p => ctx.Parts.ContainsKey(p)).Distinct().ToList();
                if (!parts.Contains(main))
                {
                    parts.Add(main);
                }

                var a = new Assembly(main, parts);
                foreach (int p in parts.Where(p => p != main))
                {
                    Item item = ItemOf(ctx, p);
                    // Item is a record, so equal role and thickness share one key: two 10 mm end
                    // plates count as 2, while a 10 mm and a 12 mm end plate are two keys.
                    a.Items[item] = a.Items.TryGetValue(item, out int c) ? c + 1 : 1;
                }
                a.Composition = Composition(a.Items);
                a.ShopWelds = mainOf.TryGetValue(main, out int w) ? w : 0;
                // Bolt ids are made distinct across all parts, so a site bolt group touching two
                // parts of the same assembly counts once.
                a.SiteBolts = parts.SelectMany(p =>
                        ctx.BoltsOf.TryGetValue(p, out var b) ? b : new List<LearnBolt>())
                    .Where(b => b.Site).Select(b => b.Id).Distinct().Count();
                a.Length = ctx.Parts[main].Length;
                // Only positive weights are summed. Weight is null only when no part has one, so
                // an assembly with some weights missing gets a partial sum.
                var weights = parts.Select(p => ctx.Parts[p].Weight).Where(w => w is > 0).Select(w => w!.Value).ToList();
                a.Weight = weights.Count > 0 ? weights.Sum() : null;
                list.Add(a);
            }
            // Counted before the MaxPatterns cap, so this can exceed the sum of the pattern
            // counts.
            section.Assemblies = list.Count;

            int missing = 0;
            var framingLevels = FramingLevels(ctx);
            // Most common main profile first.
            foreach (var per in list.GroupBy(a => (Role: PartRoles.RoleOf(ctx.Parts[a.MainId]),
                         Profile: DesignRules.Squash(ctx.Parts[a.MainId].Profile).ToUpperInvariant()))
                     .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Profile, StringComparer.Ordinal)
                     .Take(MaxPatterns))
            {
                // Groups use the squashed, upper-cased profile; ties in size are ordered by
                // profile so the output is deterministic.
                var occ = per.ToList();
                var comps = DesignRules.Counts(occ.Select(a => a.Composition), 20);
                // MainProfile takes the trimmed spelling of the first assembly in the group. The
                // LINQ Max over nullable values gives null on an empty sequence, so a group
                // without positive lengths or weights gets null maxima.
                var pattern = new AssemblyPattern
                {
                    MainRole = per.Key.Role,
                    MainProfile = ctx.Parts[occ[0].MainId].Profile.Trim(),
                    Count = occ.Count,
                    TypicalComposition = comps[0].Value,
                    Variants = comps.Take(8).ToList(),
                    ShopWeldsMedian = Median(occ.Select(a => (double)a.ShopWelds)),
                    SiteBoltGroupsMedian = Median(occ.Select(a => (double)a.SiteBolts)),
                    LengthMedianMm = Round(Median(occ.Where(a => a.Length is > 0).Select(a => a.Length!.Value)), 0),
                    LengthMaxMm = Round(occ.Where(a => a.Length is > 0).Max(a => a.Length), 0),
                    WeightMedianKg = Round(Median(occ.Where(a => a.Weight is > 0).Select(a => a.Weight!.Value)), 1),
                    WeightMaxKg = Round(occ.Where(a => a.Weight is > 0).Max(a => a.Weight), 1),
                    ExampleIds = occ.Select(a => a.MainId).OrderBy(i => i).Take(5).ToList()
                };
                foreach (Item item in occ.SelectMany(a => a.Items.Keys).Distinct()
                             .OrderBy(i => RoleOrder(i.Role)).ThenBy(i => i.Thickness ?? 0))
                {
                    // Present counts the assemblies holding this exact item, and Typical is the
                    // most frequent count, with ties going to the smaller. Min is 0 when any
                    // assembly lacks the item. Example: 5 assemblies, three holding counts 2, 2
                    // and 4, give Present 3, Typical 2, Min 0, Max 4.
                    var counts = occ.Where(a => a.Items.ContainsKey(item)).Select(a => a.Items[item]).ToList();
                    pattern.Roles.Add(new AssemblyRoleCount
                    {
                        Role = item.Role,
                        Thickness = item.Thickness,
                        Present = counts.Count,
                        Typical = counts.GroupBy(c => c).OrderByDescending(c => c.Count()).ThenBy(c => c.Key).First().Key,
                        Min = counts.Count < occ.Count ? 0 : counts.Min(),
                        Max = counts.Max()
                    });
                }
                if (per.Key.Role == "column")
                {
                    // Web stiffeners are summed across thicknesses and kept only when they divide
                    // evenly by the column's framing levels: 6 stiffeners on 3 levels give 2 per
                    // level, while 5 on 2 levels is dropped.
                    var perLevel = occ.Where(a => framingLevels.TryGetValue(a.MainId, out int levels) && levels > 0)
                        .Select(a => (Stiff: a.Items.Where(kv => kv.Key.Role == "web stiffener")
                                .Sum(kv => kv.Value), Levels: framingLevels[a.MainId]))
                        .Where(x => x.Stiff > 0 && x.Stiff % x.Levels == 0)
                        .Select(x => x.Stiff / x.Levels).ToList();
                    if (perLevel.Count > 0)
                    {
                        // The most frequent per-level value wins; on a tie, the value seen first
                        // in perLevel is kept.
                        var common = perLevel.GroupBy(x => x).OrderByDescending(x => x.Count()).First();
                        pattern.PerLevel = $"{common.Key.ToString(CultureInfo.InvariantCulture)} web stiffener(s) per level a member frames in at ({common.Count()} of {occ.Count} assemblies)";
                    }
                }
                section.Patterns.Add(pattern);
                // Findings are raised inside MissingSecondaries; only its count of held-back
                // assemblies is added here.
                missing += MissingSecondaries(ctx, pattern, occ);
            }

            if (missing > 0)
            {
                section.Notes.Add($"{missing} assembly(ies) lacking a secondary their siblings carry were not prompted: the siblings' part is made by a component " +
                    "type, and the assembly's own joints are made by other component types that never make it (a joint type without a haunch by design).");
            }
            // This general note is added on every build, whether or not any pattern was found.
            section.Notes.Add("An assembly is the main part with its secondaries (ASSEMBLY.MAINPART.GUID), counted only for member main parts. Secondaries are named by the role the joint scan gave them (a plate it did not reach is 'plate'); weight is the sum of the part weights, length the main part's. Missing-secondary prompts need at least 4 assemblies of one main profile and a role 80 % of them carry.");
            return section;
        }

        /// <summary>
        /// Thickness is null for non-plate secondaries and for cleats, so those keys group by role
        /// alone.
        /// </summary>
        private sealed record Item(string Role, double? Thickness);

        private sealed class Assembly
        {
            public Assembly(int mainId, List<int> parts) { MainId = mainId; Parts = parts; Items = new Dictionary<Item, int>(); }
            public int MainId { get; }
            public List<int> Parts { get; }
            public Dictionary<Item, int> Items { get; }
            public string Composition { get; set; } = string.Empty;
            public int ShopWelds { get; set; }
            public int SiteBolts { get; set; }
            public double? Length { get; set; }
            public double? Weight { get; set; }
        }

        /// <summary>
        /// Thickness comes from ctx.Details when present, otherwise from the plate geometry. It is
        /// kept, rounded to 0.1, only for parts whose own role is plate or that have details. Parts
        /// the joint scan classified take the scan's role. Unclassified plates become 'plate', and
        /// any other part becomes its RoleOf role followed by its trimmed profile.
        /// </summary>
        private static Item ItemOf(JointRecipeContext ctx, int partId)
        {
            var p = ctx.Parts[partId];
            double? th = ctx.Details.TryGetValue(partId, out var d) ? d.Thickness : DesignRules.PlateThickness(p);
            double? rounded = th.HasValue && (PartRoles.RoleOf(p) == "plate" || ctx.Details.ContainsKey(partId))
                ? DesignRules.Round(th.Value, 1) : null;
            if (ctx.Class.TryGetValue(partId, out var cls))
            {
                return new Item(cls.Role, cls.Role == "cleat" ? null : rounded);
            }
            string role = PartRoles.RoleOf(p);
            return role == "plate" ? new Item("plate", rounded) : new Item(role + " " + p.Profile.Trim(), null);
        }

        /// <summary>
        /// Items are ordered by RoleOrder, then thickness, then role name. A count above 1 is
        /// prefixed as 'n x ', and a thickness is appended through JointRecipeBuilder.F.
        /// </summary>
        private static string Composition(Dictionary<Item, int> items) =>
            items.Count == 0 ? "main part only"
                : string.Join(" + ", items.OrderBy(kv => RoleOrder(kv.Key.Role)).ThenBy(kv => kv.Key.Thickness ?? 0)
                    .ThenBy(kv => kv.Key.Role, StringComparer.Ordinal)
                    .Select(kv => (kv.Value > 1 ? kv.Value.ToString(CultureInfo.InvariantCulture) + " x " : string.Empty)
                        + kv.Key.Role + (kv.Key.Thickness is double t ? " " + JointRecipeBuilder.F(t) : string.Empty)));

        /// <summary>
        /// Named roles sort before the generic 'plate' (20) and 'other' (21); any unlisted role,
        /// such as a role plus profile, sorts last at 30.
        /// </summary>
        private static int RoleOrder(string role) => role switch
        {
            "base plate" => 0,
            "base plate stiffener" => 1,
            "end plate" => 2,
            "cap plate" => 3,
            "fin plate" => 4,
            "haunch" => 5,
            "haunch flange" => 6,
            "web stiffener" => 7,
            "diaphragm" => 8,
            "doubler plate" => 9,
            "side plate" => 10,
            "gusset" => 11,
            "seat plate" => 12,
            "cleat" => 13,
            "flange cover plate" => 14,
            "packing plate" => 15,
            "plate" => 20,
            "other" => 21,
            _ => 30
        };

        /// <summary>
        /// Number of framing levels per primary member: the distinct elevations, rounded to 100 mm, of the
        /// secondary ends of the scanned joints on that member.
        /// </summary>
        private static Dictionary<int, int> FramingLevels(JointRecipeContext ctx)
        {
            // The third coordinate of the joint's secondary end is taken as elevation in 100 mm
            // bands: ends at 2990 and 3040 both round to 30 and make one level. Any End value
            // other than 'start' uses the part's End point.
            var z = new Dictionary<int, HashSet<long>>();
            foreach (var j in ctx.Scan.Joints.Where(j => j.SecondaryId != null))
            {
                if (ctx.Parts.TryGetValue(j.SecondaryId!.Value, out var a))
                {
                    var end = j.End == "start" ? a.Start : a.End;
                    // Ends without exactly three coordinates are ignored, so their joints add no
                    // level.
                    if (end is not null && end.Length == 3)
                    {
                        if (!z.TryGetValue(j.PrimaryId, out var levels))
                        {
                            z[j.PrimaryId] = levels = new HashSet<long>();
                        }
                        levels.Add((long)Math.Round(end[2] / 100.0));
                    }
                }
            }
            return z.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        }

        /// <summary>
        /// Assemblies of one pattern lacking a secondary the others carry: a role at least 80 % of them share
        /// that is absent from the rest. An assembly whose components share none with the components that made
        /// the siblings' part is not prompted; the number of those is returned.
        /// </summary>
        private static int MissingSecondaries(JointRecipeContext ctx, AssemblyPattern pattern, List<Assembly> list)
        {
            // Fewer than 4 assemblies never yields findings or skipped assemblies.
            if (list.Count < 4)
            {
                return 0;
            }
            int skipped = 0;
            // The generic 'plate' and 'other' roles are excluded. A role matches across all
            // thicknesses, and roles are walked in ordinal order so findings come out in a stable
            // order.
            foreach (string role in list.SelectMany(a => a.Items.Keys).Select(i => i.Role).Distinct()
                         .Where(r => r != "plate" && r != "other").OrderBy(r => r, StringComparer.Ordinal))
            {
                var has = list.Where(a => a.Items.Keys.Any(i => i.Role == role)).ToList();
                // A role qualifies when at least 80 % but not all assemblies carry it. With 5
                // assemblies, 4 carriers pass (4 ≥ 4) and 3 do not.
                if (has.Count < 0.8 * list.Count || has.Count == list.Count)
                {
                    continue;
                }
                // The keys of the components that made the siblings' parts in this role. Parts
                // with no component id, or an id not found in ctx.Components, add nothing.
                var keys = new HashSet<string>(has.SelectMany(a => a.Parts.Where(p => p != a.MainId))
                    .Where(p => ItemOf(ctx, p).Role == role)
                    .Select(p => ctx.Parts[p].ComponentId is int c && ctx.Components.TryGetValue(c, out var comp)
                        ? DesignRules.ComponentKey(comp.Name, comp.Number) : null)
                    .Where(k => k != null).Select(k => k!), StringComparer.Ordinal);
                foreach (var a in list.Except(has).OrderBy(a => a.MainId))
                {
                    var theirs = ctx.ComponentsOf.TryGetValue(a.MainId, out var cs)
                        ? new HashSet<string>(cs.Select(c => DesignRules.ComponentKey(c.Name, c.Number)), StringComparer.Ordinal)
                        : new HashSet<string>(StringComparer.Ordinal);
                    // An assembly is held back only when both key sets are non-empty and disjoint;
                    // if either set is empty, the finding is still raised.
                    if (keys.Count > 0 && theirs.Count > 0 && !theirs.Overlaps(keys))
                    {
                        skipped++;  // none of its components makes the siblings' part
                        continue;
                    }
                    // The finding carries every part of the lacking assembly, main included.
                    ctx.Find(MissingSecondaryKind, $"The assembly of {pattern.MainRole} {pattern.MainProfile} id {a.MainId} has no {role}, while {has.Count} of the {list.Count} " +
                             pattern.MainProfile + " " + DesignRules.Plural(pattern.MainRole, list.Count) + $" carry one (usually {pattern.TypicalComposition}). Missing, or built another way?", a.Parts);
                }
            }
            return skipped;
        }

        /// <summary>
        /// The values are sorted before DesignRules.Quantile takes the 0.5 point.
        /// </summary>
        private static double? Median(IEnumerable<double> values) =>
            DesignRules.Quantile(values.OrderBy(v => v).ToList(), 0.5);

        /// <summary>
        /// A null value passes through as null instead of being rounded.
        /// </summary>
        private static double? Round(double? v, int decimals) => v is null ? null : DesignRules.Round(v.Value, decimals);
    }
}
