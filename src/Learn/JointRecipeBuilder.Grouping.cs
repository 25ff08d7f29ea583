/*
 * Builds the joint-recipe section from the analysed joint works and reports joints that stray from
 * their group's usual recipe. Group gathers works that share a signature into recipes and measures
 * each against the joints with the same pair key. It then tallies joint totals and read times and
 * adds explanatory notes, writing a left-out note into ctx.Scan.Notes before copying those notes
 * across. Deviations looks at each pair-key group of at least three joints. Where one signature
 * clearly dominates, it reports every other joint whose differences from that signature are
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Learn;

/// <summary>
/// Turns the scanned members and details (<see cref="JointRecipeContext"/>) into the model's joint recipes:
/// the joints of the structure, grouped by what their detail parts are.
/// </summary>
public static partial class JointRecipeBuilder
{
    /// <summary>
    /// Reads ctx.Works and ctx.Scan and returns a new section; its only side effect is a possible
    /// extra note in ctx.Scan.Notes.
    /// </summary>
    private static JointRecipesSection Group(JointRecipeContext ctx)
    {
        var section = new JointRecipesSection();
        // Works without an Instance are left out of recipes, shares and examples, and appear only
        // in the joint totals and type counts.
        var analysed = ctx.Works.Where(w => w.Instance != null).ToList();
        // Maps each pair key to the number of analysed joints carrying it; this is the denominator
        // of each recipe's Share.
        var groupCount = analysed.GroupBy(PairKey, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var recipes = new List<JointRecipe>();
        foreach (var g in analysed.GroupBy(w => w.Instance.Signature, StringComparer.Ordinal))
        {
            // Ordering by primary id, then secondary id (0 when there is no secondary), fixes
            // which instance is copied and which examples are listed.
            var members = g.OrderBy(w => w.P.Id).ThenBy(w => w.S?.Id ?? 0).ToList();
            var recipe = JointRecipe.Copy(members[0].Instance);
            recipe.Count = members.Count;
            // Looks up the group size by the pair key of the first member only.
            recipe.GroupJoints = groupCount[PairKey(members[0])];
            // For example, 6 joints with this signature out of 8 with the same pair key give a
            // Share of 0.75.
            recipe.Share = DesignRules.Round((double)recipe.Count / recipe.GroupJoints, 2);
            recipe.Examples = members.Take(5).Select(w => new RecipeExample
            {
                PrimaryId = w.P.Id,
                SecondaryId = w.S?.Id,
                ComponentId = w.ComponentIds.Count > 0 ? w.ComponentIds[0] : (int?)null,
                DetailIds = w.DetailIds.OrderBy(i => i).Take(MaxDetailIdsPerExample).ToList(),
                Level = w.Level,
            }).ToList();
            // Each variation key lists its values by falling count, ties broken by ordinal text,
            // and keys with a single value are dropped. The output is at most 8 keys with up to 4
            // values each, such as "k: a (3), b (1)".
            recipe.Variations = members
                .SelectMany(w => w.VariationItems)
                .GroupBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(k => (Key: k.Key, Values: k.GroupBy(kv => kv.Value, StringComparer.Ordinal).OrderByDescending(v => v.Count())
                    .ThenBy(v => v.Key, StringComparer.Ordinal).ToList()))
                .Where(k => k.Values.Count > 1)
                .OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => k.Key + ": " + string.Join(", ", k.Values.Take(4).Select(v => $"{v.Key} ({v.Count()})")))
                .Take(8).ToList();
            recipes.Add(recipe);
        }
        section.RecipeCount = recipes.Count;
        // RecipeCount keeps the total before the list is sorted by size and cut to MaxRecipes.
        section.Recipes = recipes.OrderByDescending(r => r.Count).ThenBy(r => r.Signature, StringComparer.Ordinal).Take(MaxRecipes).ToList();
        section.JointsFound = ctx.Scan.Joints.Count;
        section.JointsChosen = ctx.Scan.Joints.Count(j => j.Analysed);
        section.JointsAnalysed = analysed.Count;
        // For example, 120 joints found with 30 analysed gives 90 counted.
        section.JointsCounted = section.JointsFound - section.JointsAnalysed;
        // A joint is counted by type whether or not it was analysed.
        var analysedJoints = new HashSet<ScanJoint>(analysed.Select(w => w.Joint));
        // Analysed joints contribute their work's Type, and every other scanned joint contributes
        // its scan Type, so each joint is counted once.
        section.JointsByType = DesignRules.Counts(
            analysed.Select(w => w.Type).Concat(ctx.Scan.Joints.Where(j => !analysedJoints.Contains(j)).Select(j => j.Type)), 40, true);
        // The per-joint time uses only the members, details and bolts reads, with a missing entry
        // taken as 0. ReadSeconds sums every recorded read.
        var readSeconds = new[] { "members", "details", "bolts" }.Sum(s => ctx.Scan.Seconds.TryGetValue(s, out var v) ? v : 0.0);
        section.ReadSeconds = DesignRules.Round(ctx.Scan.Seconds.Values.Sum(), 2);
        // The time per joint is null when nothing was analysed, which avoids a division by zero.
        section.MsPerJoint = analysed.Count > 0 ? DesignRules.Round(readSeconds * 1000.0 / analysed.Count, 2) : (double?)null;
        section.Notes.Add("A joint is a member end at another member (reference lines and section sizes, as "
            + "connectionRules), two member ends at each other (splices, corners), a member end at nothing (column base, "
            + "column top, free beam end), or a component the reference lines do not explain. Its detail parts are the "
            + "plates, flats and angles of either member's assembly (or loose, or a component's children) within "
            + "max(member depth) + 300 mm of the joint and welded or bolted to a member or to each other; each part goes to the nearest "
            + "joint of the members it is fixed to, counted joints included, and to both of two joints equally near (a "
            + "stiffener pair serving beams on both flanges).");
        section.Notes.Add($"Analysed at most {ctx.Scan.CapPerGroup} joints per group (type, roles, profiles) and "
            + $"{ctx.Scan.CapTotal} in all, spread evenly over " + "each group; the rest are counted. Roles come from "
            + "geometry in the member frame (normal along the axis at the end: end, cap or base plate; between the "
            + "flanges: web stiffener; along the web on the other member: fin plate; ...). Sizes are rounded to 5 mm; "
            + "'size' is height x width in the member's terms. A recipe groups joints whose signature (thickness exact, "
            + "sizes to 5 mm, bolt counts, sizes and layout, weld sizes) is identical; 'variations' lists what differs "
            + "inside a recipe without changing it.");
        try
        {
            // Counting left-out joints may throw; any failure other than running out of memory
            // becomes a note naming the exception type and message.
            var leftOutNote = StructureGraphBuilder.LeftOutNote(ctx.Scan.Joints.Count,
                StructureGraphBuilder.CountLeftOut(ctx.Input, ctx.Scan));
            // The Contains check keeps the same note from being added twice to the shared scan
            // notes.
            if (leftOutNote != null && !ctx.Scan.Notes.Contains(leftOutNote)) ctx.Scan.Notes.Add(leftOutNote);
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        {
            ctx.Scan.Notes.Add("How many of these joints the structure read counts could not be told ("
                + ex.GetType().Name + ": " + ex.Message + ").");
        }
        // Copied after the left-out note so that note is included.
        section.Notes.AddRange(ctx.Scan.Notes);
        // One entry per source read; '?' marks one whose time was not recorded.
        section.Notes.Add("Read times: " + string.Join("; ", new[] { ("assemblies", "assemblies of parts", ctx.Input.Parts.Count),
                ("members", "members measured", ctx.Scan.Members.Count), ("details", "detail parts", ctx.Scan.Details.Count),
                ("bolts", "bolt group layouts", ctx.Scan.Bolts.Count), ("welds", "weld lengths", ctx.Scan.WeldLengths.Count) }
            .Select(t =>
            {
                // A source with no recorded time prints "?" rather than 0.
                var readOk = ctx.Scan.Seconds.ContainsKey(t.Item1);
                return t.Item2 + " " + (readOk ? DesignRules.Round(ctx.Scan.Seconds[t.Item1], 2).ToString() : "?") + " s"
                    + (t.Item1 == "bolts" ? " (best effort)" : string.Empty);
            })) + ".");
        // Chosen joints (components aside) that were not measured are named, not left to read the same as
        // one that was never found.
        var unmeasured = ctx.Scan.Joints.Count(j => j.Analysed && j.Kind != "component")
            - analysed.Count(w => w.Joint.Kind != "component");
        // A complete scan means the missing joints could not be measured; otherwise the time
        // budget stopped the scan first.
        if (unmeasured > 0) section.Notes.Add(ctx.Scan.Complete
            ? $"{unmeasured} joint(s) chosen for analysis could not be measured (a member's centre line or axes could not be read)."
            : $"{unmeasured} joint(s) chosen for analysis were not measured: the time budget ran out first (they are counted only).");
        return section;
    }

    /// <summary>
    /// Adds one finding to ctx per deviating joint; it reads works but does not change them.
    /// </summary>
    private static void Deviations(JointRecipeContext ctx)
    {
        foreach (var pair in ctx.Works.Where(w => w.Instance != null).GroupBy(PairKey, StringComparer.Ordinal))
        {
            var members = pair.ToList();
            // Fewer than three joints in a pair group are too few to tell a norm from a deviation.
            if (members.Count < 3) continue;
            var groups = members.GroupBy(w => w.Instance.Signature, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            var dominant = groups[0];
            // The largest signature group must hold at least 2 joints and 60% of the group. With 5
            // joints it needs 3, and with 10 it needs 6. Ties go to the ordinally first signature.
            if (dominant.Count() < 2 || dominant.Count() < 0.6 * members.Count) continue;
            // With only one signature present, no joint can deviate.
            if (groups.Count == 1) continue;
            var recipe = dominant.First().Instance;
            // A dominant recipe without details, bolts, welds or component is no reference to measure others against.
            if (recipe.Details.Count == 0 && recipe.Bolts.Count == 0 && recipe.Welds.Count == 0
                && recipe.Component.StartsWith("none", StringComparison.Ordinal)) continue;
            var label = JointLabel(recipe.JointType, recipe.PrimaryRole, recipe.PrimaryProfile, recipe.SecondaryRole, recipe.SecondaryProfile);
            // Every joint outside the dominant signature is checked in id order, so findings come
            // out in a stable sequence.
            foreach (var w in groups.Skip(1).SelectMany(g => g).OrderBy(w => w.P.Id).ThenBy(w => w.S?.Id ?? 0))
            {
                var diffs = Differences(recipe, w.Instance);
                if (diffs.Count == 0) continue;
                var name = w.S == null ? $"{w.PrimaryName} {w.P.Id}" : $"{w.SecondaryName} {w.S.Id} / {w.PrimaryName} {w.P.Id}";
                // Shows at most 5 differences, adding "..." when there are more. The ids passed
                // are the primary, the secondary if any, then the detail and component ids.
                ctx.Find(RecipeDeviationKind,
                    $"The joint {label} at {name} ({w.Level}) differs from {dominant.Count()} of the {members.Count} joints of that kind: "
                    + string.Join("; ", diffs.Take(5)) + (diffs.Count > 5 ? "; ..." : string.Empty) + ". Intended for this joint, or an omission?",
                    new[] { w.P.Id }.Concat(w.S != null ? new[] { w.S.Id } : Array.Empty<int>()).Concat(w.DetailIds).Concat(w.ComponentIds), diffs.Count);
            }
        }
    }
}
