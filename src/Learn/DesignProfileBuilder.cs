/*
 * Turns the learned model input into a design profile. Build first gives every part its role and
 * indexes the plates, bolts and welds each component made. It then runs one builder for each
 * section that was both requested and read. After that come the part-level consistency checks, the
 * joint recipes and a short summary. Every builder shares one Ctx: the part index by id, the role
 * map, the component child maps and the findings list. Findings come from component settings,
 * connection rules and parts, mostly through the shared Minority test. RefineRoles and
 * SummarizeProfile work on a profile that has already been built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>Builds a model's design profile (sections, summary and consistency findings) from the learned input.</summary>
    public static class DesignProfileBuilder
    {
        /// <summary>
        /// Every section name Build understands. The const names below are compile-time constants,
        /// so this array can use them before they are declared.
        /// </summary>
        public static readonly string[] AllSections = { Members, Plates, Numbering, Bolts, Welds, Assemblies, Grids, Levels, Components, Joints, Udas };
        /// <summary>
        /// Section names are matched ordinally against both the requested set and
        /// input.SectionsRead, so case matters.
        /// </summary>
        public const string Members = "members", Plates = "plates", Bolts = "bolts", Welds = "welds", Components = "components",
            Grids = "grids", Levels = "levels", Numbering = "numbering", Assemblies = "assemblies", Udas = "udas", Joints = "joints";
        /// <summary>Values Tekla returns for an integer attribute that was never set (int.MinValue).</summary>
        static readonly HashSet<string> UnsetValues = new HashSet<string>(StringComparer.Ordinal)
        {
            "-2147483648", "-2147483648.0", "-2.147483648E+09", "-2147483648.000",
        };
        /// <summary>Findings listed per finding kind; FindingCounts holds the full count.</summary>
        public const int MaxFindingsPerKind = 25;
        /// <summary>
        /// Caps the object ids stored on a single finding in Ctx.Find. The finding's Count still
        /// carries the full number.
        /// </summary>
        const int MaxIdsPerFinding = 50;
        /// <summary>
        /// Example ids kept per profile, per component type and per rule component. The lowest ids
        /// come first.
        /// </summary>
        const int MaxExampleIds = 5;
        /// <summary>
        /// Caps the listed shared attributes and the UDA names. It is also the character length at
        /// which UDA sample values are cut and given "...".
        /// </summary>
        const int MaxSharedAttributes = 60;
        /// <summary>Summary length: what a human would say of a model, not one line per section.</summary>
        public const int MaxSummarySentences = 15;

        /// <summary>
        /// A section is built only when it is in the requested sections and also in
        /// input.SectionsRead. Part findings depend on what was read, not on what was asked. The
        /// joints section also needs a joint scan. The returned profile always has Summary and
        /// PartsScanned set; FindingCounts is null when nothing was found.
        /// </summary>
        public static DesignProfile Build(LearnInput input, IEnumerable<string> sections)
        {
            // Ordinal set, so duplicate section names collapse and names must match exactly.
            var set = new HashSet<string>(sections, StringComparer.Ordinal);
            // The Ctx keeps the first part for each id, so duplicate ids in input.Parts count once
            // everywhere except PartsScanned.
            var ctx = new Ctx(input, set);
            // Roles are resolved once, before any builder runs. Later code reads ctx.Roles[id]
            // with the indexer, which throws for an id that has no entry.
            foreach (var p in ctx.Parts.Values) ctx.Roles[p.Id] = PartRoles.RoleOf(p);

            // plates, bolts and welds a component made, by component id.
            foreach (var p in ctx.Parts.Values.Where(p => p.ComponentId != null && ctx.Roles[p.Id] == "plate"))
                if (DesignRules.PlateThickness(p) is double t) Add(ctx.ChildPlates, p.ComponentId.Value, t);
            // Hole-only bolt groups are left out, so a component's bolt list names only real
            // bolts. Each entry is the size and standard label, one per bolt group.
            foreach (var b in input.Bolts.Where(b => b.ComponentId != null && !b.HolesOnly))
                Add(ctx.ChildBolts, b.ComponentId.Value, DesignRules.BoltLabel(b.Size, b.Standard));
            // A weld's size is the larger of its two sides, the same value WeldSize gives. A
            // component that made welds of 5 and 8 on its two sides records 8.
            foreach (var w in input.Welds.Where(w => w.ComponentId != null))
                Add(ctx.ChildWelds, w.ComponentId.Value, Math.Max(w.SizeAbove, w.SizeBelow));

            var profile = new DesignProfile();
            // Builders run in a fixed order. BuildComponents must run before BuildRules, because
            // both report bolt minorities through ctx.ReportedBoltMinorities. With this order, the
            // per-type finding is kept and a rule finding over the same component ids is dropped.
            if (Has(Members)) profile.Members = BuildMembers(ctx);
            if (Has(Plates)) profile.Plates = BuildPlates(ctx);
            if (Has(Numbering)) profile.Numbering = BuildNumbering(ctx);
            if (Has(Bolts)) profile.Bolts = BuildBolts(ctx);
            if (Has(Welds)) profile.Welds = BuildWelds(ctx);
            if (Has(Assemblies)) profile.Assemblies = BuildAssemblies(ctx);
            if (Has(Grids)) profile.Grids = BuildGrids(ctx);
            if (Has(Levels)) profile.Levels = BuildLevels(ctx);
            // Connection rules are built with the components section because they need each
            // component's primary and secondary ids.
            if (Has(Components)) { profile.Components = BuildComponents(ctx); profile.ConnectionRules = BuildRules(ctx); }
            if (Has(Udas)) profile.Udas = BuildUdas(ctx);
            // Runs when members or plates were read, even if neither was requested. The requested
            // set decides which of its checks run, but the missing name and class checks run
            // whenever it is called.
            if (input.SectionsRead.Contains(Members) || input.SectionsRead.Contains(Plates)) PartFindings(ctx, set);
            // The joint recipe builder gets the same findings list and count map, so its findings
            // appear alongside the others.
            if (Has(Joints) && input.JointScan is { } scan) JointRecipeBuilder.Build(profile, input, scan, ctx.Findings, ctx.FindingCounts);
            profile.ConsistencyFindings = ctx.Findings;
            // The counts are copied into a new dictionary; an empty count map becomes null.
            profile.FindingCounts = ctx.FindingCounts.Count == 0 ? null : new Dictionary<string, int>(ctx.FindingCounts, StringComparer.Ordinal);
            // The raw input list, counted before duplicate ids are collapsed.
            profile.PartsScanned = input.Parts.Count;
            // The summary is built last, so its finding-count sentence sees every finding,
            // including any added by the joint recipes.
            profile.Summary = Summarize(profile, ctx);
            // The joint recipe lines are merged into the summary without going past
            // MaxSummarySentences.
            if (profile.JointRecipes != null)
                profile.Summary = JointRecipeBuilder.MergeSummary(profile.Summary, JointRecipeBuilder.SummaryLines(profile), MaxSummarySentences);
            return profile;

            // The local check behind every section decision: requested and read.
            bool Has(string s) => set.Contains(s) && input.SectionsRead.Contains(s);
        }

        /// <summary>
        /// Groups non-plate parts into roles, then each role's parts into profiles. Roles come in
        /// member rank order, then largest first. Parts the joint scan treats as assembly details
        /// are left out and reported in a note.
        /// </summary>
        static MembersSection BuildMembers(Ctx ctx)
        {
            var m = new MembersSection { RolesRefined = true };
            // The detail ids are taken from JointScan.Details only when the scan lists at least
            // one member id. Otherwise the set is empty and every non-plate part counts as a
            // member.
            var details = ctx.Input.JointScan?.MemberIds is { Count: > 0 }
                ? new HashSet<int>(ctx.Input.JointScan.Details.Select(d => d.Id))
                : new HashSet<int>();
            // Counts the non-plate detail parts for the note below. Detail plates are already
            // excluded as plates.
            var detailsInStructure = ctx.Parts.Values.Count(p => details.Contains(p.Id) && ctx.Roles[p.Id] != "plate");
            var all = ctx.Parts.Values
                .Where(p => ctx.Roles[p.Id] != "plate" && !details.Contains(p.Id)).ToList();
            if (detailsInStructure > 0)
                m.Notes.Add($"{detailsInStructure} short angle(s) or section(s) that are detail parts of an assembly (cleats, stubs, brackets; read by the joints section) are not counted as members.");
            // Count excludes plates and detail parts, so it can be smaller than the part total.
            m.Count = all.Count;
            // Roles the joint scan assigned (truss roles, purlins) replace the direction roles, rods excepted.
            var display = ctx.Input.JointScan is { RolesAssigned: true } ? ctx.Input.JointScan.DisplayRoles : null;
            // Totals the members grouped under a joint-scan role, such as a truss role or purlin,
            // for the explanatory note.
            int membersInRecipes = 0;
            // A part takes its display role from the scan only when one exists for its id and its
            // own role is not rod. Otherwise it keeps its direction role. Example: a diagonal the
            // scan calls a truss diagonal but the angle rule calls a brace is grouped as a truss
            // diagonal.
            foreach (var g in all.GroupBy(p => display != null && display.TryGetValue(p.Id, out var d) && ctx.Roles[p.Id] != "rod" ? d : ctx.Roles[p.Id])
                .OrderBy(g => LearnRoles.MemberRank(g.Key)).ThenByDescending(g => g.Count()))
            {
                // DirectionRoles is filled only for roles from LearnRoles.NamedRoles. It shows how
                // the angle rule would have split the same members.
                var role = new RoleStats
                {
                    Role = g.Key,
                    Count = g.Count(),
                    Materials = DesignRules.Counts(g.Select(p => p.Material), 20, ignoreBlank: true),
                    Classes = DesignRules.Counts(g.Select(p => p.Class), 20, ignoreBlank: true),
                    Names = DesignRules.Counts(g.Select(p => p.Name), 20, ignoreBlank: true),
                    DirectionRoles = Array.Exists(LearnRoles.NamedRoles, g.Key.Equals)
                        ? DesignRules.Counts(g.Select(p => ctx.Roles[p.Id]), 20, ignoreBlank: true) : null,
                };
                if (Array.Exists(LearnRoles.NamedRoles, g.Key.Equals)) membersInRecipes += role.Count;
                // Profiles are grouped by squashed upper-case text, so spelling variants of one
                // section share an entry. ProfileOf shows the first part's text.
                foreach (var pg in g.GroupBy(p => DesignRules.Squash(p.Profile).ToUpperInvariant()).OrderByDescending(pg => pg.Count()).ThenBy(pg => pg.Key, StringComparer.Ordinal))
                    role.Profiles.Add(ProfileOf(pg.ToList(), g.Key));
                (role.Profiles, _) = RankProfiles(role.Profiles);
                // The role total is the sum of its profiles, each already rounded to two decimals.
                role.TotalLengthM = DesignRules.Round(role.Profiles.Sum(p => p.TotalLengthM), 1);
                // The role weight is null as soon as one profile has no weight, so a partial sum
                // is never shown as the total.
                role.TotalWeightKg = role.Profiles.All(p => p.TotalWeightKg != null)
                    ? DesignRules.Round(role.Profiles.Sum(p => p.TotalWeightKg!.Value), 0)
                    : null;
                m.Roles.Add(role);
            }
            // Added only when at least one member was regrouped under a named role.
            if (membersInRecipes > 0)
                m.Notes.Add($"{membersInRecipes} member(s) of trusses are listed by their truss role (top chord, bottom chord, truss vertical, truss diagonal) and beams "
                    + "resting on a top chord as purlins, as the joint recipes name them; directionRoles says what the angle rule calls them (column, beam, brace).");
            m.Notes.Add("Roles are listed primary frame first (columns, beams, braces, ..., rods, cladding) and each role's profiles heaviest first (total WEIGHT, else length x depth squared, else length). A round bar is a rod and a sheet modelled as a member (a cladding material, name or class, or a bare h*b section at least 5 times wider than thick and 300 wide) is cladding, whatever its direction.");
            // LengthOf falls back to the start-to-end distance for these parts, which is what the
            // note says.
            if (all.Any(p => p.Length == null)) m.Notes.Add("Some lengths could not be read from Tekla's LENGTH report property; their reference line length was used.");
            return m;
        }

        /// <summary>
        /// Summarises one profile group. parts is never empty here, because each group comes from a
        /// GroupBy.
        /// </summary>
        static ProfileStats ProfileOf(List<LearnPart> parts, string role)
        {
            // The first part in group order supplies the profile text, family and size for the
            // whole group.
            var first = parts[0];
            var (family, size) = DesignRules.ParseProfile(first.Profile);
            // Positive lengths are sorted ascending. The first and last are then the minimum and
            // maximum, and Quantile gets them in order.
            var lengths = parts.Select(LengthOf).Where(l => l != null && l > 0).Select(l => l!.Value).OrderBy(l => l).ToList();
            var heights = parts.Select(p => p.Height).Where(h => h != null && h > 0).Select(h => h!.Value).OrderBy(h => h).ToList();
            // Median of the positive heights. It stays null when none is known, which also turns
            // off the span-to-depth figures below.
            var median = DesignRules.Quantile(heights, 0.5);
            // Lengths are in mm and totals in m. NotSteel is true only when more than half the
            // parts are concrete or timber, and null otherwise, so IsNotSteel falls back to the
            // material text. Example: 3 of 5 gives 6 > 5, true; 2 of 4 gives 4 > 4, null.
            // Histogram buckets are 250 mm wide: 3670 goes to 3500.
            var ps = new ProfileStats
            {
                Profile = first.Profile.Trim(),
                Family = family,
                Size = size,
                Count = parts.Count,
                TotalLengthM = DesignRules.Round(lengths.Sum() / 1000.0, 2),
                TotalWeightKg = TotalWeight(parts),
                NotSteel = parts.Count(p => PartRoles.IsConcreteOrTimber(p.MaterialType)) * 2 > parts.Count ? true : null,
                MinLengthMm = RIf(lengths.FirstOrDefault(), lengths.Count),
                MedianLengthMm = R(DesignRules.Quantile(lengths, 0.5)),
                P90LengthMm = R(DesignRules.Quantile(lengths, 0.9)),
                MaxLengthMm = RIf(lengths.LastOrDefault(), lengths.Count),
                HeightMm = R(median),
                Materials = DesignRules.Counts(parts.Select(p => p.Material), 10, ignoreBlank: true),
                Classes = DesignRules.Counts(parts.Select(p => p.Class), 10, ignoreBlank: true),
                Names = DesignRules.Counts(parts.Select(p => p.Name), 10, ignoreBlank: true),
                ExampleIds = parts.Select(p => p.Id).OrderBy(i => i).Take(MaxExampleIds).ToList(),
                LengthHistogram = lengths.GroupBy(l => Math.Floor(l / 250) * 250).OrderBy(g => g.Key)
                    .Select(g => new NumberCount { Value = g.Key, Count = g.Count() }).ToList(),
            };
            // Anchor rods are counted only in the rod role, and the field stays null when there
            // are none.
            if (role == "rod") { int ar = parts.Count(PartRoles.IsAnchorRod); if (ar > 0) ps.AnchorRods = ar; }
            // Span-to-depth is given only for beams and purlins with a positive median height.
            if ((role == "beam" || role == "purlin") && median is > 0)
            {
                // Each ratio uses one part's own length and height, and skips parts missing
                // either. Example: 6000 mm long and 300 mm deep gives 20.
                var ratios = parts.Select(p => (length: LengthOf(p), height: p.Height))
                    .Where(x => x.length > 0 && x.height > 0)
                    .Select(x => x.length!.Value / x.height!.Value).OrderBy(r => r).ToList();
                ps.MedianSpanToDepth = R(DesignRules.Quantile(ratios, 0.5), 1);
                // The ratios are sorted ascending, so the last one is the largest.
                ps.MaxSpanToDepth = R(ratios.Count == 0 ? (double?)null : ratios[ratios.Count - 1], 1);
            }
            return ps;
        }

        /// <summary>Extrapolates the common weight from parts that have one; null when none do.</summary>
        static double? TotalWeight(IReadOnlyList<LearnPart> parts)
        {
            // Scales up the known weights to the whole group. Example: 10 parts, 4 of them
            // weighing 800 kg together, gives 800 × 10 / 4 = 2000 kg. Zero and missing weights are
            // treated alike.
            var weights = parts.Where(p => p.Weight is > 0).Select(p => p.Weight!.Value).ToList();
            return weights.Count == 0 ? null : DesignRules.Round(weights.Sum() * parts.Count / weights.Count, 1);
        }

        // Steel first; then heaviest by weight when every profile has one, else by length x depth squared, else by length.
        internal static (List<ProfileStats> Ranked, string Basis) RankProfiles(IEnumerable<ProfileStats> profiles)
        {
            // Returns the list and the name of the basis used. Summary lines show weights only
            // when the basis is "weight".
            var ps = profiles.ToList();
            // Weight is the basis only when every profile has a positive weight; one gap drops to
            // the next basis. OrderBy(IsNotSteel) sorts false first, so steel comes before
            // concrete and timber. Ties go to the larger count, then the ordinal profile text.
            if (ps.Count > 0 && ps.All(p => p.TotalWeightKg is > 0))
                return (ps.OrderBy(IsNotSteel).ThenByDescending(p => p.TotalWeightKg)
                    .ThenByDescending(p => p.Count).ThenBy(p => p.Profile, StringComparer.Ordinal).ToList(), "weight");
            // Length × depth² ranks a deep profile ahead of a longer shallow one. Example: 100 m
            // at 300 mm gives 9,000,000; 200 m at 200 mm gives 8,000,000.
            if (ps.Count > 0 && ps.All(p => p.HeightMm is > 0))
                return (ps.OrderBy(IsNotSteel).ThenByDescending(p => p.TotalLengthM * p.HeightMm!.Value * p.HeightMm!.Value)
                    .ThenByDescending(p => p.Count).ThenBy(p => p.Profile, StringComparer.Ordinal).ToList(), "length x depth squared");
            return (ps.OrderBy(IsNotSteel).ThenByDescending(p => p.TotalLengthM)
                .ThenByDescending(p => p.Count).ThenBy(p => p.Profile, StringComparer.Ordinal).ToList(), "length");
        }

        /// <summary>True for material that is not structural steel: concrete, timber, glulam (C40/50, GL28c, CLT, "700x1000_GL28c").</summary>
        internal static bool IsNotSteel(ProfileStats p)
        {
            // A learned flag wins, whether it is true or false.
            if (p.NotSteel is { } stated) return stated;                              // learned
            // Only the profile's first listed material is tested.
            var material = (p.Materials.FirstOrDefault()?.Value ?? string.Empty).Trim().ToUpperInvariant();
            // Matches a concrete grade written as two numbers with a slash after C, such as
            // C30/37. Also matches concrete or timber words, and any material starting with GL.
            return System.Text.RegularExpressions.Regex.IsMatch(material, "^C\\d{2,3}/\\d{2,3}")
                || material.Contains("CONCRETE") || material.Contains("BETON")
                || material.Contains("TIMBER") || material.StartsWith("GL", StringComparison.Ordinal);
        }

        /// <summary>
        /// Length in mm used for every length statistic and span ratio here.
        /// </summary>
        internal static double? LengthOf(LearnPart p)
        {
            // A positive reported length wins; zero or null falls through.
            if (p.Length is > 0) return p.Length;
            // Otherwise the straight-line distance between the start and end points, when both
            // have three coordinates. Example: (0,0,0) to (3000,4000,0) gives 5000.
            if (p.Start is { Length: 3 } s && p.End is { Length: 3 } e)
            {
                var dx = e[0] - s[0]; var dy = e[1] - s[1]; var dz = e[2] - s[2];
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            return null;
        }

        /// <summary>Numbering series: parts grouped by role, material, part and assembly prefix and start number.</summary>
        static NumberingSection BuildNumbering(Ctx ctx)
        {
            // Series are sorted by size and cut to 60. Within equal counts they keep input order,
            // since the sort is stable.
            var n = new NumberingSection();
            // The material is trimmed, but the prefixes and start numbers are compared as stored.
            foreach (var g in ctx.Parts.Values
                .GroupBy(p => (Role: ctx.Roles[p.Id], Mat: p.Material.Trim(), p.PartPrefix, p.PartStartNumber, p.AssemblyPrefix, p.AssemblyStartNumber))
                .OrderByDescending(g => g.Count()).Take(60))
                n.Series.Add(new NumberingSeries
                {
                    Role = g.Key.Role, Material = g.Key.Mat, PartPrefix = g.Key.PartPrefix, PartStartNumber = g.Key.PartStartNumber,
                    AssemblyPrefix = g.Key.AssemblyPrefix, AssemblyStartNumber = g.Key.AssemblyStartNumber, Count = g.Count(),
                });
            return n;
        }

        static PlatesSection BuildPlates(Ctx ctx)
        {
            // Works only on parts whose resolved role is plate.
            var all = ctx.Parts.Values.Where(p => ctx.Roles[p.Id] == "plate").ToList();
            // Thicknesses keep up to 40 values at one decimal. MadeByComponents counts plates
            // whose ComponentId is set.
            var p = new PlatesSection
            {
                Count = all.Count,
                MadeByComponents = all.Count(t => t.ComponentId != null),
                Thicknesses = DesignRules.NumberCounts(all.Select(DesignRules.PlateThickness).Where(t => t != null).Select(t => t!.Value), 40, 1),
                Materials = DesignRules.Counts(all.Select(t => t.Material), 20, ignoreBlank: true),
                Classes = DesignRules.Counts(all.Select(t => t.Class), 20, ignoreBlank: true),
            };
            // Names are trimmed and compared ordinally. Blank names are left out, and only the 30
            // most used are kept.
            foreach (var g in all.Where(t => t.Name.Trim().Length > 0).GroupBy(t => t.Name.Trim(), StringComparer.Ordinal).OrderByDescending(g => g.Count()).Take(30))
                p.Names.Add(new PlateNameStats { Name = g.Key, Count = g.Count(), Thicknesses = DesignRules.NumberCounts(g.Select(DesignRules.PlateThickness).Where(t => t != null).Select(t => t!.Value), 5, 1) });
            // Counted separately, so the note explains why Thicknesses can add up to fewer than
            // Count.
            var missing = all.Count(t => DesignRules.PlateThickness(t) == null);
            if (missing > 0) p.Notes.Add($"{missing} plate(s) have no readable thickness.");
            // The note depends on the components section having been read, not on whether plates
            // carry a component id.
            if (!ctx.Input.SectionsRead.Contains(Components)) p.Notes.Add("madeByComponents is 0 because the components section was not read.");
            return p;
        }

        static BoltsSection BuildBolts(Ctx ctx)
        {
            // Each input entry is one bolt group. Hole-only groups are counted here, unlike in the
            // component child lists.
            var all = ctx.Input.Bolts;
            // Site and Shop split the groups in two, so Site + Shop = Groups. Bolts adds up each
            // group's bolt count. Only positive spacings are kept.
            var b = new BoltsSection
            {
                Groups = all.Count,
                Bolts = all.Sum(b => b.Bolts),
                Site = all.Count(b => b.Site),
                Shop = all.Count(b => !b.Site),
                HolesOnly = all.Count(b => b.HolesOnly),
                Tolerances = DesignRules.NumberCounts(all.Select(b => b.Tolerance), 10, 1),
                HoleTypes = DesignRules.Counts(all.Select(b => b.HoleType), 10, ignoreBlank: true),
                BoltsPerGroup = DesignRules.NumberCounts(all.Select(b => (double)b.Bolts), MaxSummarySentences, 0),
                SpacingX = DesignRules.NumberCounts(all.SelectMany(b => b.SpacingX).Where(s => s > 0), MaxSummarySentences, 1),
                SpacingY = DesignRules.NumberCounts(all.SelectMany(b => b.SpacingY).Where(s => s > 0), MaxSummarySentences, 1),
            };
            // Assemblies are keyed by trimmed standard and size, with the most groups first and
            // ties by standard.
            foreach (var g in all.GroupBy(b => (Std: b.Standard.Trim(), b.Size)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Std, StringComparer.Ordinal))
                b.Assemblies.Add(new BoltAssemblyStats
                {
                    Standard = g.Key.Std, Size = g.Key.Size, Groups = g.Count(),
                    Bolts = g.Sum(b => b.Bolts), Site = g.Count(b => b.Site), Shop = g.Count(b => !b.Site),
                    Tolerances = DesignRules.NumberCounts(g.Select(b => b.Tolerance), 5, 1),
                    HoleTypes = DesignRules.Counts(g.Select(b => b.HoleType), 5, ignoreBlank: true),
                    BoltsPerGroup = DesignRules.NumberCounts(g.Select(b => (double)b.Bolts), 8, 0),
                });
            // Anchor rods are summarised from the whole input, not only from the bolt list.
            b.AnchorRods = AnchorRods.Summarize(ctx.Input);
            b.Notes.Add("Hole types as obdedor_get_bolt_groups names them: standard (round; Tekla stores them as SLOTTED with both slot lengths 0), slotted, oversized, tapped, none.");
            return b;
        }

        // Weld sizes, types and prefixes; a weld without a size takes the default weld size,
        // so the number of welds at that size is counted.
        static WeldsSection BuildWelds(Ctx ctx)
        {
            // Every weld is counted, whether or not a component made it.
            var all = ctx.Input.Welds;
            // Sizes keeps only positive sizes, and NotSet counts the welds whose larger side is 0
            // or less. AtDefaultSize is null unless a positive default exists and there are welds;
            // it counts sizes within 0.01 mm of the default. Prefixes skip welds with no prefix
            // above and show a blank one as "(none)".
            var w = new WeldsSection
            {
                Count = all.Count,
                Shop = all.Count(w => w.Shop),
                Site = all.Count(w => !w.Shop),
                Sizes = DesignRules.NumberCounts(all.Select(WeldSize).Where(s => s > 0), MaxSummarySentences, 1),
                Types = DesignRules.Counts(all.Select(MainType), 10, ignoreBlank: true),
                TypeAndSize = DesignRules.Counts(all.Select(w => WeldSize(w) > 0 ? $"{MainType(w)} {DesignRules.F(WeldSize(w))}" : $"{MainType(w)} (size not set)"), MaxSummarySentences, ignoreBlank: true),
                NotSet = all.Count(w => WeldSize(w) <= 0),
                DefaultSize = ctx.Input.DefaultWeldSize,
                DefaultSizeFile = ctx.Input.DefaultWeldFile,
                AtDefaultSize = ctx.Input.DefaultWeldSize is > 0 && all.Count > 0
                    ? all.Count(w => Math.Abs(WeldSize(w) - ctx.Input.DefaultWeldSize!.Value) < 0.01) : null,
                Prefixes = DesignRules.Counts(all.Where(w => w.PrefixAbove != null).Select(w => w.PrefixAbove!.Trim().Length == 0 ? "(none)" : w.PrefixAbove!.Trim()), 5, ignoreBlank: true),
            };
            // The note is computed from the finished section, so it sees the same counts a stored
            // profile would.
            w.SizeNote = WeldSizeNote(w);
            w.Notes.Add("Sizes are the larger of the size above and below the line, as typed in Tekla (a leg or a throat by the size prefix; no prefix means the environment's default meaning). 0 on both sides is reported as not set.");
            return w;
        }

        /// <summary>
        /// Larger of the two sides, so a one-sided weld still reports its size.
        /// </summary>
        internal static double WeldSize(LearnWeld w) => Math.Max(w.SizeAbove, w.SizeBelow);

        /// <summary>Says why a model's weld sizes say less than they seem to: where nearly every weld
        /// carries the environment's default weld size, the sizes were never set. Null when the sizes read normally.</summary>
        public static string? WeldSizeNote(WeldsSection w)
        {
            // Positive size values only.
            var sized = w.Sizes.Where(s => s.Value > 0).ToList();
            // Uses the larger of NotSet and the count of non-positive entries in Sizes. That
            // covers sections that record unsized welds either way.
            int unsized = Math.Max(w.NotSet, w.Sizes.Where(s => s.Value <= 0).Sum(s => s.Count));
            // Welds with a size of their own. Zero or less means no weld carries a real size.
            int set = w.Count - unsized;

            // Null when there are no welds at all.
            if (set <= 0) return w.Count > 0 ? $"No weld has a size set ({w.Count} with size 0)." : null;
            // Fires when at least 80% of the welds sit at a positive default size. Example: 100
            // welds with a default of 6 and 85 at 6 mm gives 85 ≥ 80, so "85 of 100 welds have 6
            // mm".
            if (w.DefaultSize is > 0 and var d && w.AtDefaultSize is var each && each >= 0.8 * w.Count)
            {
                // Without a known file, the note names standard.wld.
                var file = w.DefaultSizeFile == null ? "standard.wld" : DefaultFileName(w.DefaultSizeFile);
                return (each == w.Count ? "Every weld has" : $"{each} of {w.Count} welds have")
                    + $" {DesignRules.F(d)} mm, the size of the default weld ({file}), which a weld or a component weld with no size takes: the sizes were probably never set, so they say nothing about this office's weld design.";
            }
            // With no known default, fires only for at least 20 welds that all carry one and the
            // same positive size.
            if (w.DefaultSize is null && w.Count >= 20 && sized.Count == 1 && unsized == 0)
                return $"Every one of the {w.Count} welds has {DesignRules.F(sized[0].Value)} mm: one size for every weld is usually the default weld size left "
                    + "unchanged, not a designed size. Check a few welds in Tekla before using it.";
            return null;
        }

        /// <summary>The folder a settings file sits in, then its name: "training/standard.wld".</summary>
        static string DefaultFileName(string path)
        {
            // Path methods can throw ArgumentException for malformed paths; the catch then names
            // standard.wld.
            try
            {
                // Example: "x/training/standard.wld" gives "training/standard.wld". A path with no
                // folder gives the file name alone.
                var dir = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path) ?? string.Empty);
                return dir.Length == 0 ? System.IO.Path.GetFileName(path) : dir + "/" + System.IO.Path.GetFileName(path);
            }
            catch (ArgumentException) { return "standard.wld"; }
        }

        /// <summary>
        /// Names a weld by its type above the line, with the type below added when it differs.
        /// </summary>
        static string MainType(LearnWeld w)
        {
            // Null types count as blank, and the "WELD_TYPE_" prefix is removed.
            string Short(string t) => (t ?? string.Empty).Replace("WELD_TYPE_", string.Empty).Trim();
            var a = Short(w.TypeAbove); var b = Short(w.TypeBelow);
            // With nothing above, the type below is used, even when it is itself blank or NONE.
            if (a == "NONE" || a.Length == 0) return b;
            // Example: X above and Y below gives "X+Y"; X on both sides gives "X".
            return b != "NONE" && b.Length > 0 && b != a ? $"{a}+{b}" : a;
        }

        static AssembliesSection BuildAssemblies(Ctx ctx)
        {
            var all = ctx.Input.Assemblies;
            // Positive values are sorted ascending, so the last is the maximum and Quantile gets
            // them in order.
            var lengths = all.Select(a => a.Length).Where(l => l is > 0).Select(l => l!.Value).OrderBy(l => l).ToList();
            var weights = all.Select(a => a.Weight).Where(w => w is > 0).Select(w => w!.Value).OrderBy(w => w).ToList();
            // A missing length or weight is shown as 0 in the listed assemblies.
            AssemblyInfo Info(LearnAssembly a) => new AssemblyInfo
            {
                Id = a.Id, Mark = a.Mark, LengthMm = DesignRules.Round(a.Length ?? 0, 0), WeightKg = DesignRules.Round(a.Weight ?? 0, 1), MainProfile = a.MainProfile, MainName = a.MainName,
            };
            // Longest and Heaviest each list up to five assemblies with a positive value, largest
            // first.
            var s = new AssembliesSection
            {
                Count = all.Count,
                MaxLengthMm = R(lengths.Count == 0 ? (double?)null : lengths[lengths.Count - 1]),
                P95LengthMm = R(DesignRules.Quantile(lengths, 0.95)),
                MaxWeightKg = R(weights.Count == 0 ? (double?)null : weights[weights.Count - 1], 1),
                P95WeightKg = R(DesignRules.Quantile(weights, 0.95), 1),
                Longest = all.Where(a => a.Length is > 0).OrderByDescending(a => a.Length).Take(5).Select(Info).ToList(),
                Heaviest = all.Where(a => a.Weight is > 0).OrderByDescending(a => a.Weight).Take(5).Select(Info).ToList(),
                Prefixes = DesignRules.Counts(all.Select(a => a.Prefix), MaxSummarySentences, ignoreBlank: true),
            };
            return s;
        }

        static GridsSection BuildGrids(Ctx ctx)
        {
            var g = new GridsSection();
            // One entry per input grid. The spacings leave out each axis's first coordinate.
            foreach (var grid in ctx.Input.Grids)
                g.Grids.Add(new GridInfo
                {
                    CoordinateX = grid.CoordinateX, CoordinateY = grid.CoordinateY, CoordinateZ = grid.CoordinateZ,
                    LabelX = grid.LabelX, LabelY = grid.LabelY, LabelZ = grid.LabelZ,
                    SpacingsX = RelativeSpacings(grid.CoordinateX), SpacingsY = RelativeSpacings(grid.CoordinateY),
                });
            // Pools the positive spacings from both axes of every grid, rounded to whole mm, and
            // keeps the 20 most common.
            g.Spacings = DesignRules.NumberCounts(g.Grids.SelectMany(g => g.SpacingsX.Concat(g.SpacingsY)).Where(s => s > 0), 20, 0);
            if (ctx.Input.Grids.Count == 0) g.Notes.Add("The model has no rectangular grids.");
            return g;
        }

        /// <summary>The spacings of a grid coordinate string, without its leading first value.</summary>
        public static List<double> RelativeSpacings(string coordinates)
        {
            // Example: "0 3*6000" expands to 0 6000 6000 6000 and gives 6000 6000 6000. A single
            // value or an empty string gives an empty list.
            var all = ExpandSpacing(coordinates);
            return all.Count <= 1 ? new List<double>() : all.Skip(1).ToList();
        }

        /// <summary>Expands the grid spacing string: "3*3670 2815" is 3670 3670 3670 2815.</summary>
        public static List<double> ExpandSpacing(string coordinates)
        {
            var values = new List<double>();
            // Splits on spaces and tabs only, and parses with the invariant culture. A decimal
            // point works but a decimal comma does not.
            foreach (var token in (coordinates ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A star at position 0 has no count, so the token is then read as a plain number.
                var star = token.IndexOf('*');
                // The repeat is capped at 500 copies. A zero or negative count adds nothing.
                if (star > 0 && int.TryParse(token.Substring(0, star), NumberStyles.Integer, CultureInfo.InvariantCulture, out var times)
                    && double.TryParse(token.Substring(star + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var each))
                    for (int i = 0; i < Math.Min(times, 500); i++) values.Add(each);
                else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var one))
                    values.Add(one);
            }
            // Tokens that are neither a number nor count*value, such as "2*", are dropped without
            // notice.
            return values;
        }

        static LevelsSection BuildLevels(Ctx ctx)
        {
            // Levels are sorted by height, so each storey height is the gap to the next level
            // below.
            var levels = ctx.Input.Levels.OrderBy(l => l.Z).ToList();
            var storeyHeights = new List<double>();
            for (int i = 1; i < levels.Count; i++)
            {
                var h = levels[i].Z - levels[i - 1].Z;
                // Gaps of 1 mm or less are ignored, so levels at almost the same height are not
                // taken for storeys. Example: levels at 0, 0.5 and 3500 give one storey of 3499.5.
                if (h > 1) storeyHeights.Add(h);
            }
            return new LevelsSection
            {
                Levels = levels.Select(l => new LevelInfo { Label = l.Label, Z = DesignRules.Round(l.Z, 1) }).ToList(),
                StoreyHeights = DesignRules.NumberCounts(storeyHeights, 15, 0),
            };
        }

        static ComponentsSection BuildComponents(Ctx ctx)
        {
            var all = ctx.Input.Components;
            // Kinds are compared exactly to "Connection" and "Detail". Other makes up the rest, so
            // the three always add up to Count.
            var c = new ComponentsSection
            {
                Count = all.Count,
                Connections = all.Count(c => c.Kind == "Connection"),
                Details = all.Count(c => c.Kind == "Detail"),
            };
            c.Other = c.Count - c.Connections - c.Details;
            // Types are keyed by ComponentKey of name and number, most instances first, ties by
            // key.
            foreach (var type in all.GroupBy(c => DesignRules.ComponentKey(c.Name, c.Number))
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
            {
                var list = type.ToList();
                // The type takes its most-seen name and its most-seen kind.
                var name = list.GroupBy(c => c.Name.Trim(), StringComparer.Ordinal).OrderByDescending(n => n.Count()).First().Key;
                var kind = list.GroupBy(c => c.Kind).OrderByDescending(k => k.Count()).First().Key;
                // Number comes from the first instance of the type.
                var t = new ComponentTypeStats { Name = name, Number = list[0].Number, Kind = kind, Count = list.Count };
                // Only instances with read attributes take part in the shared-setting analysis.
                t.InstancesRead = list.Count(c => c.Attributes != null);
                t.ExampleIds = list.Select(c => c.Id).OrderBy(i => i).Take(MaxExampleIds).ToList();
                // The child maps were filled in Build. An instance with no children adds nothing,
                // so these lists can be empty.
                t.BoltAssemblies = DesignRules.Counts(list.SelectMany(c => ctx.ChildBolts.TryGetValue(c.Id, out var l) ? l : new List<string>()), 5, ignoreBlank: true);
                t.PlateThicknesses = DesignRules.NumberCounts(list.SelectMany(c => ctx.ChildPlates.TryGetValue(c.Id, out var l) ? l : new List<double>()), 8, 1);
                t.WeldSizes = DesignRules.NumberCounts(list.SelectMany(c => ctx.ChildWelds.TryGetValue(c.Id, out var l) ? l : new List<double>()), 6, 1);
                // labels stays null when the type has no attribute labels. SharedAttributes then
                // leaves every Label null.
                ctx.Input.AttributeLabels.TryGetValue(type.Key, out var labels);
                // modes keeps the most common value of every attribute. ComponentFindings uses
                // these, including values not listed.
                var (shared, modes) = SharedAttributes(list, labels);
                t.SharedAttributes = shared;
                // Only instances with a primary are used. Each secondary makes one "role profile"
                // pair; a component with no secondary gives one pair with an empty secondary. The
                // 15 most frequent pairs are kept.
                t.ProfilePairs = list.Where(c => c.PrimaryId != null)
                    .SelectMany(c => c.SecondaryIds.Count > 0
                        ? c.SecondaryIds.Select(s => (Primary: ctx.Describe(c.PrimaryId!.Value), Secondary: ctx.Describe(s)))
                        : new[] { (Primary: ctx.Describe(c.PrimaryId!.Value), Secondary: string.Empty) })
                    .GroupBy(x => x).OrderByDescending(x => x.Count()).Take(MaxSummarySentences)
                    .Select(x => new ProfilePair { Primary = x.Key.Primary, Secondary = x.Key.Secondary, Count = x.Count() }).ToList();
                c.Types.Add(t);
                // Findings are raised per type, using that type's instances and modes.
                ComponentFindings(ctx, t, list, modes);
            }
            // Notes the input recorded for the components section are copied through.
            if (ctx.Input.Notes.TryGetValue(Components, out var cn)) c.Notes.AddRange(cn);
            return c;
        }

        /// <summary>The attribute values most instances of a component share, and the most common value of every
        /// attribute that enough instances set. Blank values and integer settings recorded as "not set"
        /// (int.MinValue) are skipped: never a difference, never listed.</summary>
        internal static (List<SharedAttribute> Listed, Dictionary<string, SharedAttribute> Modes) SharedAttributes(
            IReadOnlyList<LearnComponent> instances, Dictionary<string, string>? labels)
        {
            // Instances without read attributes take no part in the counting.
            var withAttributes = instances.Where(c => c.Attributes != null).ToList();
            var modes = new Dictionary<string, SharedAttribute>(StringComparer.Ordinal);
            // At least two instances with attributes are needed before anything can be shared.
            if (withAttributes.Count < 2) return (new List<SharedAttribute>(), modes);
            foreach (var name in withAttributes.SelectMany(c => c.Attributes!.Keys).Distinct(StringComparer.Ordinal))
            {
                // An attribute's values are taken only from instances that set it. Blank and
                // int.MinValue values are left out.
                var values = withAttributes.Where(c => c.Attributes!.ContainsKey(name)).Select(c => c.Attributes![name])
                    .Where(v => v.Value.Trim().Length > 0 && !UnsetValues.Contains(v.Value.Trim())).ToList();
                // An attribute is kept only when at least max(2, ⌈0.6 × instances⌉) instances set
                // it. Example: 7 instances need 5, so an attribute set on 4 is skipped.
                if (values.Count < Math.Max(2, (int)Math.Ceiling(0.6 * withAttributes.Count))) continue;
                // The most common raw value; ties go to the ordinally smaller value.
                var top = values.GroupBy(v => v.Value, StringComparer.Ordinal)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).First();
                // Share is measured against the instances that set the attribute, not against all
                // instances.
                double share = (double)top.Count() / values.Count;
                modes[name] = new SharedAttribute
                {
                    Name = name, Label = labels != null && labels.TryGetValue(name, out var lab) ? lab : null,
                    Value = top.Key, Type = top.First().Type, Share = DesignRules.Round(share, 2), Agree = top.Count(), Of = values.Count,
                };
            }
            // Listed only when at least two agree on 60% or more. Labelled attributes come first,
            // then the higher share and agreement, capped at MaxSharedAttributes.
            var listed = modes.Values.Where(a => a.Agree >= 2 && a.Share >= 0.6)
                .OrderByDescending(a => a.Label != null).ThenByDescending(a => a.Share).ThenByDescending(a => a.Agree)
                .ThenBy(a => a.Name, StringComparer.Ordinal).Take(MaxSharedAttributes).ToList();
            return (listed, modes);
        }

        /// <summary>
        /// Reports instances that break a setting their type nearly always shares, and minority
        /// bolt labels among the type's instances.
        /// </summary>
        static void ComponentFindings(Ctx ctx, ComponentTypeStats type, List<LearnComponent> list, Dictionary<string, SharedAttribute> modes)
        {
            // Label used in every sentence raised for this type.
            var label = DesignRules.ComponentLabel(type.Name, type.Number);
            // A setting counts when at least four instances agree on it.
            var agreed = modes.Values.Where(a => a.Share >= 0.8 && a.Agree >= 4).ToList();
            // A mode counts as agreed at a share of 0.8 or more with at least four agreeing.
            // Example: 4 of 5 gives 0.8 and passes.
            if (agreed.Count > 0)
                foreach (var c in list.Where(c => c.Attributes != null))
                {
                    // An outlier must set the attribute to a real value: not blank and not
                    // int.MinValue. That value must also differ ordinally from the mode's raw
                    // value. Instances that leave it unset are not flagged.
                    var outliers = agreed.Where(a => c.Attributes!.TryGetValue(a.Name, out var v) && v.Value.Trim().Length > 0
                        && !UnsetValues.Contains(v.Value.Trim()) && !string.Equals(v.Value, a.Value, StringComparison.Ordinal)).ToList();
                    if (outliers.Count == 0) continue;
                    // At most four settings are named; more are shown as "; ...".
                    var named = string.Join("; ", outliers.Take(4).Select(a => $"{a.Name}{(a.Label == null ? string.Empty : $" ({a.Label})")} is {c.Attributes![a.Name].Value} where {a.Agree} of {a.Of} have {a.Value}"));
                    // The ids are the component, then its primary and secondaries. The finding's
                    // count is the number of differing settings.
                    ctx.Find("componentSettingOutlier", $"{label} id {c.Id} differs from the other {label} instances in {outliers.Count} setting(s) they nearly all share: {named}"
                        + (outliers.Count > 4 ? "; ..." : string.Empty) + ". Intended for this joint, or a copy that was not updated?",
                        new[] { c.Id }.Concat(c.PrimaryId is int p ? new[] { p } : Array.Empty<int>()).Concat(c.SecondaryIds), outliers.Count);
                }
            // Each instance with child bolts is reduced to its most frequent bolt label. Instances
            // without bolts are left out of the vote.
            var minority = list.Where(c => ctx.ChildBolts.TryGetValue(c.Id, out var b) && b.Count > 0)
                .Select(c => (Id: c.Id, Bolt: ctx.ChildBolts[c.Id].GroupBy(b => b).OrderByDescending(g => g.Count()).First().Key)).ToList();
            // Id sets reported here are added to ReportedBoltMinorities, so BuildRules skips the
            // same set.
            Minority(ctx, "boltMinorityInComponent", minority, x => x.Bolt, x => x.Id,
                (m, n, mode, modeCount, total) => $"{n} of {total} {label} instances use {m} bolts; {modeCount} use {mode}. Check whether that size or standard is intended.", skipIfReported: ctx.ReportedBoltMinorities);
        }

        /// <summary>Reports each value held by at most 30% of the items when one value holds at least 70% of them;
        /// an id set already reported is skipped.</summary>
        static void Minority<T>(Ctx ctx, string kind, IReadOnlyList<T> items, Func<T, string?> value, Func<T, int> id,
            Func<string, int, string, int, int, string> sentence, Func<T, IEnumerable<int>>? extraIds = null, ISet<string>? skipIfReported = null)
        {
            // Fewer than four items are never judged.
            if (items.Count < 4) return;

            // Values are grouped ordinally, most common first, ties by value.
            var ordered = items.GroupBy(value, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            // Example: 10 items as 8 A, 1 B, 1 C report both B and C. 7 A and 3 B is still
            // dominant at 7 ≥ 7, and 3 ≤ 3 is reported. 6 A and 4 B report nothing.
            if (ordered.Count < 2 || ordered[0].Count() < 0.7 * items.Count) return;   // nothing dominant
            foreach (var minority in ordered.Skip(1).Where(g => g.Count() <= 0.3 * items.Count))
            {
                // The finding lists each minority item's id plus any extra ids.
                var ids = minority.SelectMany(x => new[] { id(x) }.Concat(extraIds?.Invoke(x) ?? Array.Empty<int>())).ToList();
                // The skip key is built from the sorted item ids only, so the same items found
                // under two kinds give the same key.
                var key = string.Join(",", minority.Select(id).OrderBy(i => i));
                // ISet.Add returns false for a key already there, which suppresses the repeat.
                if (skipIfReported is null || skipIfReported.Add(key))
                    ctx.Find(kind, sentence(minority.Key, minority.Count(), ordered[0].Key, ordered[0].Count(), items.Count), ids, minority.Count());
            }
        }

        /// <summary>
        /// Rules pair a primary role and profile with a secondary role and profile. Each rule
        /// counts the components joining such pairs and the geometric joints that no component
        /// joins.
        /// </summary>
        static ConnectionRulesSection BuildRules(Ctx ctx)
        {
            var c = new ConnectionRulesSection();
            var rules = new Dictionary<string, RuleAcc>(StringComparer.Ordinal);
            var connected = new HashSet<(int, int)>();                     // (primary, secondary) pairs a component already joins
            // Only components whose inputs were read and whose primary is a known part are used.
            foreach (var k in ctx.Input.Components
                .Where(c => c.InputsRead && c.PrimaryId is int m && ctx.Parts.ContainsKey(m)))
            {
                // Secondaries that are not known parts are dropped, and repeated ids count once.
                var secondaries = k.SecondaryIds.Where(ctx.Parts.ContainsKey).Distinct().ToList();
                // A component with no usable secondary gives one rule with an empty secondary.
                // RuleFindings and the summary skip such rules.
                foreach (int? secondary in secondaries.Count > 0 ? secondaries.Select(s => (int?)s) : new[] { (int?)null })
                {
                    var acc = Acc(k.PrimaryId!.Value, secondary);
                    var key = DesignRules.ComponentKey(k.Name, k.Number);
                    // The first instance of a type in a rule creates its entry. TypeNames gives
                    // the type's most common name over the whole model.
                    if (!acc.Components.TryGetValue(key, out var comp))
                        acc.Components[key] = comp = (new RuleComponent { Name = ctx.TypeNames[key], Number = k.Number }, new List<int>());
                    comp.Named.Count++;
                    comp.Ids.Add(k.Id);
                    // Instances feeds the minority tests in RuleFindings, one entry per component
                    // and secondary.
                    acc.Instances.Add((k.Id, DesignRules.ComponentLabel(comp.Named.Name, k.Number)));
                    // Pairs are stored as (smaller id, larger id), so a joint matches whichever
                    // member it treats as primary.
                    if (secondary is int s) connected.Add((Math.Min(k.PrimaryId.Value, s), Math.Max(k.PrimaryId.Value, s)));
                }
            }

            // Joints are found from reference lines, not from component inputs.
            var joints = JointSketch.Find(ctx.Parts.Values);
            c.JointsFound = joints.Joints.Count;
            foreach (var j in joints.Joints)
            {
                // A joint already joined by a component is counted once and adds nothing to any
                // rule.
                if (connected.Contains((Math.Min(j.PrimaryId, j.SecondaryId), Math.Max(j.PrimaryId, j.SecondaryId)))) { c.JointsWithComponent++; continue; }
                c.JointsWithoutComponent++;
                // An unjoined joint is counted against the rule of its own primary and secondary.
                // It can create a rule that has no component.
                var acc = Acc(j.PrimaryId, j.SecondaryId);
                acc.Rule.WithoutComponent++;
                acc.Without.Add((j.PrimaryId, j.SecondaryId));
            }
            // Counts the unclear pairs that no component joins.
            c.AmbiguousWithoutComponent = joints.Ambiguous.Count(a => !connected.Contains(a));

            foreach (var acc in rules.Values)
            {
                foreach (var (comp, ids) in acc.Components.Values)
                {
                    comp.ExampleIds = ids.OrderBy(i => i).Take(MaxExampleIds).ToList();
                    // The most common child plate thickness over the type's instances in this
                    // rule; ties favour the thicker plate. Null when none of them made plates.
                    comp.PlateThickness = ids.SelectMany(i => ctx.ChildPlates.TryGetValue(i, out var t) ? t : new List<double>()).GroupBy(t => t).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).FirstOrDefault() is { } top ? top.Key : (double?)null;
                    // The most common child bolt label, or null when none of the instances made
                    // bolts.
                    comp.Bolts = ids.SelectMany(i => ctx.ChildBolts.TryGetValue(i, out var b) ? b : new List<string>()).GroupBy(b => b).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
                    acc.Rule.Components.Add(comp);
                }
                acc.Rule.Components = acc.Rule.Components.OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.Ordinal).ToList();
                // Joints is the number of component instances plus the joints without one.
                acc.Rule.Joints = acc.Rule.Components.Sum(c => c.Count) + acc.Rule.WithoutComponent;
                // Up to ten ids, secondary before primary, so at most five unjoined pairs are
                // shown.
                acc.Rule.ExampleJointsWithoutComponent = acc.Without.SelectMany(w => new[] { w.Secondary, w.Primary }).Take(10).ToList();
                RuleFindings(ctx, acc);
            }
            // Only the 200 rules with the most joints are kept. A note below reports the full
            // count.
            c.Rules = rules.Values.Select(r => r.Rule).OrderByDescending(r => r.Joints).ThenBy(r => r.PrimaryProfile, StringComparer.Ordinal).ThenBy(r => r.SecondaryProfile, StringComparer.Ordinal).Take(200).ToList();

            c.Notes.Add("Joints are found from reference lines and section sizes (a member end within both half section sizes + 50 mm of another member's line), not from solids: a coarse count, good for seeing which pairs are usually connected and how. Pairs where each member has an end at the other (corners, a beam on a column top) take the column, else the deeper or larger section, else the longer member as the primary" + (joints.Settled > 0 ? $" ({joints.Settled} such pair(s))" : string.Empty) + "; pairs in line end to end (splices) or alike in all of these are counted under ambiguousWithoutComponent when no component joins them.");
            if (!ctx.Input.ConnectionInputsComplete) c.Notes.Add("Not every connection's members were read (time or cap), so jointsWithoutComponent may count joints that do have a component.");
            if (rules.Count > 200) c.Notes.Add($"{rules.Count} rules; the 200 with the most joints are listed.");
            return c;

            // Gets or creates the accumulator for a pair. The key uses roles, with "other" for a
            // part without a role, and squashed upper-case profiles. The rule shows the first
            // trimmed profile text seen.
            RuleAcc Acc(int primary, int? secondary)
            {
                var p = ctx.Parts[primary];
                var pr = ctx.Role(primary);
                var (sr, sp) = secondary is int s ? (ctx.Role(s), ctx.Parts[s].Profile.Trim()) : (string.Empty, string.Empty);
                var key = string.Join("|", pr, DesignRules.Squash(p.Profile).ToUpperInvariant(), sr, DesignRules.Squash(sp).ToUpperInvariant());
                return rules.TryGetValue(key, out var acc) ? acc : rules[key] = new RuleAcc(pr, p.Profile.Trim(), sr, sp);
            }
        }

        /// <summary>Flags a minority component, bolt group or missing component within a rule whose joints the model otherwise details alike.</summary>
        static void RuleFindings(Ctx ctx, RuleAcc acc)
        {
            var rule = acc.Rule;
            // Rules with no secondary are left out of the findings.
            if (rule.SecondaryRole.Length == 0) return;
            var pair = $"{rule.SecondaryRole} {rule.SecondaryProfile} into {rule.PrimaryRole} {rule.PrimaryProfile}";
            // Counts component instances only; the unjoined joints are in rule.WithoutComponent.
            var total = acc.Instances.Count;

            // A component type used on few joints of a pair that mostly use another.
            Minority(ctx, "componentMinorityInRule", acc.Instances, x => x.Component, x => x.Id,
                (m, n, mode, modeCount, t) => $"{n} of {t} joints of {pair} use {m}; {modeCount} use {mode}. Check whether the different connection is intended.");
            // Each instance is reduced to its most common child bolt label; instances without
            // bolts are left out.
            var minorityBolts = acc.Instances.Where(x => ctx.ChildBolts.TryGetValue(x.Id, out var b) && b.Count > 0)
                .Select(x => (Id: x.Id, Bolt: ctx.ChildBolts[x.Id].GroupBy(b => b).OrderByDescending(g => g.Count()).First().Key)).ToList();
            // Uses the shared skip set, so an id set already reported for its component type is
            // not reported again here.
            Minority(ctx, "boltMinorityInRule", minorityBolts, x => x.Bolt, x => x.Id,
                (m, n, mode, modeCount, t) => $"{n} of {t} connected joints of {pair} use {m} bolts; {modeCount} use {mode}. Check whether that is intended.", skipIfReported: ctx.ReportedBoltMinorities);
            // Needs at least three joints with a component, making up 70% or more of the pair's
            // joints. Example: 9 with and 2 without gives 9 ≥ 7.7, reported; 2 with and 1 without
            // is below the minimum of three.
            if (rule.WithoutComponent > 0 && total >= 3 && total >= 0.7 * (total + rule.WithoutComponent))
            {
                // The rule's components are already sorted by count, so the first is the most
                // used.
                var typical = rule.Components.FirstOrDefault();
                ctx.Find("jointWithoutComponent", $"{rule.WithoutComponent} joint(s) of {pair} have no connection component, while {total} other joint(s) of that pair use one"
                    + (typical == null ? string.Empty : $" (mostly {DesignRules.ComponentLabel(typical.Name, typical.Number)})")
                    + ". Not yet detailed, or connected another way (welded by hand, plates and bolts without a component)?",
                    acc.Without.SelectMany(w => new[] { w.Secondary, w.Primary }), rule.WithoutComponent);
            }
        }

        static UdasSection BuildUdas(Ctx ctx)
        {
            // Each sample maps UDA names to values for one sampled part.
            var samples = ctx.Input.UdaSamples;
            // PartsInScope is the raw part count, while the shares below are taken over the
            // sampled parts only.
            var u = new UdasSection { PartsSampled = samples.Count, PartsInScope = ctx.Input.Parts.Count, PartsWithAny = samples.Count(s => s.Count > 0) };
            // Blank values do not count as filled. The most filled names come first, capped at
            // MaxSharedAttributes.
            foreach (var g in samples.SelectMany(s => s).Where(kv => kv.Value.Trim().Length > 0)
                .GroupBy(kv => kv.Key, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Take(MaxSharedAttributes))
                u.Filled.Add(new UdaUse
                {
                    Name = g.Key, Parts = g.Count(), Share = samples.Count == 0 ? 0 : DesignRules.Round((double)g.Count() / samples.Count, 3),
                    Samples = g.Select(kv => kv.Value.Trim()).Distinct(StringComparer.Ordinal).Take(5).Select(v => v.Length > MaxSharedAttributes ? v.Substring(0, MaxSharedAttributes) + "..." : v).ToList(),
                });
            // Notes the input recorded for the udas section are copied through.
            if (ctx.Input.Notes.TryGetValue(Udas, out var un)) u.Notes.AddRange(un);
            return u;
        }

        /// <summary>
        /// sections is the requested set. It gates the member and plate checks; the name and class
        /// checks always run.
        /// </summary>
        static void PartFindings(Ctx ctx, ISet<string> sections)
        {
            // Uses the deduplicated parts, so a repeated id is checked once.
            var all = ctx.Parts.Values.ToList();

            if (sections.Contains(Members))
            {
                // Groups non-plates by role and squashed profile and checks only groups of at
                // least 5 for a material minority.
                foreach (var pieces in all.Where(p => ctx.Roles[p.Id] != "plate").GroupBy(p => (ctx.Roles[p.Id], DesignRules.Squash(p.Profile).ToUpperInvariant())).Where(g => g.Count() >= 5))
                {
                    var list = pieces.ToList();
                    var profile = list[0].Profile.Trim();
                    // A blank material is written as "without a material".
                    Minority(ctx, "materialMinority", list, p => p.Material.Trim(), p => p.Id,
                        (m, n, mode, modeCount, t) => $"{n} of {t} {profile} {DesignRules.Plural(pieces.Key.Item1, t)} {(n == 1 ? "is" : "are")} {(m.Length == 0 ? "without a material" : m)} while {modeCount} are {mode}. Check whether that is intended.");
                }

                // A column, beam or brace profile used once or twice among many members of that role.
                foreach (var role in all.GroupBy(p => ctx.Roles[p.Id]).Where(g => (g.Key == "column" || g.Key == "beam" || g.Key == "brace") && g.Count() >= 20))
                {
                    // A profile used once or twice and by under 3% of the role. Once needs at
                    // least 34 members of the role, since 1 < 0.03 × n; twice needs at least 67.
                    foreach (var pg in role.GroupBy(p => DesignRules.Squash(p.Profile).ToUpperInvariant()).Where(pg => pg.Count() <= 2 && pg.Count() < 0.03 * role.Count()))
                        ctx.Find("rareProfileForRole", $"{DesignRules.Capital(role.Key)} profile {pg.First().Profile.Trim()} is used {(pg.Count() == 1 ? "once" : "twice")} among {role.Count()} {DesignRules.Plural(role.Key, role.Count())}. Intended, or a leftover from an edit?", pg.Select(p => p.Id), pg.Count());
                }
            }

            if (sections.Contains(Plates))
            {
                // A plate thickness no other plate has.
                var plates = all.Where(p => ctx.Roles[p.Id] == "plate").ToList();
                // Only with at least 20 plates, and only for thicknesses that exactly one plate
                // has.
                if (plates.Count >= 20)
                    foreach (var t in plates.Where(t => DesignRules.PlateThickness(t) != null).GroupBy(t => DesignRules.PlateThickness(t)!.Value).Where(g => g.Count() == 1))
                    {
                        // The single plate in a group of one.
                        var p = t.First();
                        ctx.Find("plateThicknessUsedOnce", $"Plate thickness {DesignRules.F(t.Key)} mm is used by one plate only ({(p.Name.Trim().Length > 0 ? $"'{p.Name.Trim()}', " : string.Empty)}id {p.Id}) among {plates.Count} plates. Intended, or should it match the other plates?", new[] { p.Id }, 1);
                    }
            }

            // Parts without a name or class, one finding each.
            var noName = all.Where(p => p.Name.Trim().Length == 0).Select(p => p.Id).ToList();
            // One finding lists every unnamed part. Ctx.Find stores at most 50 ids, but the count
            // covers them all.
            if (noName.Count > 0) ctx.Find("missingName", $"{noName.Count} part(s) have no name. Drawings and reports list them unnamed: name them, or check that they are needed.", noName, noName.Count);
            var noClass = all.Where(p => p.Class.Trim().Length == 0).Select(p => p.Id).ToList();
            // Blank or whitespace-only classes count as missing, just as with names.
            if (noClass.Count > 0) ctx.Find("missingClass", $"{noClass.Count} part(s) have no class. Filters and colouring by class miss them: give them the class of similar parts.", noClass, noClass.Count);
        }

        /// <summary>Shortens a design profile to a handful of sentences a human can read, in the same order as the full summary.</summary>
        public static List<string> SummarizeProfile(DesignProfile profile) => Summarize(profile, new Ctx(new LearnInput(), new HashSet<string>(StringComparer.Ordinal)));

        /// <summary>Moves rods and cladding out of the column, beam and brace roles of a profile learned before they had roles of their own.</summary>
        public static void RefineRoles(DesignProfile profile)
        {
            // Nothing is done without a members section. RolesRefined also makes a second call do
            // nothing.
            var members = profile.Members;
            if (members == null || members.RolesRefined) return;
            var moved = new Dictionary<string, List<ProfileStats>>(StringComparer.Ordinal);
            // Only the column, beam, brace and polybeam roles are searched.
            foreach (var role in members.Roles.Where(r => r.Role == "column" || r.Role == "beam" || r.Role == "brace" || r.Role == "polybeam"))
            {
                var staying = new List<ProfileStats>();
                foreach (var ps in role.Profiles)
                {
                    var material = ps.Materials.FirstOrDefault()?.Value ?? string.Empty;
                    var synthetic = new LearnPart { Kind = role.Role == "polybeam" ? "PolyBeam" : "Beam", Profile = ps.Profile, Material = material, MaterialType = TeklaMcpServer.Structure.SummaryRoles.GuessMaterialType(material), Name = ps.Names.FirstOrDefault()?.Value ?? string.Empty, Class = ps.Classes.FirstOrDefault()?.Value ?? string.Empty, Height = ps.HeightMm };
                    var refined = PartRoles.Refine(role.Role, synthetic);
                    // Only rod and cladding results move a profile. Any other result leaves it in
                    // place.
                    if (refined is "rod" or "cladding")
                    {
                        if (!moved.TryGetValue(refined, out var l)) moved[refined] = l = new List<ProfileStats>();
                        // A moving profile is added to both moved and staying. staying is then
                        // removed from the source role.
                        l.Add(ps); staying.Add(ps);
                    }
                }
                if (staying.Count > 0)
                {
                    // The moved entries are removed by reference, and the role's totals are
                    // recomputed.
                    role.Profiles = role.Profiles.Except(staying).ToList();
                    ReSum(role);
                }
            }
            foreach (var kv in moved)
            {
                // A destination role that is missing is created empty and filled below.
                var dst = members.Roles.FirstOrDefault(r => r.Role == kv.Key);
                if (dst == null)
                {
                    dst = new RoleStats { Role = kv.Key };
                    members.Roles.Add(dst);
                }
                foreach (var ps in kv.Value)
                {
                    // The same profile moved from two roles is merged into one entry.
                    var existing = dst.Profiles.FirstOrDefault(p => DesignRules.SameProfile(p.Profile, ps.Profile));
                    // Without a matching profile the entry is moved as it is.
                    if (existing == null) dst.Profiles.Add(ps);
                    else
                    {
                        // When merging, count and length add up. Weight stays known only if both
                        // sides had one. The maximum length is kept, and example ids are joined up
                        // to MaxExampleIds.
                        existing.Count += ps.Count;
                        existing.TotalLengthM = DesignRules.Round(existing.TotalLengthM + ps.TotalLengthM, 2);
                        existing.TotalWeightKg = existing.TotalWeightKg is { } a && ps.TotalWeightKg is { } b ? a + b : (double?)null;
                        existing.MaxLengthMm = Math.Max(existing.MaxLengthMm ?? 0, ps.MaxLengthMm ?? 0) is > 0 and var m ? m : (double?)null;
                        existing.ExampleIds = existing.ExampleIds.Concat(ps.ExampleIds).Distinct().Take(MaxExampleIds).ToList();
                    }
                }
                (dst.Profiles, _) = RankProfiles(dst.Profiles);
                // The destination totals are recomputed after ranking.
                ReSum(dst);
            }
            // Roles emptied by the move are dropped, and the rest are reordered by PartRoles.Rank,
            // then count.
            members.Roles = members.Roles.Where(r => r.Profiles.Count > 0 || r.Count > 0)
                .OrderBy(r => PartRoles.Rank(r.Role)).ThenByDescending(r => r.Count).ToList();
            if (moved.Count > 0)
                members.Notes.Add("Learned before rods and cladding had their own roles: "
                    + string.Join(" and ", moved.Select(kv => $"{kv.Value.Sum(p => p.Count)} {PartRoles.Plural(kv.Key, 2)}"))
                    + " were moved out of the column, beam and brace roles by their profile statistics when this profile was read. Learn the model again for exact roles.");
            // Set even when nothing moved, so this check is not repeated.
            members.RolesRefined = true;
        }

        /// <summary>
        /// Gathers the components, instances and unjoined joints of one connection rule until
        /// BuildRules completes it.
        /// </summary>
        sealed class RuleAcc
        {
            public RuleAcc(string pr, string pp, string sr, string sp)
            {
                // The rule shows the trimmed profile text of the first pair seen for its key.
                Rule = new ConnectionRule { PrimaryRole = pr, PrimaryProfile = pp, SecondaryRole = sr, SecondaryProfile = sp };
                Components = new Dictionary<string, (RuleComponent, List<int>)>(StringComparer.Ordinal);
                Instances = new List<(int, string)>();
                Without = new List<(int, int)>();
            }
            public ConnectionRule Rule { get; }
            /// <summary>
            /// Per component key: the rule's entry for that type and the ids of its instances in
            /// this rule.
            /// </summary>
            public Dictionary<string, (RuleComponent Named, List<int> Ids)> Components { get; }
            /// <summary>
            /// One entry per joint a component joins, with its label, for the minority tests.
            /// </summary>
            public List<(int Id, string Component)> Instances { get; }
            /// <summary>
            /// Joints from the geometry that no component joins.
            /// </summary>
            public List<(int Primary, int Secondary)> Without { get; }
        }

        /// <summary>Recomputes a role's count, totals, materials, classes and names from its profiles, after a move between roles.</summary>
        internal static void ReSum(RoleStats role)
        {
            // Count, totals and value lists are all derived from the profiles, so they stay
            // consistent after profiles move.
            role.Count = role.Profiles.Sum(p => p.Count);
            role.TotalLengthM = DesignRules.Round(role.Profiles.Sum(p => p.TotalLengthM), 1);
            // The weight is null when there are no profiles or any profile lacks one.
            role.TotalWeightKg = role.Profiles.Count > 0 && role.Profiles.All(p => p.TotalWeightKg != null)
                ? DesignRules.Round(role.Profiles.Sum(p => p.TotalWeightKg!.Value), 0) : null;
            // Built only from each profile's own listed values.
            role.Materials = MergeCounts(role.Profiles.Select(p => p.Materials));
            role.Classes = MergeCounts(role.Profiles.Select(p => p.Classes));
            role.Names = MergeCounts(role.Profiles.Select(p => p.Names));
        }

        /// <summary>
        /// Adds up the counts of equal values across lists and keeps the top 20, ties by ordinal
        /// value.
        /// </summary>
        internal static List<ValueCount> MergeCounts(IEnumerable<List<ValueCount>> lists) =>
            lists.SelectMany(l => l).GroupBy(v => v.Value, StringComparer.Ordinal)
                .Select(g => new ValueCount { Value = g.Key, Count = g.Sum(v => v.Count) })
                .OrderByDescending(v => v.Count).ThenBy(v => v.Value, StringComparer.Ordinal).Take(20).ToList();

        static List<string> Summarize(DesignProfile profile, Ctx ctx)
        {
            // Sentences are added in a fixed order: roles, plates, bolts, welds, connections,
            // grids, levels, assemblies, UDAs, findings. Sections that are missing or empty are
            // skipped.
            var s = new List<string>();
            var members = profile.Members;
            // One line per role found, with its three top profiles. Only roles in this list, plus
            // rods and cladding below, get a role line.
            foreach (var role in new[] { "column", "beam", "brace" }.Concat(LearnRoles.NamedRoles).Concat(new[] { "polybeam", "panel", "footing", "slab" }))
            {
                var r = members?.Roles.FirstOrDefault(x => x.Role == role);
                if (r != null) s.Add(RoleLine(r, 3, DesignRules.Capital(DesignRules.Plural(role, 2))));
            }
            // rods and cladding share one line.
            var small = new[] { "rod", "cladding" }.Select(role => members?.Roles.FirstOrDefault(x => x.Role == role))
                .Where(r => r != null).Cast<RoleStats>().ToList();
            // Rods and cladding each list their two top profiles, joined into one sentence.
            if (small.Count > 0) s.Add(string.Join(" ", small.Select(r => RoleLine(r, 2, r.Role == "rod" ? RodHeading(r) : "Cladding modelled as members"))));

            var plates = profile.Plates;
            // The four most common thicknesses and the two top materials.
            if (plates is { Count: > 0 })
            {
                var th = string.Join(", ", plates.Thicknesses.Take(4).Select(t => $"{DesignRules.F(t.Value)} mm ({t.Count})"));
                var mat = string.Join(", ", plates.Materials.Take(2).Select(m => m.Value));
                s.Add($"Plates: {plates.Count}; {th}" + (mat.Length > 0 ? $"; {mat}." : "."));
            }

            var bolts = profile.Bolts;
            // Lists the three leading standard and size pairs with their group counts.
            if (bolts is { Groups: > 0 })
            {
                var primary = string.Join(", ", bolts.Assemblies.Take(3).Select(a => $"{DesignRules.BoltLabel(a.Size, a.Standard)} ({a.Groups})"));
                var tol = bolts.Tolerances.FirstOrDefault();
                // Mostly site or shop at 80% of groups. Example: 9 site of 10 gives "mostly site";
                // 6 and 4 are given as numbers.
                var est = bolts.Site >= 0.8 * bolts.Groups ? "mostly site" : bolts.Shop >= 0.8 * bolts.Groups ? "mostly shop" : $"{bolts.Site} site, {bolts.Shop} shop";
                s.Add($"Bolt groups: {primary}" + (tol == null ? string.Empty : $"; tolerance {DesignRules.F(tol.Value)} mm") + $"; {est}.");
            }

            var welds = profile.Welds;
            if (welds is { Count: > 0 })
            {
                // Rounded to the nearest whole percent.
                int shopPct = (int)Math.Round(100.0 * welds.Shop / welds.Count);
                // When the sizes say nothing, the weld types are listed without sizes, with the reason.
                var note = welds.SizeNote ?? WeldSizeNote(welds);
                if (note != null)
                {
                    var kinds = string.Join(", ", welds.Types.Take(3).Select(t => $"{t.Value.ToLowerInvariant()} ({t.Count})"));
                    s.Add($"Welds: {kinds}; {shopPct}% shop. {note}");
                }
                else
                {
                    // Values ending in ")" are the "(size not set)" entries, so "mm" is added only
                    // to real sizes.
                    var kinds = string.Join(", ", welds.TypeAndSize.Take(3).Select(t => t.Value.EndsWith(")", StringComparison.Ordinal) ? $"{t.Value.ToLowerInvariant()} ({t.Count})" : $"{t.Value.ToLowerInvariant()} mm ({t.Count})"));
                    s.Add($"Welds: {kinds}; {shopPct}% shop.");
                }
            }

            // The three leading connection rules, else the most-used components.
            if (profile.ConnectionRules is { } rc)
            {
                // Only rules with a secondary and at least one component are used, ranked by
                // RankRules, three at most.
                foreach (var rule in RankRules(rc.Rules.Where(r => r.SecondaryRole.Length > 0 && r.Components.Count > 0), members).Take(3))
                {
                    // The rule's components are sorted by count, so this is the most used one.
                    var component = rule.Components[0];
                    var comp = $"{DesignRules.ComponentLabel(component.Name, component.Number)} ({component.Count})";
                    var extras = new List<string>();
                    if (component.PlateThickness is double t) extras.Add($"{DesignRules.F(t)} mm plate");
                    if (component.Bolts is string bo) extras.Add(bo);
                    s.Add($"{DesignRules.Capital(rule.PrimaryRole)} {rule.PrimaryProfile} - {rule.SecondaryRole} {rule.SecondaryProfile}: {comp}{(extras.Count > 0 ? ", " + string.Join(", ", extras) : string.Empty)}"
                        + (rule.Components.Count > 1 ? $"; also {string.Join(", ", rule.Components.Skip(1).Take(2).Select(c => $"{DesignRules.ComponentLabel(c.Name, c.Number)} ({c.Count})"))}" : string.Empty)
                        + (rule.WithoutComponent > 0 ? $"; {rule.WithoutComponent} without a component." : "."));
                }
                // Added only when the geometry found joints.
                if (rc.JointsFound > 0) s.Add($"Member joints: {rc.JointsFound} found, {rc.JointsWithoutComponent} without a connection component.");
            }
            else if (profile.Components is { Count: > 0 } cs)
                s.Add("Components: " + string.Join(", ", cs.Types.Take(4).Select(t => $"{DesignRules.ComponentLabel(t.Name, t.Number)} ({t.Count})")) + ".");

            var grids = profile.Grids;
            // A line only when at least one grid exists; it gives the three most common spacings.
            if (grids is { Grids: { Count: > 0 } })
            {
                var s5 = string.Join(", ", grids.Spacings.Take(3).Select(g => DesignRules.F(g.Value)));
                s.Add($"Grids: {grids.Grids.Count}" + (s5.Length > 0 ? $"; common spacings {s5} mm." : "."));
            }
            var levels = profile.Levels;
            // Needs at least two levels, since one level has no storey height.
            if (levels is { Levels: { Count: > 1 } })
            {
                var s15 = string.Join(", ", levels.StoreyHeights.Take(3).Select(h => DesignRules.F(h.Value)));
                s.Add($"Levels: {levels.Levels.Count}" + (s15.Length > 0 ? $"; storey heights {s15} mm." : "."));
            }
            var assemblies = profile.Assemblies;
            // The first entries of Longest and Heaviest are the largest, with the weight rounded
            // to whole kg.
            if (assemblies is { Count: > 0 })
            {
                var longest = assemblies.Longest.FirstOrDefault();
                var heaviest = assemblies.Heaviest.FirstOrDefault();
                s.Add($"Assemblies: {assemblies.Count}" + (longest == null ? string.Empty : $"; longest {DesignRules.Length(longest.LengthMm)} ({longest.Mark})") + (heaviest == null ? string.Empty : $"; heaviest {DesignRules.F(DesignRules.Round(heaviest.WeightKg, 0))} kg ({heaviest.Mark})") + ".");
            }

            var udas = profile.Udas;
            // Only UDAs filled on at least 5% of sampled parts are shown, four at most. Example: a
            // share of 0.125 gives 13%.
            if (udas != null && udas.Filled.Any(u => u.Share >= 0.05))
                s.Add("UDAs filled: " + string.Join(", ", udas.Filled.Where(u => u.Share >= 0.05).Take(4).Select(u => $"{u.Name} ({(int)Math.Round(u.Share * 100)}%)")) + ".");

            // Sums FindingCounts, so findings past the per-kind listing cap still count.
            int findings = profile.FindingCounts?.Values.Sum() ?? 0;
            if (findings > 0) s.Add($"{findings} consistency finding(s) to review (objects that break this model's own pattern).");
            // Everything past MaxSummarySentences is dropped from the end.
            return s.Take(MaxSummarySentences).ToList();
        }

        /// <summary>
        /// The rod heading depends on how many of the rods are anchor rods.
        /// </summary>
        static string RodHeading(RoleStats r)
        {
            var anchors = r.Profiles.Sum(p => p.AnchorRods ?? 0);
            if (anchors <= 0) return "Rods and ties";
            // Example: 10 rods with 4 anchor rods gives "Rods and ties (4 of them anchor rods)".
            // 10 of 10 gives the anchor rod heading.
            return anchors < r.Count
                ? $"Rods and ties ({anchors.ToString(CultureInfo.InvariantCulture)} of them anchor rods)"
                : "Anchor rods (modelled as parts, not columns)";
        }

        static string RoleLine(RoleStats r, int take, string heading)
        {
            // The profiles are re-ranked so a stored or moved list is shown in rank order, and the
            // basis decides whether weights are shown.
            var (ranked, basis) = RankProfiles(r.Profiles);
            var listed = string.Join(", ", ranked.Take(take).Select(p =>
            {
                var bits = new List<string> { p.Count.ToString(CultureInfo.InvariantCulture) };
                // Weights from 1000 kg are written in tonnes: 2400 kg gives "2.4 t".
                if (basis == "weight" && p.TotalWeightKg is double w) bits.Add(w >= 1000 ? DesignRules.F(DesignRules.Round(w / 1000, 1)) + " t" : DesignRules.F(DesignRules.Round(w, 0)) + " kg");
                // Only beams show their longest length.
                if (r.Role == "beam" && p.MaxLengthMm is double m2) bits.Add("up to " + DesignRules.Length(m2));
                return $"{p.Profile} ({string.Join(", ", bits)})";
            }));
            // Says how many profiles were left out, for example " and 4 more".
            var more = ranked.Count > take ? $" and {ranked.Count - take} more" : string.Empty;
            var materials = string.Join(", ", r.Materials.Take(2).Select(m => m.Value));
            return $"{heading}: {listed}{more}" + (materials.Length > 0 ? $"; {materials}." : ".");
        }

        internal static IEnumerable<ConnectionRule> RankRules(IEnumerable<ConnectionRule> rules, MembersSection? members)
        {
            // Scores a rule's profile by kg per metre when weight and length are known, else by
            // depth in cm. A profile not found in the role scores 0.
            double Height(string role, string profile)
            {
                var stats = LearnRoles.Entries(members!, role).SelectMany(r => r.Profiles).FirstOrDefault(p => DesignRules.SameProfile(p.Profile, profile));
                return stats is null ? 0
                    : stats.TotalWeightKg is > 0 && stats.TotalLengthM > 0 ? stats.TotalWeightKg!.Value / stats.TotalLengthM   // heaviest per metre first
                    : stats.HeightMm.GetValueOrDefault() / 10;                                                                 // else depth in cm
            }
            // A rule ranks by the smaller PartRoles.Rank of its two roles, in ascending order.
            static double Rank(ConnectionRule r) => Math.Min(PartRoles.Rank(r.PrimaryRole), PartRoles.Rank(r.SecondaryRole));
            // A rule is as heavy as its heavier side.
            double Depth(ConnectionRule r) => Math.Max(Height(r.PrimaryRole, r.PrimaryProfile), Height(r.SecondaryRole, r.SecondaryProfile));
            // Ties go to the rule with more joints.
            return rules.OrderBy(Rank).ThenByDescending(Depth).ThenByDescending(r => r.Joints);
        }


        /// <summary>
        /// Adds value to the list for key, creating the list the first time.
        /// </summary>
        static void Add<T>(Dictionary<int, List<T>> map, int key, T value)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<T>();
            list.Add(value);
        }

        /// <summary>
        /// Rounds while keeping null as null.
        /// </summary>
        static double? R(double? v, int decimals = 0) => v == null ? (double?)null : DesignRules.Round(v.Value, decimals);
        /// <summary>
        /// count marks an empty list, so the 0 from FirstOrDefault becomes null rather than a
        /// length.
        /// </summary>
        static double? RIf(double v, int count) => count == 0 ? (double?)null : DesignRules.Round(v, 0);

        /// <summary>Shared per-model state for the analyses.</summary>
        sealed class Ctx
        {
            /// <summary>
            /// Built once per Build call, and again with an empty input by SummarizeProfile, where
            /// only Summarize uses it.
            /// </summary>
            public Ctx(LearnInput input, ISet<string> sections)
            {
                Input = input;
                Sections = sections;
                // A repeated part id keeps its first occurrence.
                Parts = input.Parts.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
                Roles = new Dictionary<int, string>();
                ChildPlates = new Dictionary<int, List<double>>();
                ChildBolts = new Dictionary<int, List<string>>();
                ChildWelds = new Dictionary<int, List<double>>();
                // Per component key, the most common trimmed name, ties by ordinal name. Every
                // instance of a type then shows under one name in the rules.
                TypeNames = input.Components.GroupBy(c => DesignRules.ComponentKey(c.Name, c.Number), StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.GroupBy(c => c.Name.Trim()).OrderByDescending(n => n.Count()).ThenBy(n => n.Key, StringComparer.Ordinal).First().Key, StringComparer.Ordinal);
                Findings = new List<ConsistencyFinding>();
                FindingCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                // Holds keys made of sorted component ids, shared by the component and rule bolt
                // checks.
                ReportedBoltMinorities = new HashSet<string>(StringComparer.Ordinal);
            }

            public LearnInput Input { get; }
            public ISet<string> Sections { get; }
            public Dictionary<int, LearnPart> Parts { get; }
            public Dictionary<int, string> Roles { get; }
            public Dictionary<int, List<double>> ChildPlates { get; }
            public Dictionary<int, List<string>> ChildBolts { get; }
            public Dictionary<int, List<double>> ChildWelds { get; }
            public Dictionary<string, string> TypeNames { get; }
            public List<ConsistencyFinding> Findings { get; }
            public Dictionary<string, int> FindingCounts { get; }

            /// <summary>The part's role, "other" when it has none.</summary>
            public string Role(int id) => Roles.TryGetValue(id, out var r) ? r : "other";
            /// <summary>
            /// "role profile" for a known part, else "part" and its id.
            /// </summary>
            public string Describe(int id) => Parts.TryGetValue(id, out var p) ? $"{Role(id)} {p.Profile}" : $"part {id.ToString(CultureInfo.InvariantCulture)}";
            /// <summary>Id sets already reported as bolt minorities.</summary>
            public ISet<string> ReportedBoltMinorities { get; }

            /// <summary>Records a finding (examples capped) and counts it regardless of how many are listed.</summary>
            public void Find(string kind, string sentence, IEnumerable<int> ids, int count)
            {
                // The count is raised before the cap check. The 26th and later findings of a kind
                // are counted but not listed.
                FindingCounts[kind] = FindingCounts.TryGetValue(kind, out var c) ? c + 1 : 1;
                if (FindingCounts[kind] > MaxFindingsPerKind) return;
                // Ids are deduplicated and cut to MaxIdsPerFinding. Count keeps the number the
                // caller gave.
                Findings.Add(new ConsistencyFinding { Kind = kind, Sentence = sentence, ObjectIds = ids.Distinct().Take(MaxIdsPerFinding).ToList(), Count = count });
            }
        }
    }
}
