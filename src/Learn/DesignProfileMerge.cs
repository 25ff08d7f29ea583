/*
 * Combines several named DesignProfiles, such as one per grid box or filter, into one profile
 * whose scope is "merged". Merge fills the header fields from all parts, then hands each section's
 * list to its own Merge method. Each of these drops null sections, sums counts, regroups list
 * entries by a normalised key and re-ranks them with a cap. The three pattern sections instead
 * fold through their own types' Merge. Findings are then rebuilt from the merged members, plates
 * and the parts' own findings. Notes and the summary come last, because both read the finished
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    // Merging several DesignProfiles into one, for instance the profiles learned for each
    // grid box (or filter) of a large model, so that one summary covers all of them.
    //
    // The limit of merging: a PART IN TWO SCOPES IS COUNTED IN BOTH, so the combined counts
    // are not exact for the whole model; and the medians, p90 and p95 are count-weighted
    // medians of the parts' own values, an APPROXIMATION of the true statistic over all
    // parts. Counts and totals are summed, minima and maxima kept, and the findings of the
    // recomputed kinds are computed again from the combined counts.
    public static class DesignProfileMerge
    {
        /// <summary>
        /// Used both as the profile's Scope and as ScopeDetail.Kind, so a merged profile can be
        /// recognised by either field.
        /// </summary>
        public const string MergedScope = "merged";

        // How many of the parts' own notes the combined notes keep.
        const int MaxPartNotes = 40;

        // Combines the given profiles; a profile's name is taken from the pair.
        public static DesignProfile Merge(IReadOnlyList<(string Name, DesignProfile Profile)> parts, string libraryName = null)
        {
            // An empty list has nothing to merge; the LearnedUtc pick further down calls First and
            // would fail on it anyway.
            if (parts.Count == 0)
                throw new ArgumentException("There are no profiles to combine.");

            // ps keeps the order of parts, so where the code takes the first match, ties in a
            // stable sort go to the earlier part.
            var ps = parts.Select(p => p.Profile).ToList();
            var m = new DesignProfile();

            // Model names are trimmed, blanks are dropped and case-insensitive duplicates are
            // removed, keeping the first spelling. For example "A", "a " and "B" give "A + B"; a
            // single model is kept as is, and no models give an empty string.
            var models = ps.Select(p => p.Model.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            m.Model = models.Count == 1 ? models[0] : string.Join(" + ", models);
            // A model folder is kept only when all non-blank folders agree, ignoring case; with
            // none or with several different ones the merged folder is null.
            var folders = ps.Select(p => p.ModelFolder).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            m.ModelFolder = folders.Count == 1 ? folders[0] : null;
            // The newest learn time is picked by comparing the stored strings ordinally, not by
            // parsing them as dates.
            m.LearnedUtc = ps.Select(p => p.LearnedUtc).OrderByDescending(t => t, StringComparer.Ordinal).First();
            m.Scope = MergedScope;
            // Summed over the parts, so a part lying in two scopes is counted in both.
            m.PartsScanned = ps.Sum(p => p.PartsScanned);
            // The scope value lists the part names, for example "Lib: Box1 + Box2", or "Box1 +
            // Box2" when no library name is given.
            m.ScopeDetail = new ProfileScope
            {
                Kind = MergedScope,
                Value = (libraryName == null ? string.Empty : libraryName + ": ") + string.Join(" + ", parts.Select(p => p.Name)),
                Parts = m.PartsScanned,
            };
            // Records each input part; a part without ScopeDetail gets one built from its Scope
            // and PartsScanned, with an empty value.
            m.MergedFrom = parts.Select(p => new MergedPart
            {
                Name = p.Name,
                Model = p.Profile.Model,
                LearnedUtc = p.Profile.LearnedUtc,
                Scope = p.Profile.ScopeDetail ?? new ProfileScope { Kind = p.Profile.Scope, Value = string.Empty, Parts = p.Profile.PartsScanned },
                PartsScanned = p.Profile.PartsScanned,
                Truncated = p.Profile.Truncated,
            }).ToList();

            // Run times of the parts are added, then rounded to one decimal.
            m.DurationSeconds = DesignRules.Round(ps.Sum(p => p.DurationSeconds), 1);
            m.Truncated = ps.Any(p => p.Truncated);
            // Each truncated part is named with the section where it stopped, or "skipped
            // sections" when it names none; the entries are joined with "; ".
            var incomplete = parts.Where(p => p.Profile.Truncated).Select(p => p.Name + ": " + (p.Profile.TruncatedSection ?? "skipped sections")).ToList();
            m.TruncatedSection = incomplete.Count == 0 ? null : string.Join("; ", incomplete);

            // SectionsRun holds the sections run in every part; the notes name the parts
            // that missed any of the others.
            var every = ps.SelectMany(p => p.SectionsRun).Distinct(StringComparer.Ordinal).ToList();
            // Only sections run in every part are kept. For example, parts running {members,
            // bolts} and {members} give {members}, and Notes later names the part that missed
            // bolts, using the full list in every.
            m.SectionsRun = every.Where(s => ps.All(p => p.SectionsRun.Contains(s))).ToList();
            // Skipped sections are the union over all parts, not the intersection.
            m.SectionsSkipped = ps.SelectMany(p => p.SectionsSkipped).Distinct(StringComparer.Ordinal).ToList();

            // Read times are summed per key across parts and rounded to two decimals after each
            // addition; parts with no ReadSeconds are ignored, and the result stays null if no
            // part has any.
            var read = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in ps.Where(p => p.ReadSeconds != null).SelectMany(p => p.ReadSeconds))
                read[kv.Key] = DesignRules.Round((read.TryGetValue(kv.Key, out var v) ? v : 0) + kv.Value, 2);
            m.ReadSeconds = read.Count == 0 ? null : read;

            // Each section merger gets the parts' sections in part order; it returns null only
            // when every part lacks that section.
            m.Members = MergeMembers(ps.Select(p => p.Members));
            m.Plates = MergePlates(ps.Select(p => p.Plates));
            m.Bolts = MergeBolts(ps.Select(p => p.Bolts));
            m.Welds = MergeWelds(ps.Select(p => p.Welds));
            m.Components = MergeComponents(ps.Select(p => p.Components));
            m.ConnectionRules = MergeRules(ps.Select(p => p.ConnectionRules));
            m.Grids = MergeGrids(ps.Select(p => p.Grids));
            m.Levels = MergeLevels(ps.Select(p => p.Levels));
            m.Numbering = MergeNumbering(ps.Select(p => p.Numbering));
            m.Assemblies = MergeAssemblies(ps.Select(p => p.Assemblies));
            m.Udas = MergeUdas(ps.Select(p => p.Udas));
            // Pattern sections are combined separately because each type supplies its own Merge.
            MergeExtraSections(m, parts);

            // Must run after the section merges, because the recomputed findings read
            // merged.Members and merged.Plates.
            MergeFindings(m, parts);
            // Runs after SectionsRun and Truncated are set, since the notes report sections
            // missing in some parts and the truncation.
            m.Notes = Notes(m, parts, models, every);
            // The summary is built from the finished merged profile, so it must be the last step.
            m.Summary = DesignProfileBuilder.SummarizeProfile(m);
            return m;
        }

        // The three pattern sections combine pairwise with each section's own Merge,
        // starting from none.
        static void MergeExtraSections(DesignProfile merged, IReadOnlyList<(string Name, DesignProfile Profile)> parts)
        {
            // Aggregate starts from null, so the first call to each section's Merge receives null
            // as the accumulator together with the first part's section.
            merged.JointRecipes = parts.Select(p => p.Profile.JointRecipes).Aggregate((JointRecipesSection)null, JointRecipesSection.Merge);
            merged.MemberPatterns = parts.Select(p => p.Profile.MemberPatterns).Aggregate((MemberPatternsSection)null, MemberPatternsSection.Merge);
            merged.AssemblyPatterns = parts.Select(p => p.Profile.AssemblyPatterns).Aggregate((AssemblyPatternsSection)null, AssemblyPatternsSection.Merge);
        }

        static MembersSection MergeMembers(IEnumerable<MembersSection> input)
        {
            // Null sections are dropped; if no part has members the merged section is null.
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // RolesRefined stays true only if every part refined its roles.
            var m = new MembersSection
            {
                Count = all.Sum(s => s.Count),
                Notes = Union(all.Select(s => s.Notes)),
                RolesRefined = all.All(s => s.RolesRefined),
            };
            // Roles are grouped by their exact name, compared ordinally.
            foreach (var group in all.SelectMany(s => s.Roles).GroupBy(r => r.Role, StringComparer.Ordinal))
            {
                var g = group.ToList();
                // Role-level materials, classes and names keep their top 20 after summing.
                // Direction roles keep 10, and are null unless some part has them; parts without
                // them add nothing.
                var role = new RoleStats
                {
                    Role = group.Key,
                    Count = g.Sum(r => r.Count),
                    Materials = SumCounts(g.Select(r => r.Materials), 20),
                    Classes = SumCounts(g.Select(r => r.Classes), 20),
                    Names = SumCounts(g.Select(r => r.Names), 20),
                    DirectionRoles = g.Any(r => r.DirectionRoles != null) ? SumCounts(g.Select(r => r.DirectionRoles ?? new List<ValueCount>()), 10) : null,
                };
                // Profiles are grouped by Key, so names that differ only in case or in what Squash
                // removes become one entry. Name, family and size come from the entry with the
                // highest count; the stable sort gives ties to the earlier part.
                foreach (var pg in g.SelectMany(r => r.Profiles).GroupBy(p => Key(p.Profile), StringComparer.Ordinal))
                {
                    var ps = pg.ToList();
                    var first = ps.OrderByDescending(p => p.Count).First();
                    // Totals and counts are summed. Total weight becomes null if any part lacks
                    // it, and anchor rods become null when their sum is 0. Median, p90, height and
                    // span-to-depth are count-weighted medians of the parts' values. The histogram
                    // is summed in full and sorted by value, and up to 5 example ids are kept.
                    role.Profiles.Add(new ProfileStats
                    {
                        Profile = first.Profile,
                        Family = first.Family,
                        Size = first.Size,
                        Count = ps.Sum(p => p.Count),
                        TotalLengthM = DesignRules.Round(ps.Sum(p => p.TotalLengthM), 2),
                        TotalWeightKg = ps.All(p => p.TotalWeightKg != null) ? DesignRules.Round(ps.Sum(p => p.TotalWeightKg.Value), 1) : (double?)null,
                        AnchorRods = ps.Sum(p => p.AnchorRods ?? 0) is var rods && rods > 0 ? rods : (int?)null,
                        MinLengthMm = Min(ps.Select(p => p.MinLengthMm)),
                        MedianLengthMm = R(WeightedMedian(ps.Select(p => (p.MedianLengthMm, p.Count))), 0),
                        P90LengthMm = R(WeightedMedian(ps.Select(p => (p.P90LengthMm, p.Count))), 0),
                        MaxLengthMm = Max(ps.Select(p => p.MaxLengthMm)),
                        HeightMm = R(WeightedMedian(ps.Select(p => (p.HeightMm, p.Count))), 0),
                        MedianSpanToDepth = R(WeightedMedian(ps.Select(p => (p.MedianSpanToDepth, p.Count))), 1),
                        MaxSpanToDepth = Max(ps.Select(p => p.MaxSpanToDepth)),
                        LengthHistogram = SumNumbers(ps.Select(p => p.LengthHistogram), int.MaxValue, byValue: true),
                        Materials = SumCounts(ps.Select(p => p.Materials), 10),
                        Classes = SumCounts(ps.Select(p => p.Classes), 10),
                        Names = SumCounts(ps.Select(p => p.Names), 10),
                        ExampleIds = Ids(ps.Select(p => p.ExampleIds), 5),
                    });
                }
                // The first item of RankProfiles' result replaces the role's profile list.
                role.Profiles = DesignProfileBuilder.RankProfiles(role.Profiles).Item1;
                // Role totals are recomputed from the merged profiles rather than summed from the
                // parts' role totals. Weight is null as soon as any profile lacks it.
                role.TotalLengthM = DesignRules.Round(role.Profiles.Sum(p => p.TotalLengthM), 1);
                role.TotalWeightKg = role.Profiles.All(p => p.TotalWeightKg != null) ? DesignRules.Round(role.Profiles.Sum(p => p.TotalWeightKg.Value), 0) : (double?)null;
                m.Roles.Add(role);
            }
            // Rank the merged roles by role rank, then by count.
            m.Roles = m.Roles.OrderBy(r => PartRoles.Rank(r.Role)).ThenByDescending(r => r.Count).ThenBy(r => r.Role, StringComparer.Ordinal).ToList();
            return m;
        }

        static PlatesSection MergePlates(IEnumerable<PlatesSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // Thicknesses keep up to MaxPartNotes (40) entries by count. Plate names are grouped
            // exactly, their counts and top 5 thicknesses are summed, and the 30 most used names
            // are kept.
            return new PlatesSection
            {
                Count = all.Sum(s => s.Count),
                MadeByComponents = all.Sum(s => s.MadeByComponents),
                Thicknesses = SumNumbers(all.Select(s => s.Thicknesses), MaxPartNotes),
                Materials = SumCounts(all.Select(s => s.Materials), 20),
                Classes = SumCounts(all.Select(s => s.Classes), 20),
                Names = all.SelectMany(s => s.Names)
                           .GroupBy(n => n.Name, StringComparer.Ordinal)
                           .Select(g => new PlateNameStats { Name = g.Key, Count = g.Sum(n => n.Count), Thicknesses = SumNumbers(g.Select(n => n.Thicknesses), 5) })
                           .OrderByDescending(n => n.Count).ThenBy(n => n.Name, StringComparer.Ordinal).Take(30).ToList(),
                Notes = Union(all.Select(s => s.Notes)),
            };
        }

        static BoltsSection MergeBolts(IEnumerable<BoltsSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // Bolt assemblies are grouped by trimmed standard and size, so standards that differ
            // only in surrounding spaces join. Anchor rods are merged only when every part has an
            // anchor rod list; otherwise the merged list is null.
            return new BoltsSection
            {
                Groups = all.Sum(s => s.Groups),
                Bolts = all.Sum(s => s.Bolts),
                Site = all.Sum(s => s.Site),
                Shop = all.Sum(s => s.Shop),
                HolesOnly = all.Sum(s => s.HolesOnly),
                Tolerances = SumNumbers(all.Select(s => s.Tolerances), 10),
                HoleTypes = SumCounts(all.Select(s => s.HoleTypes), 10),
                BoltsPerGroup = SumNumbers(all.Select(s => s.BoltsPerGroup), 15),
                SpacingX = SumNumbers(all.Select(s => s.SpacingX), 15),
                SpacingY = SumNumbers(all.Select(s => s.SpacingY), 15),
                Assemblies = all.SelectMany(s => s.Assemblies)
                                .GroupBy(a => (Standard: a.Standard.Trim(), a.Size))
                                .Select(g => new BoltAssemblyStats { Standard = g.Key.Standard, Size = g.Key.Size, Groups = g.Sum(a => a.Groups), Bolts = g.Sum(a => a.Bolts), Site = g.Sum(a => a.Site), Shop = g.Sum(a => a.Shop), Tolerances = SumNumbers(g.Select(a => a.Tolerances), 5), HoleTypes = SumCounts(g.Select(a => a.HoleTypes), 5), BoltsPerGroup = SumNumbers(g.Select(a => a.BoltsPerGroup), 8) })
                                .OrderByDescending(a => a.Groups).ThenBy(a => a.Standard, StringComparer.Ordinal).ThenBy(a => a.Size).ToList(),
                AnchorRods = all.All(s => s.AnchorRods != null) ? all.SelectMany(s => s.AnchorRods)
                                .GroupBy(a => (Standard: a.Standard.Trim(), a.Size))
                                .Select(g => new BoltAssemblyStats { Standard = g.Key.Standard, Size = g.Key.Size, Groups = g.Sum(a => a.Groups), Bolts = g.Sum(a => a.Bolts), Site = g.Sum(a => a.Site), Shop = g.Sum(a => a.Shop), Tolerances = SumNumbers(g.Select(a => a.Tolerances), 5), HoleTypes = SumCounts(g.Select(a => a.HoleTypes), 5), BoltsPerGroup = SumNumbers(g.Select(a => a.BoltsPerGroup), 8) })
                                .OrderByDescending(a => a.Groups).ThenBy(a => a.Standard, StringComparer.Ordinal).ThenBy(a => a.Size).ToList() : null,
                Notes = Union(all.Select(s => s.Notes)),
            };
        }

        static WeldsSection MergeWelds(IEnumerable<WeldsSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // Weld counts are summed; sizes and type-and-size pairs keep the top 15 and types the
            // top 10.
            return new WeldsSection
            {
                Count = all.Sum(s => s.Count),
                Shop = all.Sum(s => s.Shop),
                Site = all.Sum(s => s.Site),
                Sizes = SumNumbers(all.Select(s => s.Sizes), 15),
                Types = SumCounts(all.Select(s => s.Types), 10),
                TypeAndSize = SumCounts(all.Select(s => s.TypeAndSize), 15),
                Notes = Union(all.Select(s => s.Notes)),
            };
        }

        static ComponentsSection MergeComponents(IEnumerable<ComponentsSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // Component totals are summed directly; per-type statistics are rebuilt in the loop
            // below.
            var m = new ComponentsSection
            {
                Count = all.Sum(s => s.Count),
                Connections = all.Sum(s => s.Connections),
                Details = all.Sum(s => s.Details),
                Other = all.Sum(s => s.Other),
                Notes = Union(all.Select(s => s.Notes)),
            };
            // Types are grouped by ComponentKey of name and number. The name, number and kind
            // shown come from the part entry with the highest count.
            foreach (var group in all.SelectMany(s => s.Types).GroupBy(t => DesignRules.ComponentKey(t.Name, t.Number), StringComparer.Ordinal))
            {
                var ts = group.ToList();
                var first = ts.OrderByDescending(t => t.Count).First();
                m.Types.Add(new ComponentTypeStats
                {
                    Name = first.Name,
                    Number = first.Number,
                    Kind = first.Kind,
                    Count = ts.Sum(t => t.Count),
                    InstancesRead = ts.Sum(t => t.InstancesRead),
                    SharedAttributes = MergeShared(ts.Select(t => t.SharedAttributes)),
                    ProfilePairs = ts.SelectMany(t => t.ProfilePairs)
                                     .GroupBy(p => (p.Primary, p.Secondary))
                                     .Select(pg => new ProfilePair { Primary = pg.Key.Primary, Secondary = pg.Key.Secondary, Count = pg.Sum(p => p.Count) })
                                     .OrderByDescending(p => p.Count).ThenBy(p => p.Primary, StringComparer.Ordinal).ThenBy(p => p.Secondary, StringComparer.Ordinal).Take(15).ToList(),
                    BoltAssemblies = SumCounts(ts.Select(t => t.BoltAssemblies), 5),
                    PlateThicknesses = SumNumbers(ts.Select(t => t.PlateThicknesses), 8),
                    WeldSizes = SumNumbers(ts.Select(t => t.WeldSizes), 6),
                    ExampleIds = Ids(ts.Select(t => t.ExampleIds), 5),
                });
            }
            // Most used types come first, and equal counts fall back to the component key so the
            // order is repeatable.
            m.Types = m.Types.OrderByDescending(t => t.Count).ThenBy(t => DesignRules.ComponentKey(t.Name, t.Number), StringComparer.Ordinal).ToList();
            return m;
        }

        // The property values the parts' instances agree on, combined over all parts: the
        // value with the most agreeing instances wins, and its share is those instances
        // divided by all instances that carry the attribute. It is listed when at least two
        // instances agree and the share is at least 0.6.
        internal static List<SharedAttribute> MergeShared(IEnumerable<List<SharedAttribute>> input)
        {
            // Worked example for one attribute. Part A has value "1" agreeing 8 of 10, and part B
            // has value "2" agreeing 4 of 5. "1" wins with 8, of 15 instances, share 0.53, so it
            // is dropped. Had B also agreed on "1", Agree would be 12, share 0.8, and it would be
            // listed.
            var lists = input.ToList();
            var result = new List<SharedAttribute>();
            foreach (var group in lists.SelectMany(l => l).GroupBy(a => a.Name, StringComparer.Ordinal))
            {
                var attrs = group.ToList();
                // Agreeing instances are summed per value; ties in Agree go to the value that
                // sorts first ordinally, and the first entry with that value supplies the type.
                var first = attrs.GroupBy(a => a.Value, StringComparer.Ordinal)
                                 .Select(v => (Value: v.Key, Agree: v.Sum(a => a.Agree), Attr: v.First()))
                                 .OrderByDescending(v => v.Agree).ThenBy(v => v.Value, StringComparer.Ordinal)
                                 .First();
                // The denominator sums Of over every part's entry for this name, whatever value
                // that part agreed on, so disagreeing parts lower the share.
                var of = attrs.Sum(a => a.Of);
                // With no instances carrying the attribute there is no share to compute.
                if (of <= 0)
                    continue;
                var share = (double)first.Agree / of;
                if (first.Agree < 2 || share < 0.6)
                    continue;
                result.Add(new SharedAttribute
                {
                    Name = group.Key,
                    Label = attrs.Select(a => a.Label).FirstOrDefault(l => l != null),
                    Value = first.Value,
                    Type = first.Attr.Type,
                    Share = DesignRules.Round(share, 2),
                    Agree = first.Agree,
                    Of = of,
                });
            }
            // Attributes with a label come first, then by share, agreement count and name; at most
            // 60 are kept.
            return result.OrderByDescending(a => a.Label != null).ThenByDescending(a => a.Share).ThenByDescending(a => a.Agree).ThenBy(a => a.Name, StringComparer.Ordinal).Take(60).ToList();
        }

        static ConnectionRulesSection MergeRules(IEnumerable<ConnectionRulesSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // Joint totals are summed; rules are rebuilt per primary and secondary role and
            // profile below.
            var m = new ConnectionRulesSection
            {
                JointsFound = all.Sum(s => s.JointsFound),
                JointsWithComponent = all.Sum(s => s.JointsWithComponent),
                JointsWithoutComponent = all.Sum(s => s.JointsWithoutComponent),
                AmbiguousWithoutComponent = all.Sum(s => s.AmbiguousWithoutComponent),
                Notes = Union(all.Select(s => s.Notes)),
            };
            // The key joins both roles and both normalised profiles with "|". The rule keeps the
            // spelling of the first part's rule (rs[0]), not of the most used one.
            var groups = all.SelectMany(s => s.Rules).GroupBy(r => string.Join("|", r.PrimaryRole, Key(r.PrimaryProfile), r.SecondaryRole, Key(r.SecondaryProfile))).ToList();
            foreach (var group in groups)
            {
                var rs = group.ToList();
                var first = rs[0];
                var rule = new ConnectionRule
                {
                    PrimaryRole = first.PrimaryRole,
                    PrimaryProfile = first.PrimaryProfile,
                    SecondaryRole = first.SecondaryRole,
                    SecondaryProfile = first.SecondaryProfile,
                    Joints = rs.Sum(r => r.Joints),
                    WithoutComponent = rs.Sum(r => r.WithoutComponent),
                    ExampleJointsWithoutComponent = rs.SelectMany(r => r.ExampleJointsWithoutComponent).Take(10).ToList(),
                };
                // Components within a rule are grouped by ComponentKey. Name and number come from
                // the most used entry; plate thickness and bolts take the first non-null value in
                // count-descending order.
                foreach (var cg in rs.SelectMany(r => r.Components).GroupBy(c => DesignRules.ComponentKey(c.Name, c.Number), StringComparer.Ordinal))
                {
                    var cs = cg.OrderByDescending(c => c.Count).ToList();
                    rule.Components.Add(new RuleComponent
                    {
                        Name = cs[0].Name,
                        Number = cs[0].Number,
                        Count = cs.Sum(c => c.Count),
                        ExampleIds = Ids(cs.Select(c => c.ExampleIds), 5),
                        PlateThickness = cs.Select(c => c.PlateThickness).FirstOrDefault(t => t != null),
                        Bolts = cs.Select(c => c.Bolts).FirstOrDefault(b => b != null),
                    });
                }
                rule.Components = rule.Components.OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.Ordinal).ToList();
                m.Rules.Add(rule);
            }
            // Rules are ranked by joints, then by profile names, and cut to 200. The note below
            // reports how many there were before the cut.
            m.Rules = m.Rules.OrderByDescending(r => r.Joints).ThenBy(r => r.PrimaryProfile, StringComparer.Ordinal).ThenBy(r => r.SecondaryProfile, StringComparer.Ordinal).Take(200).ToList();
            if (groups.Count > 200)
                m.Notes.Add(string.Format("{0} rules after combining; the 200 with the most joints are listed.", groups.Count));
            return m;
        }

        static GridsSection MergeGrids(IEnumerable<GridsSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // A grid is a duplicate only when all three coordinate strings and all three label
            // strings match exactly; the first copy is kept. Spacings are recounted from the kept
            // grids' X and Y spacings, positive ones only, top 20.
            var grids = all.SelectMany(s => s.Grids).GroupBy(g => string.Join("\x1", g.CoordinateX, g.CoordinateY, g.CoordinateZ, g.LabelX, g.LabelY, g.LabelZ), StringComparer.Ordinal).Select(g => g.First()).ToList();
            return new GridsSection
            {
                Grids = grids,
                Spacings = DesignRules.NumberCounts(grids.SelectMany(g => g.SpacingsX.Concat(g.SpacingsY)).Where(s => s > 0), 20, 0),
                Notes = Union(all.Select(s => s.Notes)),
            };
        }

        static LevelsSection MergeLevels(IEnumerable<LevelsSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // Levels count as the same when their labels match and their Z values agree after
            // rounding to one decimal; the first copy is kept, and the list is sorted by Z, then
            // label.
            var levels = all.SelectMany(s => s.Levels).GroupBy(l => l.Label + "|" + DesignRules.Round(l.Z, 1).ToString("R", CultureInfo.InvariantCulture), StringComparer.Ordinal).Select(g => g.First()).OrderBy(l => l.Z).ThenBy(l => l.Label, StringComparer.Ordinal).ToList();
            var heights = new List<double>();
            // Storey heights are the gaps between consecutive levels, and gaps of 1.0 or less are
            // skipped. For example, Z values 0, 0.5 and 3.5 give gaps 0.5 (dropped) and 3.0
            // (kept).
            for (var i = 1; i < levels.Count; i++)
            {
                var h = levels[i].Z - levels[i - 1].Z;
                if (h > 1.0) heights.Add(h);
            }
            return new LevelsSection { Levels = levels, StoreyHeights = DesignRules.NumberCounts(heights, 15, 0) };
        }

        // The merged section pools the parts' numbering series and ranks them by count.
        static NumberingSection MergeNumbering(IEnumerable<NumberingSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // A series is the same only when role, material, both prefixes and both start numbers
            // all match. Counts are summed and the 60 largest are kept.
            return new NumberingSection
            {
                Series = all.SelectMany(s => s.Series).GroupBy(s => (s.Role, s.Material, s.PartPrefix, s.PartStartNumber, s.AssemblyPrefix, s.AssemblyStartNumber))
                            .Select(g => new NumberingSeries { Role = g.Key.Role, Material = g.Key.Material, PartPrefix = g.Key.PartPrefix, PartStartNumber = g.Key.PartStartNumber, AssemblyPrefix = g.Key.AssemblyPrefix, AssemblyStartNumber = g.Key.AssemblyStartNumber, Count = g.Sum(s => s.Count) })
                            .OrderByDescending(s => s.Count).ThenBy(s => s.Role, StringComparer.Ordinal).ThenBy(s => s.Material, StringComparer.Ordinal).Take(60).ToList(),
            };
        }

        // The p95 values are count-weighted medians of the parts' own p95 values, an
        // approximation; the maxima are exact. The longest and heaviest lists keep the top
        // five of the parts' own lists, each assembly once.
        static AssembliesSection MergeAssemblies(IEnumerable<AssembliesSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // An assembly is identified by id and mark together, so the same assembly appearing in
            // two parts' lists is shown once.
            string AsmKey(AssemblyInfo a) => a.Id.ToString(CultureInfo.InvariantCulture) + "|" + a.Mark;
            // Maxima are exact over the parts; p95 values are weighted by each part's assembly
            // count.
            var m = new AssembliesSection
            {
                Count = all.Sum(s => s.Count),
                MaxLengthMm = Max(all.Select(s => s.MaxLengthMm)),
                P95LengthMm = R(WeightedMedian(all.Select(s => (s.P95LengthMm, s.Count))), 0),
                MaxWeightKg = Max(all.Select(s => s.MaxWeightKg)),
                P95WeightKg = R(WeightedMedian(all.Select(s => (s.P95WeightKg, s.Count))), 1),
            };
            // The first copy of each duplicate is kept; the five longest and the five heaviest are
            // chosen from the pooled lists.
            m.Longest = all.SelectMany(s => s.Longest).GroupBy(AsmKey, StringComparer.Ordinal).Select(g => g.First()).OrderByDescending(a => a.LengthMm).ThenBy(a => a.Mark, StringComparer.Ordinal).Take(5).ToList();
            m.Heaviest = all.SelectMany(s => s.Heaviest).GroupBy(AsmKey, StringComparer.Ordinal).Select(g => g.First()).OrderByDescending(a => a.WeightKg).ThenBy(a => a.Mark, StringComparer.Ordinal).Take(5).ToList();
            m.Prefixes = SumCounts(all.Select(s => s.Prefixes), 15);
            return m;
        }

        static UdasSection MergeUdas(IEnumerable<UdasSection> input)
        {
            var all = input.Where(s => s != null).Select(s => s).ToList();
            if (all.Count == 0) return null;
            // The total sampled over all parts is the denominator for every UDA's share; for
            // example, 30 parts filled out of 120 sampled gives 0.25. A zero total gives share 0.
            var sampled = all.Sum(s => s.PartsSampled);
            return new UdasSection
            {
                PartsSampled = sampled,
                PartsInScope = all.Sum(s => s.PartsInScope),
                PartsWithAny = all.Sum(s => s.PartsWithAny),
                Filled = all.SelectMany(s => s.Filled)
                            .GroupBy(u => u.Name, StringComparer.Ordinal)
                            .Select(g => new UdaUse { Name = g.Key, Parts = g.Sum(u => u.Parts), Share = sampled == 0 ? 0 : DesignRules.Round((double)g.Sum(u => u.Parts) / sampled, 3), Samples = g.SelectMany(u => u.Samples).Distinct(StringComparer.Ordinal).Take(5).ToList() })
                            .OrderByDescending(u => u.Parts).ThenBy(u => u.Name, StringComparer.Ordinal).Take(60).ToList(),
                Notes = Union(all.Select(s => s.Notes)),
            };
        }

        // ---- consistency findings ------------------------------------------------

        // The findings of the recomputed kinds are computed again from the combined counts,
        // because a part is a filter or a grid box, not a project, and its own ratios say
        // little about the model as a whole; the ids of the parts' own matching findings
        // ride along. Missing names and classes are summed over the parts. All other kinds
        // are kept per part, each sentence prefixed with its part's name.
        static void MergeFindings(DesignProfile merged, IReadOnlyList<(string Name, DesignProfile Profile)> parts)
        {
            // findings holds the merged findings; counts holds the number per kind, including
            // findings that were not listed.
            var findings = new List<ConsistencyFinding>();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            void Add(string kind, string sentence, IEnumerable<int> ids, int count)
            {
                // The count rises before the cap check, so FindingCounts reports every occurrence
                // even though only the first 25 of a kind are listed. Each listed finding keeps at
                // most 50 distinct ids.
                counts[kind] = counts.TryGetValue(kind, out var c) ? c + 1 : 1;
                if (counts[kind] > 25) return;
                findings.Add(new ConsistencyFinding { Kind = kind, Sentence = sentence, ObjectIds = ids.Distinct().Take(50).ToList(), Count = count });
            }

            // The parts' own findings, each with its part's name.
            var partFindings = parts.SelectMany(p => p.Profile.ConsistencyFindings.Select(f => (Part: p.Name, Finding: f))).ToList();

            // Plates are not checked here; they have their own thickness check below. A profile
            // with no merged Members section yields no roles.
            foreach (var role in merged.Members?.Roles.Where(r => r.Role != "plate") ?? Enumerable.Empty<RoleStats>())
            {
                // Only profiles with at least 5 members are checked for a material minority.
                foreach (var p in role.Profiles.Where(p => p.Count >= 5))
                {
                    // The members not described by the materials list form one group
                    // without a material.
                    var materials = p.Materials.Select(m => (Value: m.Value, Count: m.Count)).ToList();
                    // The materials list may be cut short, so members it does not cover are added
                    // as one group with an empty material. For example, a count of 20 with S355 15
                    // and S235 2 adds ("", 3).
                    var described = materials.Sum(g => g.Count);
                    if (described < p.Count)
                        materials.Add((string.Empty, p.Count - described));
                    materials = materials.OrderByDescending(g => g.Count).ThenBy(g => g.Value, StringComparer.Ordinal).ToList();
                    // A clear majority is needed: the top material must cover at least 70% of the
                    // members. In the example, 15 of 20 is 75%, so the check goes on.
                    if (materials.Count < 2 || materials[0].Count < 0.7 * p.Count)
                        continue;
                    // Every other group of at most 30% of the members is reported; with 20 members
                    // that is 6 or fewer, so the groups of 2 and 3 both qualify.
                    foreach (var g in materials.Skip(1).Where(g => g.Count <= 0.3 * p.Count))
                    {
                        var m = g.Value.Length == 0 ? "without a material" : g.Value;
                        // The ids of the parts' own findings for this profile and material.
                        var ownId = partFindings.Where(x => x.Finding.Kind == "materialMinority"
                                                            && x.Finding.Sentence.Contains(" " + p.Profile + " ")
                                                            && x.Finding.Sentence.Contains(g.Value.Length == 0 ? "without a material" : " " + m + " while"))
                                                .SelectMany(x => x.Finding.ObjectIds).Distinct().ToList();
                        Add("materialMinority", string.Format("{0} of {1} {2} {3} {4} {5} ", g.Count, p.Count, p.Profile, DesignRules.Plural(role.Role, p.Count), g.Count == 1 ? "is" : "are", m)
                            + string.Format("while {0} are {1}. Check whether that is intended.", materials[0].Count, materials[0].Value), ownId, g.Count);
                    }
                }

                // Only columns, beams and braces with at least 20 members in total are checked for
                // rare profiles.
                if (role.Role is "column" or "beam" or "brace" && role.Count >= 20)
                {
                    // A profile is rare when it has at most 2 members and fewer than 3% of the
                    // role. With 20 members nothing qualifies, since 0.03 × 20 = 0.6. A single
                    // member needs more than 33 in the role, and two need more than 66.
                    foreach (var p in role.Profiles.Where(p => p.Count <= 2 && p.Count < 0.03 * role.Count))
                    {
                        Add("rareProfileForRole", string.Format("{0} profile {1} is used {2} among {3} {4}. ", DesignRules.Capital(role.Role), p.Profile, p.Count == 1 ? "once" : "twice", role.Count, DesignRules.Plural(role.Role, role.Count))
                            + "Intended, or a leftover from an edit?", p.ExampleIds, p.Count);
                    }
                }
            }

            // Single-use thicknesses are only reported when the merged plates number at least 20.
            if (merged.Plates is { Count: >= 20 } plates)
            {
                // A thickness used once in the combined counts; the ids of the parts' own
                // findings for that thickness ride along.
                foreach (var t in plates.Thicknesses.Where(t => t.Count == 1))
                {
                    // The prefix matches the start of the parts' own sentences for the same
                    // thickness.
                    var prefix = "Plate thickness " + DesignRules.F(t.Value) + " mm ";
                    var ownId = PartsAllFinding("plateThicknessUsedOnce", s => s.StartsWith(prefix, StringComparison.Ordinal));
                    // The first matching id, if any, is quoted in the sentence; all matching ids
                    // are attached to the finding.
                    Add("plateThicknessUsedOnce", "Plate thickness " + DesignRules.F(t.Value) + " mm is used by one plate only" + (ownId.Count > 0 ? " (id " + ownId[0].ToString(CultureInfo.InvariantCulture) + ")" : "")
                        + " " + string.Format("among {0} plates. Intended, or should it match the other plates?", plates.Count), ownId, 1);
                }
            }

            // Missing names and classes are not recomputed from sections. Their counts are the sum
            // of the parts' own finding counts, with all their ids pooled.
            foreach (var kind in new[] { "missingName", "missingClass" })
            {
                var own = partFindings.Where(x => x.Finding.Kind == kind).ToList();
                var count = own.Sum(x => x.Finding.Count);
                if (count <= 0)
                    continue;
                Add(kind, string.Format(CultureInfo.InvariantCulture, kind == "missingName"
                    ? "{0} part(s) have no name. Drawings and reports list them unnamed: name them, or check that they are needed."
                    : "{0} part(s) have no class. Filters and colouring by class miss them: give them the class of similar parts.", count),
                    own.SelectMany(x => x.Finding.ObjectIds), count);
            }

            // The findings the parts hold outside the recomputed kinds, kept in their own
            // parts (each sentence says which part; ids only mean something in that part).
            foreach (var kind in parts.SelectMany(p => p.Profile.FindingCounts?.Keys ?? Enumerable.Empty<string>())
                                      .Concat(partFindings.Select(x => x.Finding.Kind))
                                      .Where(k => !RecomputedFindingKinds.Contains(k))
                                      .Distinct(StringComparer.Ordinal).ToList())
            {
                // A part's count for the kind comes from its FindingCounts when that holds the
                // kind, and otherwise from counting its listed findings. Either way this replaces
                // any count set by Add.
                counts[kind] = parts.Sum(p => p.Profile.FindingCounts is { } fc && fc.TryGetValue(kind, out var c) ? c
                                                                                  : p.Profile.ConsistencyFindings.Count(f => f.Kind == kind));
                // At most 25 findings of each kept kind are listed. Ids stay as the part stored
                // them, and each sentence is prefixed with the part's name in brackets.
                foreach (var x in partFindings.Where(x => x.Finding.Kind == kind).Take(25))
                    findings.Add(new ConsistencyFinding { Kind = kind, Sentence = "[" + x.Part + "] " + x.Finding.Sentence, ObjectIds = x.Finding.ObjectIds.ToList(), Count = x.Finding.Count });
            }

            merged.ConsistencyFindings = findings;
            // FindingCounts is null rather than empty when no kind was found.
            merged.FindingCounts = counts.Count == 0 ? null : counts;

            // Every part's ids for a finding of the kind whose sentence the predicate
            // matches; a predicate matching nowhere yields an empty list.
            List<int> PartsAllFinding(string kind, System.Func<string, bool> sentenceMatches)
                => partFindings.Where(x => x.Finding.Kind == kind && sentenceMatches(x.Finding.Sentence)).SelectMany(x => x.Finding.ObjectIds).ToList();
        }

        // The finding kinds recomputed from the combined counts rather than kept per part.
        public static readonly string[] RecomputedFindingKinds = { "materialMinority", "rareProfileForRole", "plateThicknessUsedOnce", "missingName", "missingClass" };

        /// <summary>
        /// Notes come in a fixed order. First the description of each part and of the merge's
        /// limits, then a mixed-model warning, the sections missing in some parts, the truncation,
        /// and last the parts' own notes.
        /// </summary>
        static List<string> Notes(DesignProfile merged, IReadOnlyList<(string Name, DesignProfile Profile)> parts, List<string> models, List<string> allRun)
        {
            var notes = new List<string>
            {
                string.Format("Combined from {0} part(s): ", parts.Count) + string.Join("; ", parts.Select(p => p.Name + " (" + p.Profile.PartsScanned.ToString("N0", CultureInfo.InvariantCulture) + " parts, " + (p.Profile.ScopeDetail is { } a ? (a.Kind + " " + a.Value).Trim() : p.Profile.Scope) + ", learned " + p.Profile.LearnedUtc + ")")) + ".",
                "Counts and lengths are summed and minima and maxima kept; medians, p90 and p95 values are count-weighted medians of the parts' own values, an APPROXIMATION of the true statistic over all parts.",
                "Each part kept only its most used values per list (materials, names, bolts, plate thicknesses, ...), so a value outside a part's top list is missing from the combined counts.",
                "A part whose scope overlaps another's (a member on the boundary between two grid boxes, or in two filters) is counted in each; grids and levels are the whole model's and are shown once.",
                "Findings of the kinds " + string.Join(", ", RecomputedFindingKinds) + " were recomputed from the combined counts; the other kinds are listed per part, each sentence starting with its part's name in brackets.",
            };
            // Only when the parts name more than one distinct model, compared ignoring case.
            if (models.Count > 1)
                notes.Add("The parts come from different models (" + string.Join(", ", models) + "); object ids are only meaningful in their own model.");
            // For each section run in some part but not in all, the parts that lacked it are
            // named.
            foreach (var section in allRun.Where(s => !merged.SectionsRun.Contains(s)).ToList())
            {
                var missing = parts.Where(p => !p.Profile.SectionsRun.Contains(section)).Select(p => p.Name).ToList();
                notes.Add(section + ": not learned in " + string.Join(", ", missing) + "; the combined " + section + " section holds the other parts only.");
            }
            if (merged.Truncated)
                notes.Add("INCOMPLETE: the time budget ran out in " + merged.TruncatedSection + ".");
            // Each part's notes are prefixed with its name before duplicates are removed, so the
            // same note from two parts is kept twice. At most MaxPartNotes (40) are added.
            notes.AddRange(parts.SelectMany(p => p.Profile.Notes.Select(n => "[" + p.Name + "] " + n)).Distinct(StringComparer.Ordinal).Take(MaxPartNotes));
            return notes;
        }

        // Profiles are grouped by their squashed, upper-case name, so the same profile
        // written in different case becomes one entry.
        static string Key(string profile)
        {
            // Squash runs first and then the result is upper-cased with invariant culture.
            return DesignRules.Squash(profile).ToUpperInvariant();
        }

        /// <summary>
        /// Counts are summed per exact value, compared ordinally, then sorted by count descending
        /// and value, and cut to max. For example, [S355 5, S235 1] and [S355 3] give S355 8, S235
        /// 1.
        /// </summary>
        internal static List<ValueCount> SumCounts(IEnumerable<IEnumerable<ValueCount>> lists, int max)
        {
            var sums = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var m in lists.SelectMany(l => l))
                sums[m.Value] = (sums.TryGetValue(m.Value, out var c) ? c : 0) + m.Count;
            return sums.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(max).Select(kv => new ValueCount { Value = kv.Key, Count = kv.Value }).ToList();
        }

        /// <summary>
        /// Values are summed by exact double equality, so 10 and 10.0000001 stay separate. With
        /// byValue the result is sorted by value ascending instead of by count.
        /// </summary>
        internal static List<NumberCount> SumNumbers(IEnumerable<IEnumerable<NumberCount>> lists, int max, bool byValue = false)
        {
            var sums = new Dictionary<double, int>();
            foreach (var m in lists.SelectMany(l => l))
                sums[m.Value] = (sums.TryGetValue(m.Value, out var c) ? c : 0) + m.Count;
            return (byValue ? sums.OrderBy(kv => kv.Key) : sums.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
                   .Take(max).Select(kv => new NumberCount { Value = kv.Key, Count = kv.Value }).ToList();
        }

        /// <summary>
        /// Returns the lower count-weighted median. Values (100, weight 3), (200, 1) and (300, 2)
        /// give a total of 6; after 100 the running weight is 3, and 3 × 2 ≥ 6, so the result is
        /// 100. Null values, NaN and non-positive weights are dropped, and null is returned when
        /// nothing remains.
        /// </summary>
        internal static double? WeightedMedian(IEnumerable<(double? Value, int Weight)> values)
        {
            var vs = values.Where(v => v.Value != null && !double.IsNaN(v.Value.Value) && v.Weight > 0)
                           .Select(v => (V: v.Value.Value, W: v.Weight)).OrderBy(v => v.V).ToList();
            // Weights are summed as long so large counts do not overflow int.
            long total = vs.Sum(v => (long)v.W);
            if (total == 0) return null;
            long under = 0;
            foreach (var (v, w) in vs)
            {
                under += w;
                if (under * 2 >= total)
                    return v;
            }
            return vs[vs.Count - 1].V;
        }

        /// <summary>
        /// Nulls are ignored; the result is null only when every value is null or the input is
        /// empty.
        /// </summary>
        static double? Min(IEnumerable<double?> values)
        {
            var vs = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
            return vs.Count == 0 ? (double?)null : vs.Min();
        }

        /// <summary>
        /// Works like Min: nulls are ignored, and the result is null when no value is present.
        /// </summary>
        static double? Max(IEnumerable<double?> values)
        {
            var vs = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
            return vs.Count == 0 ? (double?)null : vs.Max();
        }

        /// <summary>
        /// Rounds through DesignRules.Round but passes null through unchanged.
        /// </summary>
        static double? R(double? v, int decimals)
        {
            return v.HasValue ? DesignRules.Round(v.Value, decimals) : (double?)null;
        }

        /// <summary>
        /// Ids are taken in part order, duplicates removed, and the first max kept.
        /// </summary>
        static List<int> Ids(IEnumerable<IEnumerable<int>> lists, int max)
        {
            return lists.SelectMany(l => l).Distinct().Take(max).ToList();
        }

        /// <summary>
        /// Keeps the first occurrence of each string in part order, comparing exactly.
        /// </summary>
        static List<string> Union(IEnumerable<IEnumerable<string>> lists)
        {
            return lists.SelectMany(l => l).Distinct(StringComparer.Ordinal).ToList();
        }
    }
}
