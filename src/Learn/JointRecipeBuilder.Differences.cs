using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    public static partial class JointRecipeBuilder
    {
        /// <summary>The difference lines between a joint and its group's
        /// recipe: another component, parts missing or in excess, other
        /// sizes or relations of the same part, other welds and other
        /// bolt layouts. Empty when the joint is built the way its kind
        /// is built.</summary>
        internal static List<string> Differences(JointRecipe reference, JointRecipe joint)
        {
            var list = new List<string>();
            if (!string.Equals(reference.Component, joint.Component, StringComparison.Ordinal))
                list.Add("made with " + joint.Component + " instead of " + reference.Component);
            // Parts are counted per role key, so two detail entries with the same role, host and
            // thickness add up their counts rather than being compared one by one.
            var have = joint.Details.GroupBy(d => RoleKey(d), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Sum(d => d.Count), StringComparer.Ordinal);
            var want = reference.Details.GroupBy(d => RoleKey(d), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Sum(d => d.Count), StringComparer.Ordinal);
            // A part the others have that this joint does not have, or
            // has fewer of.
            foreach (var pair in want.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // A missing key leaves h at 0, which selects the "no ..." wording below.
                have.TryGetValue(pair.Key, out int h);
                if (h >= pair.Value) continue;
                list.Add(h == 0
                    ? "no " + RoleLabel(pair.Key) + " (usually " + pair.Value + ")"
                    : h + " " + RoleLabel(pair.Key) + " instead of " + pair.Value);
            }
            // A part this joint has that the others do not have, or
            // has more of.
            foreach (var pair in have.OrderBy(p => p.Key, StringComparer.Ordinal).Where(p => !want.ContainsKey(p.Key) || want[p.Key] < p.Value))
            {
                // The filter keeps only keys absent from the recipe or present with a smaller
                // count, so equal counts never reach this loop.
                if (!want.ContainsKey(pair.Key))
                    list.Add(pair.Value + " " + RoleLabel(pair.Key) + " the others do not have");
                else
                    list.Add(pair.Value + " " + RoleLabel(pair.Key) + " instead of " + want[pair.Key]);
            }
            // Sizes of the same part, and else its relation to the
            // other parts.
            foreach (var d in joint.Details.Where(d => d.Size != null || d.Relation != null))
            {
                // Only the first recipe detail with the same key is compared; a size line wins
                // over a relation line for the same part.
                var match = reference.Details.FirstOrDefault(r => RoleKey(r) == RoleKey(d));
                if (match != null && !string.Equals(match.Size, d.Size, StringComparison.Ordinal) && d.Size != null && match.Size != null)
                    list.Add(d.Role + " " + d.Size + " instead of " + match.Size);
                else if (match != null && !string.Equals(match.RelationKey, d.RelationKey, StringComparison.Ordinal) && d.Relation != null)
                    list.Add(d.Role + " " + d.Relation + " (usually " + (match.Relation ?? "elsewhere") + ")");
            }
            // Welds between the same parts: missing, of another type or
            // size, or made at the other work site.
            foreach (var wr in reference.Welds)
            {
                var have2 = joint.Welds.Where(x => x.From == wr.From && x.To == wr.To).ToList();
                if (have2.Count == 0)
                {
                    list.Add("no weld " + wr.From + " to " + wr.To + " (usually " + wr.Type + " " + F(wr.Size) + ")");
                    continue;
                }
                // Sizes are compared after rounding to whole units, so 5.4 and 4.6 both count as 5
                // and match, while 5.4 and 5.6 do not.
                if (!have2.Any(x => x.Type == wr.Type && Math.Round(x.Size) == Math.Round(wr.Size)))
                {
                    // When no weld of the pair matches, the first weld found stands for the joint
                    // in the message.
                    list.Add("weld " + wr.From + " to " + wr.To + " " + have2[0].Type + " " + F(have2[0].Size) + " instead of " + wr.Type + " " + F(wr.Size));
                    continue;
                }
                // The site or shop check runs only when type and size already match, so one weld
                // pair yields at most one line.
                if (!have2.Any(x => x.Shop == wr.Shop))
                    list.Add("weld " + wr.From + " to " + wr.To + " " + (have2[0].Shop ? "shop" : "site") + " instead of " + (wr.Shop ? "shop" : "site"));
            }
            // Bolt layouts of the same parts: the count and arrangement,
            // the size and standard, and the gauges and pitches.
            foreach (var b in reference.Bolts)
            {
                var have2 = joint.Bolts.Where(x => x.Parts == b.Parts).ToList();
                if (have2.Count == 0)
                {
                    list.Add("no bolts " + b.Parts + " (usually " + b.Bolts + " x " + DesignRules.BoltLabel(b.Size, b.Standard) + ")");
                    continue;
                }
                var first = have2[0];
                // Only the first layout between the same parts is compared, even when the joint
                // has several.
                if (first.Bolts != b.Bolts || first.Rows != b.Rows || first.Columns != b.Columns)
                    list.Add(first.Bolts + " bolts (" + first.Rows + " x " + first.Columns + ") " + b.Parts + " instead of " + b.Bolts + " (" + b.Rows + " x " + b.Columns + ")");
                // Bolt size uses a tolerance of 0.01 and the standard is compared
                // case-insensitively; a size or standard difference suppresses the gauge and pitch
                // comparison.
                if (Math.Abs(first.Size - b.Size) > 0.01 || !string.Equals(first.Standard, b.Standard, StringComparison.OrdinalIgnoreCase))
                    list.Add(DesignRules.BoltLabel(first.Size, first.Standard) + " instead of " + DesignRules.BoltLabel(b.Size, b.Standard) + " (" + b.Parts + ")");
                else if (first.Bolts == b.Bolts)
                {
                    // Same number of bolts: the layout is still different
                    // when the gauges or pitches differ.
                    if (!first.Gauge.SequenceEqual(b.Gauge) || !first.Pitch.SequenceEqual(b.Pitch))
                        list.Add("bolt layout " + b.Parts + " gauge " + string.Join("/", first.Gauge.Select(F)) + " pitch " + string.Join("/", first.Pitch.Select(F)) + " instead of gauge " + string.Join("/", b.Gauge.Select(F)) + " pitch " + string.Join("/", b.Pitch.Select(F)));
                }
            }
            // Bolt layouts between parts the recipe never bolts are listed once each, after all
            // recipe layouts.
            foreach (var b in joint.Bolts.Where(b => reference.Bolts.All(x => x.Parts != b.Parts)))
                list.Add("bolts " + b.Parts + " the others do not have (" + b.Bolts + " x " + DesignRules.BoltLabel(b.Size, b.Standard) + ")");
            // A difference found twice, such as two stiffeners of one key each reporting the same
            // size line, is listed once; first-seen order is kept.
            return list.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>The notes left when the time budget ran out while
        /// the joints were read: what was read, and the scan's own
        /// time notes.</summary>
        public static List<string> BudgetNotes(JointScan scan)
        {
            var notes = new List<string>();
            notes.Add("joints: the time budget ran out inside this section: "
                + scan.JointsFound.ToString(CultureInfo.InvariantCulture) + " joint(s) found, "
                + scan.JointsAnalysed.ToString(CultureInfo.InvariantCulture) + " chosen for analysis, "
                + scan.Members.Count.ToString(CultureInfo.InvariantCulture) + " member(s) measured, "
                + scan.Details.Count.ToString(CultureInfo.InvariantCulture) + " detail part(s) and "
                + scan.Bolts.Count.ToString(CultureInfo.InvariantCulture) + " bolt layout(s) read; the recipes describe only what was read. Raise timeBudgetSeconds, or learn a part of the model (gridBox, phases).");
            // Only the scan notes that begin with the time-ran-out text are carried over, each
            // tagged with the section name.
            notes.AddRange(scan.Notes.Where(n => n.StartsWith(TimeRanOut, StringComparison.Ordinal)).Select(n => "joints: " + n));
            return notes;
        }

        /// <summary>The summary lines of the joint profile: at most two
        /// recipes, the group lines, the most frequent member pattern
        /// and the count line; at most six lines.</summary>
        public static List<string> SummaryLines(DesignProfile profile)
        {
            var lines = new List<string>();
            var section = profile.JointRecipes;
            if (section == null) return lines;
            // Recipes seen at least twice and with plates or bolts qualify; those with a secondary
            // member come first, then the most frequent, and at most two are kept.
            foreach (var r in section.Recipes.Where(r => r.Count >= 2 && (r.Details.Count > 0 || r.Bolts.Count > 0)).OrderByDescending(r => r.SecondaryRole.Length > 0).ThenByDescending(r => r.Count).ToList().Take(2))
            {
                string main = JointLabel(r.JointType, r.PrimaryRole, r.PrimaryProfile, r.SecondaryRole, r.SecondaryProfile);
                string plates = string.Join(
                    " + ",
                    r.Details.GroupBy(d => (d.Role, d.On, d.Thickness)).Take(4).Select(
                        g => {
                            // Web stiffeners say which beam flanges they
                            // sit at, and whether they come in pairs.
                            int count = g.Sum(d => d.Count);
                            // A null relation counts as an empty side, so a stiffener set with any
                            // unplaced member matches none of the flange patterns and gets no
                            // placement text.
                            var sides = new HashSet<string>(g.Select(d => d.RelationKey ?? string.Empty), StringComparer.Ordinal);
                            string where = g.Key.Role != "web stiffener" ? string.Empty
                                : sides.SetEquals(new[] { "top", "bottom" }) ? (g.All(d => d.Arrangement?.StartsWith("pair", StringComparison.Ordinal) == true) ? " (pairs at both beam flanges)" : " (at both beam flanges)")
                                : sides.SetEquals(new[] { "top" }) ? " (at the beam's top flange)"
                                : sides.SetEquals(new[] { "bottom" }) ? " (at the beam's bottom flange)"
                                : string.Empty;
                            return (count > 1 ? count + " " : string.Empty)
                                + g.Key.Role
                                + (g.Key.Item3 is double th ? " " + F(th) : string.Empty)
                                + where;
                        }));
                string bolts = DesignRules.BoltsText(r.Bolts, 2, " x ");
                var kindOfWeld = r.Welds.FirstOrDefault();
                // Only the recipe's first weld is named; a component name starting with "none" is
                // shown as built by hand.
                lines.Add($"Joint {main} ({r.Count} of {r.GroupJoints}): {(r.Component.StartsWith("none", StringComparison.Ordinal) ? "by hand" : r.Component)}" + (plates.Length > 0 ? ", " + plates : string.Empty) + (bolts.Length > 0 ? ", " + bolts : string.Empty) + (kindOfWeld == null ? string.Empty : ", " + kindOfWeld.Type + " " + F(kindOfWeld.Size) + " " + (kindOfWeld.Shop ? "shop" : "site")) + ".");
            }
            lines.AddRange(JointGroupBuilder.SummaryLines(section, 2));
            var patterns = profile.MemberPatterns;
            // The most frequent member pattern seen at least twice is used, unless its typical
            // outcome is "nothing"; ties keep the first in list order.
            var pat = patterns == null ? null : patterns.Patterns.Where(p => p.Events >= 2 && p.Typical != "nothing").OrderByDescending(p => p.Events).FirstOrDefault();
            if (pat != null) lines.Add(pat.Rule);
            int recipeDeviations = profile.FindingCounts != null && profile.FindingCounts.TryGetValue(RecipeDeviationKind, out var n) ? n : 0;
            bool timeRanOut = section.Notes.Any(x => x.StartsWith(TimeRanOut, StringComparison.Ordinal));
            // The chosen count is shown only when it is set and differs from the analysed count.
            string chosen = section.JointsChosen is int positive && positive != section.JointsAnalysed ? $"{positive} chosen, " : string.Empty;
            lines.Add($"Joints: {section.JointsFound} found, {chosen}{section.JointsAnalysed} analysed into {section.RecipeCount} recipe(s)" + (recipeDeviations > 0 ? $"; {recipeDeviations} {(recipeDeviations == 1 ? "differs" : "differ")} from the usual recipe of its kind" : string.Empty) + (timeRanOut ? "; the time budget ran out while the joints were read, so only part of them was analysed." : "."));
            // Recipe lines come first, so with two recipes, many group lines and the count line,
            // the cap of six drops the pattern and count lines before the recipe lines.
            return lines.Take(6).ToList();
        }

        /// <summary>
        /// Inserts the joint lines into an existing summary, before the
        /// grid, level, assembly, UDA and finding lines, and keeps at
        /// most <paramref name="max"/> lines.
        /// </summary>
        public static List<string> MergeSummary(IReadOnlyList<string> existing, IReadOnlyList<string> joints, int max)
        {
            var lines = existing.ToList();
            if (joints.Count == 0) return lines.Take(max).ToList();
            // Joint lines go before the first of these lines; with none present they are appended
            // at the end.
            int insertAt = lines.FindIndex(l => Learn.JointRecipeBuilder.Starts(l, "Grids:") || Learn.JointRecipeBuilder.Starts(l, "Levels:") || Learn.JointRecipeBuilder.Starts(l, "Assemblies:") || Learn.JointRecipeBuilder.Starts(l, "UDAs filled:") || l.Contains("consistency finding"));
            lines.InsertRange(insertAt < 0 ? lines.Count : insertAt, joints);
            if (lines.Count > max)
            {
                int gridsAt = lines.FindIndex(l => Learn.JointRecipeBuilder.Starts(l, "Grids:"));
                int levelsAt = lines.FindIndex(l => Starts(l, "Levels:"));
                if (gridsAt >= 0 && levelsAt >= 0)
                {
                    // Merging grids and levels frees one line: "Grids: A-F." and "Levels: 3."
                    // become "Grids: A-F; levels: 3.". It assumes the levels line is not empty.
                    lines[gridsAt] = lines[gridsAt].TrimEnd('.') + "; " + char.ToLowerInvariant(lines[levelsAt][0]) + lines[levelsAt].Substring(1);
                    // Removing by the index found before the merge assumes the merge did not move
                    // the levels line, which holds because only its content on the grids line
                    // changed.
                    lines.RemoveAt(levelsAt);
                }
            }
            // when it still does not fit, these lines drop in this order;
            // the joint lines drop last
            foreach (string prefix in new[] { "UDAs filled:", "Member joints:", "Assemblies:", "Grids:", "Levels:" })
            {
                if (lines.Count <= max) break;
                int i = lines.FindIndex(l => Starts(l, prefix));
                if (i >= 0) lines.RemoveAt(i);
            }
            // Joint lines are removed from the last one back, so the first recipe line survives
            // longest; Remove drops the first equal line, which may be an existing line with the
            // same text.
            for (int i = joints.Count - 1; i >= 0 && lines.Count > max; i--) lines.Remove(joints[i]);
            // The final Take is a guard when removing every droppable line and joint line still
            // leaves too many.
            return lines.Take(max).ToList();
        }

        internal static string F(double v)
        {
            // At most one decimal with a dot in every culture, so 12.25 prints as "12.2" or "12.3"
            // by rounding and 8.0 as "8"; this text feeds role keys, so equal keys need equal
            // formatting.
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>The main plate kinds of a connection.</summary>
        private static readonly string[] MainPlateRoles =
            {
                "end plate", "fin plate", "base plate", "cap plate",
                "flange splice plate (outer)", "flange splice plate (inner)", "web splice plate",
                "gusset", "side plate", "seat plate", "cleat"
            };

        /// <summary>Adds a component's id to the joint's component ids,
        /// once.</summary>
        internal static void Add(JointWork w, LearnComponent c)
        {
            // Ids are kept unique in insertion order; the Contains check is linear in the list
            // length.
            if (!w.ComponentIds.Contains(c.Id)) w.ComponentIds.Add(c.Id);
        }

        /// <summary>The key of a detail part: role, the part it is on
        /// and thickness ("-" when unknown).</summary>
        internal static string RoleKey(RecipeDetail d)
        {
            // Thickness goes through F, so thicknesses that round to the same tenth share a key,
            // for example 9.96 and 10.04 both give "10".
            return string.Concat(d.Role, "|", d.On, "|", d.Thickness is double t ? F(t) : "-");
        }

        /// <summary>The readable form of a <see cref="RoleKey"/>.</summary>
        internal static string RoleLabel(string key)
        {
            var parts = key.Split('|');
            // The key must hold three fields split by '|'; a role or host containing '|' shifts
            // the fields.
            return parts[0] + (parts[2] == "-" ? string.Empty : " " + parts[2]) + " on the " + parts[1];
        }

        internal static bool Starts(string line, string prefix)
        {
            return line.StartsWith(prefix, StringComparison.Ordinal);
        }
    }
}
