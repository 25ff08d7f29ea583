/*
 * Turns a learned design profile into joint and assembly suggestions. For a pair of profiles, or a
 * free end, SuggestJoint filters the joint recipes by type and roles and ranks them by profile
 * distance. It keeps exact matches, including ones with the roles the other way round, or else the
 * nearest profile families, and turns each into a lead draft, extra drafts and a rebuild plan.
 * Drafts and its per-joint-type builders read a recipe's details, bolts and welds into tool
 * arguments; Clean drops nulls, and WithoutUndesignedWelds drops weld sizes that equal the
 * environment default. The component notes decide whether an office component's insert draft or a
 * rebuild step leads. SuggestAssembly makes a simpler exact-or-nearest pick over assembly
 * patterns, and both public entry points throw when the profile lacks their section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn;

/// <summary>
/// Joint connection recipes and assembly patterns of a design profile: the recipes that fit a pair of
/// profiles, with a sentence and drafts of the calls that build them.
/// </summary>
public static class JointRecipeAdvisor
{
    /// <summary>
    /// Caps the final, sorted recipe list; the nearest-match path has already cut its candidates to
    /// three profile groups before this cap applies.
    /// </summary>
    private const int MaxRecipes = 6;
    /// <summary>
    /// Both lead notes built in InsertDraft start with this text, and IsInsertLead tests for it, so
    /// changing it changes both the notes and how SuggestJoint words its sentence.
    /// </summary>
    private const string InsertLeadPrefix = "Insert ";

    /// <summary>The profile's joint recipes for a pair of profiles (or a free end), exact ones first, with a sentence.</summary>
    public static (JointSuggestionDto Suggestion, string Sentence) SuggestJoint(
        DesignProfile profile, string primaryProfile, string secondaryProfile, string? jointType, string? primaryRole, string? secondaryRole,
        RebuildTarget? target = null, bool profileIsOpenModel = false)
    {
        // A profile without the joints section cannot be answered at all, so this throws instead
        // of returning an empty suggestion.
        var section = profile.JointRecipes ?? throw new InvalidOperationException(
            "This profile has no jointRecipes (it was learned without the joints section, or by an older server). " +
            "Learn the model again with obdedor_design_profile(action=learn) (sections including joints).");
        // Blank turns empty or whitespace arguments into null and trims the rest, so later checks
        // can test for null alone.
        var secondary = Blank(secondaryProfile);
        var type = Blank(jointType);
        var main = Blank(primaryRole);
        var other = Blank(secondaryRole);
        // With no secondary profile the query is about a free end of one member, and only recipes
        // with an empty secondary role can match it.
        var single = string.IsNullOrWhiteSpace(secondary);

        // A recipe matches when its joint type contains the wanted type (case-insensitive), its
        // primary role equals the wanted one if given, and its secondary role fits the query:
        // empty for a free end, or present and equal to the wanted role for a pair.
        bool Match(JointRecipe r) => TypeMatches(r)
            && RoleMatches(main, r.PrimaryRole)
            && (single ? r.SecondaryRole.Length == 0 : r.SecondaryRole.Length > 0 && RoleMatches(other, r.SecondaryRole));
        bool TypeMatches(JointRecipe r) => type == null || r.JointType.IndexOf(type.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        // Distance is the sum of the two profile distances; a free end adds nothing for the
        // secondary. A distance of 0 on both sides makes the recipe exact.
        var ranked = section.Recipes.Where(Match).Select(r => (Recipe: r,
            Distance: DesignRules.ProfileDistance(primaryProfile, r.PrimaryProfile)
                + (single ? 0 : DesignRules.ProfileDistance(secondary, r.SecondaryProfile)))).ToList();
        var exact = ranked.Where(c => c.Distance == 0).ToList();
        // Signatures of the exact recipes, so a recipe that matches both ways is not listed a
        // second time as reversed.
        var exactSignatures = new HashSet<string>(exact.Select(c => c.Recipe.Signature), StringComparer.Ordinal);
        // Reversed candidates are recipes with the query's roles and profiles swapped, both
        // profile distances 0, and not already exact; a free end has no other side to swap, so it
        // gets none.
        var swapped = single ? [] : section.Recipes.Where(r => TypeMatches(r) && r.SecondaryRole.Length > 0 && RoleMatches(main, r.SecondaryRole)
            && RoleMatches(other, r.PrimaryRole) && !exactSignatures.Contains(r.Signature)
            && DesignRules.ProfileDistance(primaryProfile, r.SecondaryProfile) == 0
            && DesignRules.ProfileDistance(secondary, r.PrimaryProfile) == 0).ToList();
        // Any exact or reversed-exact recipe makes the whole answer exact; otherwise only the
        // nearest families are offered.
        var confidence = exact.Count > 0 || swapped.Count > 0 ? "exact" : "nearest";
        // Exact: the exact recipes first, then the reversed ones with distance 0. Nearest: recipes
        // under distance 10 are grouped by joint type and squashed profile pair, and groups are
        // ordered by their best distance, then by their total joint count. Only three groups are
        // kept, and all their recipes are flattened back. For example, groups with best distances
        // 2, 2, 5 and 7, where the first two have counts of 10 and 40, come out as the 40-count
        // group, the 10-count group, then the distance-5 group, and the distance-7 group is
        // dropped.
        List<(JointRecipe Recipe, double Distance, bool Reversed)> suggested = confidence == "exact"
            ? [.. exact.Select(c => (c.Recipe, c.Distance, false)), .. swapped.Select(r => (r, 0d, true))]
            : [.. ranked.Where(c => c.Distance < 10)
                .GroupBy(c => (c.Recipe.JointType, DesignRules.Squash(c.Recipe.PrimaryProfile), DesignRules.Squash(c.Recipe.SecondaryProfile)))
                .OrderBy(g => g.Min(c => c.Distance)).ThenByDescending(g => g.Sum(c => c.Recipe.Count)).Take(3)
                .SelectMany(g => g).Select(c => (c.Recipe, c.Distance, false))];
        // Final order: distance, then how well the joint type suits the rebuild target, then
        // recipes with detail parts or bolts before empty ones, then the more frequent recipe. The
        // ordinal signature breaks remaining ties, so the same profile always gives the same list.
        suggested = [.. suggested.OrderBy(c => c.Distance).ThenBy(c => TargetJointKind.Rank(target, c.Recipe.JointType))
            .ThenByDescending(c => c.Recipe.Details.Count > 0 || c.Recipe.Bolts.Count > 0).ThenByDescending(c => c.Recipe.Count)
            .ThenBy(c => c.Recipe.Signature, StringComparer.Ordinal).Take(MaxRecipes)];
        // No candidate at all; recipes stays empty and the sentence below takes the no-recipe
        // branch.
        if (suggested.Count == 0)
        {
            confidence = "none";
        }

        // The reference environment's default weld size, or null; it is passed to every draft and
        // rebuild plan so that sizes equal to it are not carried as designed values.
        var undesigned = JointRebuild.UndesignedWeldSize(profile);
        var recipes = suggested.Select(c => Suggested(profile, c.Recipe, c.Distance, c.Reversed, target, undesigned, profileIsOpenModel)).ToList();
        // Joint groups (the pair plus its stays) are built only for a pair, filtered by the same
        // joint-type substring, and at most three are kept.
        var groups = single ? [] : JointGroupBuilder.For(section, primaryProfile, secondary).Where(x => type == null
            || x.Group.JointType.IndexOf(type, StringComparison.OrdinalIgnoreCase) >= 0)
            .Take(3).Select(x =>
            {
                // The group's main recipe is the first of its listed signatures found in the
                // section; failing that, it is the first suggested recipe whose two profiles match
                // the group's exactly. It may stay null, and the group rebuild plan gets it as it
                // is.
                var mainRecipe = x.Group.MainRecipes.Select(s => section.Recipes.FirstOrDefault(r => r.Signature == s)).FirstOrDefault(r => r != null)
                    ?? recipes.Select(r => r.Recipe).FirstOrDefault(r => DesignRules.ProfileDistance(r.PrimaryProfile, x.Group.PrimaryProfile) == 0
                        && DesignRules.ProfileDistance(r.SecondaryProfile, x.Group.SecondaryProfile) == 0);
                // The rebuild target is handed to a group only when its primary profile is the
                // group's, so placements from another member are not applied to it.
                var rebuildTarget = target != null && DesignRules.ProfileDistance(target.PrimaryProfile, x.Group.PrimaryProfile) == 0 ? target : null;
                return new SuggestedJointGroupDto(x.Group, JointGroupRebuild.Plan(x.Group, mainRecipe, rebuildTarget, undesigned), x.Swapped);
            }).ToList();

        // The standing notes that explain the recipe counts, the draft and the rebuild lists come
        // first in every answer.
        List<string> notes = ["Each recipe is how this office made that joint, counted over the analysed joints; examples name member and detail ids to look at in Tekla.",
            "build is a DRAFT for a dry run: give the members (or select them), run it with dryRun=true, compare the dry run with the example joint and the drawing, and only then build with confirm=true.",
            "rebuild lists the calls that make the recipe's plates, stubs, bolts and welds with this server's builders (no component needed), placed as on the reference's example joint; run them in order, each as a dry run first."];
        if (target?.Relation != null)
        {
            notes.Add(TargetJointKind.Describe(target));
        }

        if (confidence == "nearest")
        {
            notes.Add("No recipe for exactly these profiles: the nearest pair's plate sizes, bolt rows and stiffeners were made for another section. Redo them for the new one.");
        }

        if (groups.Count > 0)
        {
            notes.Add("groups: this office's joint of these members is more than the pair: the short members staying it (fly braces, knee braces) and the joints at their ends are part of it; each group's rebuild makes the main joint, then the stays and their bolts and welds.");
        }

        // The undesigned-weld note is added when any suggested recipe, or any stay of a group, has
        // a weld within 0.01 of the default size. For example, with a default of 6, a recorded
        // size of 6.004 counts and 6.5 does not; the fallback of 0 is never compared, because
        // HasValue is checked first.
        double? undesignedWeldSize = undesigned;
        var weldDefault = undesignedWeldSize ?? 0;
        if (undesignedWeldSize.HasValue && (recipes.Any(x => x.Recipe.Welds.Any(w => Math.Abs(w.Size - weldDefault) < 0.01))
            || groups.Any(g => g.Group.Stays.Any(s => (s.Welds ?? []).Any(w => Math.Abs(w.Size - weldDefault) < 0.01)))))
        {
            notes.Add(JointRebuild.UndesignedWeldNote(weldDefault));
        }

        // Reversed recipes need the reader to know which member plays the primary, so the note
        // restates the query with the profiles swapped.
        if (suggested.Any(x => x.Reversed))
        {
            notes.Add($"Recipes marked reversed are of the same profiles the other way round: {secondary} as the primary, the {primaryProfile}'s end at it. " +
                      "Which member is the primary is the one the other's END is at.");
        }

        string sentence;
        // With nothing to suggest, the sentence says what was asked (free end or pair, with the
        // type if given) and points to the connection suggestion and the component search instead.
        if (confidence == "none")
        {
            sentence = single ? $"The profile has no recipe for a free end of {primaryProfile}{(type == null ? string.Empty : $" of type '{type}'")}."
                : $"The profile has no joint recipe of {secondary} with {primaryProfile}{(type == null ? string.Empty : $" of type '{type}'")}, nor of the same profile families."
                + " obdedor_design_profile suggest kind=connection lists the components used per pair; obdedor_find_component_types searches the installation.";
        }
        else
        {
            // The sentence describes only the first recipe after sorting; the others are counted
            // at the end.
            var top = recipes[0];
            var r = top.Recipe;
            var label = JointRecipeBuilder.JointLabel(r.JointType, r.PrimaryRole, r.PrimaryProfile, r.SecondaryRole, r.SecondaryProfile);
            // For an office component, the build text is chosen in turn from: an insert lead,
            // whose note is followed by the rebuild steps if there are any; the component note
            // with the rebuild steps; or the component note with the rebuild plan's sentence.
            // Otherwise it stays empty, and the recipe line further down adds the draft tool or
            // its note instead.
            var build = top.ComponentNote != null && IsInsertLead(top.Build)
                ? top.ComponentNote + ". " + top.Build.Note
                  + (top.Rebuild is { Steps.Count: > 0 }
                      ? " Without it, the joint can be rebuilt with these calls (dry run first): " + StepsText(top.Rebuild) + ". "
                      : " ")
                : top.ComponentNote != null && top.Rebuild is { Steps.Count: > 0 }
                    ? top.ComponentNote + "; this office's joint can be rebuilt with these calls (dry run first): " + StepsText(top.Rebuild) + ". "
                : top.ComponentNote != null && top.Rebuild != null ? top.ComponentNote + ". " + RebuildSentence(top.Rebuild) + " "
                : string.Empty;
            // Only a reversed top recipe gets this aside, naming its own primary profile and the
            // secondary whose end is at it.
            var reversed = top.Reversed ? $" (the other way round: {r.PrimaryProfile} as the primary, the {r.SecondaryProfile}'s end at it)" : string.Empty;
            // The first group, if any, opens the sentence. The joint counts and the pointer to
            // groups[0].rebuild are added only for a group that was counted rather than inferred,
            // and the pointer also needs rebuild steps.
            var whole = groups.FirstOrDefault() is { } group
                ? "The whole connection: " + group.Group.Description.TrimEnd('.')
                    + (group.Group.Inferred ? string.Empty : $" ({group.Group.Count} of the {group.Group.PairJoints} analysed joints of the pair; {group.Group.PairWithStays} have stays)")
                    + (!group.Group.Inferred && group.Rebuild.Steps.Count > 0 ? $"; rebuild it with groups[0].rebuild ({group.Rebuild.Steps.Count} call(s))" : string.Empty) + ". "
                : string.Empty;
            // The weld-default remark is tied to the top recipe alone, unlike the note above,
            // which looks at every recipe and group.
            var undesignedNote = undesignedWeldSize.HasValue && r.Welds.Any(w => Math.Abs(w.Size - undesignedWeldSize.Value) < 0.01)
                ? $" (The {JointRecipeBuilder.F(undesignedWeldSize.Value)} mm weld sizes are the reference's environment default, not designed sizes.)" : string.Empty;
            // Order of the sentence: the whole connection, the build text, the recipe line (office
            // count for exact, joint count for nearest), the description, the draft hint when no
            // build text was written, how many more recipes follow, and the weld remark.
            sentence = whole + build + (confidence == "exact"
                ? $"This office made {label} {r.Count} of {r.GroupJoints} time(s) like this{reversed}"
                : $"Nearest recipe: {label} ({r.Count} joint(s))")
                + ": " + r.Description
                + (build.Length > 0 ? string.Empty : top.Build.Tool != null ? " Draft to build it: " + top.Build.Tool + " (dry run first)." : " " + top.Build.Note)
                + (suggested.Count > 1 ? $" {suggested.Count - 1} more recipe(s) listed." : string.Empty) + undesignedNote;
        }

        // A free end reports a null secondary, and an empty group list is returned as null rather
        // than empty.
        return (new JointSuggestionDto(confidence,
            primaryProfile, single ? null : secondary, type, recipes, notes, target, groups.Count > 0 ? groups : null), sentence);
    }

    private static SuggestedJointRecipeDto Suggested(DesignProfile profile, JointRecipe r, double distance, bool reversed, RebuildTarget? target,
        double? undesigned = null, bool profileIsOpenModel = false)
    {
        // Drafts give the builder-based lead and its companions, with default-size welds already
        // removed; the rebuild plan and the component note are built alongside and decide which of
        // these leads.
        var (build, extraDrafts) = Drafts(r, undesigned);
        var rebuild = JointRebuild.Plan(r, target, undesigned);
        var note = ComponentNoteFor(profile, r.Component, target?.CatalogComponents, profileIsOpenModel);
        // Recipes whose component text starts with "none" were made without a component and never
        // get an insert lead.
        if (!r.Component.StartsWith("none", StringComparison.Ordinal))
        {
            // InsertDraft is non-null only for a single non-system component that this model has
            // placed or in its catalog; in that case the insert leads, and the first rebuild step
            // is offered as the way without it.
            var insert = InsertDraft(profile, r, target, profileIsOpenModel);
            if (insert != null)
            {
                List<BuildDraftDto> inPlace = [];
                if (rebuild.Steps.Count > 0)
                {
                    var step = rebuild.Steps[0];
                    // The first rebuild step becomes a standalone dry-run call; the full list
                    // stays in rebuild.steps.
                    inPlace.Add(AsSingleCall(step) with
                    {
                        Note = $"Without the component: rebuild step 1 of {rebuild.Steps.Count} (all steps in rebuild.steps): " + step.Note
                    });
                }

                // The builder drafts follow the rebuild step, so for a component recipe the "same
                // parts without a component" draft comes next.
                inPlace.AddRange(extraDrafts);

                return new SuggestedJointRecipeDto(distance, r, insert, inPlace, rebuild, reversed, note);
            }
        }

        // True when the recipe names an office component and the note does not report it placed or
        // in the catalog here. This depends on the wording written by ComponentNoteFor, so the two
        // must change together.
        var inModel = note != null && !note.Contains("this model has it");
        // For a component recipe, Drafts has moved the builder draft to the front of the extras,
        // so the first extra with a tool other than the stiffener tool is that builder draft; for
        // a plain recipe the lead build is used.
        var codeDraft = r.Component.StartsWith("none", StringComparison.Ordinal) ? build : extraDrafts.FirstOrDefault(a => a.Tool is { } t && t != "obdedor_add_stiffeners");
        // The rebuild leads when the component cannot be inserted here, or when a component-free
        // recipe has no builder tool; either way, a rebuild with steps is needed.
        if (rebuild.Steps.Count > 0 && (inModel || (r.Component.StartsWith("none", StringComparison.Ordinal) && build.Tool == null)))
        {
            var step = rebuild.Steps[0];
            var lead = AsSingleCall(step) with
            {
                Note = $"Rebuild step 1 of {rebuild.Steps.Count} (all steps in rebuild.steps): " + step.Note
            };
            List<BuildDraftDto> extra = [];
            // The builder draft is listed as a second way only for component recipes; for
            // component-free recipes it is the lead's own alternative and has no tool anyway.
            if (codeDraft is { Tool: not null } && !r.Component.StartsWith("none", StringComparison.Ordinal))
            {
                extra.Add(codeDraft);
            }

            // Stiffener drafts always follow, since no builder lead in this branch includes them.
            extra.AddRange(extraDrafts.Where(a => a.Tool == "obdedor_add_stiffeners"));
            if (!r.Component.StartsWith("none", StringComparison.Ordinal))
            {
                // A tool-less closing entry explains that the component was used in the reference,
                // and why inserting it may fail where the rebuild does not.
                extra.Add(new BuildDraftDto(null, null, note == null
                    ? $"Made by the component {r.Component} in the reference."
                    : note + ": obdedor_insert_component works only where that component exists (exported from the reference with its .uel); the rebuild needs no component.",
                    Array.Empty<string>()));
            }

            return new SuggestedJointRecipeDto(distance, r, lead, extra, rebuild, reversed, note);
        }

        // The component is missing here and no rebuild steps exist: the lead is a tool-less
        // explanation, followed only by the drafts that can actually be run.
        if (inModel && !r.Component.StartsWith("none", StringComparison.Ordinal))
        {
            var none = new BuildDraftDto(null, null, note + ": it cannot be inserted where it does not exist. " + RebuildSentence(rebuild), Array.Empty<string>());
            return new SuggestedJointRecipeDto(distance, r, none, [.. extraDrafts.Where(a => a.Tool != null)], rebuild, reversed, note);
        }

        // Default: the recipe's own builder draft (or the component choice note from Drafts)
        // leads, with all extras.
        List<BuildDraftDto> rest = [.. extraDrafts];
        return new SuggestedJointRecipeDto(distance, r, build, rest, rebuild, reversed, note);
    }

    /// <summary>A rebuild step as a call of its own: no step id, and a dry run.</summary>
    private static BuildDraftDto AsSingleCall(BuildDraftDto step) => step.Arguments == null
        ? step with { Id = null }
        : step with
        {
            Id = null,
            Arguments = new Dictionary<string, object?>(step.Arguments.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal), StringComparer.Ordinal) { ["dryRun"] = true }
        };

    /// <summary>
    /// Lists steps as "1) tool (what); 2) tool (what)" with invariant-culture numbers, then adds
    /// how many items the plan could not rebuild.
    /// </summary>
    private static string StepsText(RebuildPlanDto plan) => string.Join("; ",
        plan.Steps.Select((s, i) => (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ") " + s.Tool + " (" + StepWhat(s) + ")"))
        + (plan.NotRebuilt.Count > 0 ? $" ({plan.NotRebuilt.Count} item(s) not rebuilt: see rebuild.notRebuilt)" : string.Empty);

    /// <summary>
    /// Shortens a step note to what it makes: it drops everything up to the first ": ", cuts at ",
    /// placed" or else at ", where" when found past the start, and trims a trailing period. For
    /// example, "Step: fin plate 10 x 200, placed on the column." gives "fin plate 10 x 200".
    /// </summary>
    private static string StepWhat(BuildDraftDto s)
    {
        var i = s.Note.IndexOf(": ", StringComparison.Ordinal);
        var rest = i >= 0 ? s.Note.Substring(i + 2) : s.Note;
        var b = rest.IndexOf(", placed", StringComparison.Ordinal); if (b < 0) { b = rest.IndexOf(", where", StringComparison.Ordinal); }
        return (b > 0 ? rest.Substring(0, b) : rest).TrimEnd('.');
    }

    /// <summary>
    /// Two statuses get fixed explanations; any other status uses the plan's own summary.
    /// </summary>
    private static string RebuildSentence(RebuildPlanDto plan) => plan.Status switch
    {
        "learnAgain" => "To rebuild it without the component: This recipe was learned before part placements were recorded (2026-10-15): learn the reference model again with obdedor_design_profile(action=learn) (sections including joints, saveAs with replace=true) to rebuild this joint.",
        "nothing" => "This recipe has no parts to rebuild (its component's parts were found at another joint of the same members: see the other recipes).",
        _ => plan.Summary
    };

    /// <summary>The component is the office's own; say what it is and when one is missing, or null when everything is system.</summary>
    internal static string? ComponentNote(DesignProfile profile, string component, IReadOnlyCollection<string>? catalog) =>
        ComponentNoteFor(profile, component, catalog, false);

    /// <summary>
    /// Builds one phrase per office component, such as "name is a custom component of model",
    /// followed by where it stands here. Placed instances are counted only when the profile was
    /// learned from the open model; otherwise the catalog, when given, decides, and with no catalog
    /// nothing is said about this model. The result is null when the recipe uses only system
    /// components.
    /// </summary>
    internal static string? ComponentNoteFor(DesignProfile profile, string component, IReadOnlyCollection<string>? catalog, bool profileIsOpenModel)
    {
        List<string> notes = [];
        foreach (var (name, kind) in NotSystemComponents(profile, component))
        {
            var inThisModel = profileIsOpenModel ? ComponentType(profile, name)?.Count ?? 0 : 0;
            var here = inThisModel > 0 ? " and this model has it (" + inThisModel.ToString(System.Globalization.CultureInfo.InvariantCulture) + " placed)"
                : catalog == null ? string.Empty
                : catalog.Contains(name, StringComparer.OrdinalIgnoreCase)
                    ? " and this model has it too (obdedor_insert_component with its name and number)"
                    : " and is not in this model";
            notes.Add($"{name} is {kind}{here}");
        }

        return notes.Count == 0 ? null : string.Join("; ", notes);
    }

    /// <summary>The profile's component type of a label, found by its full label or else by its name.</summary>
    private static ComponentTypeStats? ComponentType(DesignProfile profile, string label)
    {
        // A profile learned without a components section has no types, and every lookup then
        // returns null.
        var types = profile.Components?.Types ?? [];
        label = label.Trim();
        // The full label built from the type's name and number is tried first, then the bare name;
        // both comparisons ignore case.
        return types.FirstOrDefault(t => string.Equals(DesignRules.ComponentLabel(t.Name, t.Number), label, StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault(t => string.Equals(t.Name.Trim(), label, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A draft that leads with the component: obdedor_save_connection or obdedor_insert_component, its note starting with the insert prefix.</summary>
    private static bool IsInsertLead(BuildDraftDto build)
        => ((build.Tool == "obdedor_save_connection" || build.Tool == "obdedor_insert_component")
            && build.Note.StartsWith(InsertLeadPrefix, StringComparison.Ordinal));

    /// <summary>
    /// The component insert as the lead draft: the recipe's one non-system component, when this model has it
    /// placed or in its catalog; null otherwise.
    /// </summary>
    internal static BuildDraftDto? InsertDraft(DesignProfile profile, JointRecipe r, RebuildTarget? target, bool profileIsOpenModel)
    {
        // A recipe made by several components (joined by " + ") gets no insert lead, because only
        // a single label is looked up.
        var labels = r.Component.Split([" + "], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        var type = labels.Count == 1 ? ComponentType(profile, labels[0]) : null;
        // Only a known type with a number of zero or below (the non-system numbers, as in
        // NotSystemComponents) qualifies, and seams are excluded; an unknown label is null and
        // also returns here.
        if (type is not { Number: <= 0 } || type.Kind == "Seam")
        {
            return null;
        }

        var name = type.Name.Trim();
        // Placed counts only when the profile describes the open model; otherwise only the
        // target's catalog can make the component available.
        var placed = profileIsOpenModel && type.Count > 0;
        var inCatalog = target?.CatalogComponents?.Contains(name) ?? false;
        if (!placed && !inCatalog)
        {
            return null;
        }

        var number = type.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Type kinds map to insert kinds; any kind other than Detail or Component is inserted as a
        // connection.
        var kind = type.Kind switch
        {
            "Detail" => "detail",
            "Component" => "component",
            _ => "connection"
        };
        // For a placed component, the instance is the first recipe example with a component id, or
        // else the type's first example id; it stays null when the component is only in the
        // catalog.
        int? instance = placed
            ? r.Examples.Select(e => e.ComponentId).FirstOrDefault(id => id.HasValue) ?? type.ExampleIds.Cast<int?>().FirstOrDefault()
            : null;
        // Without a target, the GUID placeholders stay in the arguments and text for the caller to
        // fill in.
        var primary = target?.Primary ?? "<primary GUID or ID>";
        var secondary = target?.Secondary ?? "<secondary GUID or ID>";
        List<string> check = ["Only the parameters its dialog exposes can differ per joint; the rest is fixed in the definition (obdedor_describe_component_type name \"" + name + "\" number " + number + " lists them)."];
        if (instance is { } id)
        {
            check.Add("Instance " + id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is from the learn; ids change when the model is reopened: obdedor_list_components name=\"" + name + "\" lists the current instances.");
        }

        // A placed connection instance leads with saving it as a named connection, so its dialog
        // settings are kept; the note then shows the apply and direct-insert calls.
        if (kind == "connection" && instance is { } from)
        {
            var fromId = from.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return new BuildDraftDto("obdedor_save_connection",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["name"] = name, ["fromComponent"] = fromId },
                InsertLeadPrefix + name + " as this office did: save a placed instance (obdedor_save_connection fromComponent " + fromId + "), then obdedor_apply_connection(name: \"" + name
                    + "\", primary: \"" + primary + "\", secondaries: [\"" + secondary + "\"]) as a dry run (allJoints=true for every joint of the pair); for one joint obdedor_insert_component(kind connection, name \""
                    + name + "\", number " + number + ", primaryGuid, secondaryGuids) does it directly.",
                check);
        }

        // Otherwise the lead is a direct insert: a plain component gets only kind, name and
        // number, a detail also gets the primary, and a connection gets the primary and one
        // secondary.
        Dictionary<string, object?> args = new(StringComparer.Ordinal) { ["kind"] = kind, ["name"] = name, ["number"] = type.Number };
        if (kind == "component")
        {
            check.Add("A plain component takes its inputs in order (objects or points): obdedor_get_component on a placed instance lists them (componentInputs).");
        }
        else
        {
            args["primaryGuid"] = primary;
            if (kind == "connection")
            {
                args["secondaryGuids"] = new List<string> { secondary };
            }
        }

        args["dryRun"] = true;
        return new BuildDraftDto("obdedor_insert_component", args,
            InsertLeadPrefix + name + " (" + (placed ? "placed in this model" : "in this model's component catalog") + ") with obdedor_insert_component, a dry run first"
                + (kind == "connection" ? "; to roll it out, save a placed instance with obdedor_save_connection fromComponent and use obdedor_apply_connection." : "."),
            check);
    }

    /// <summary>
    /// Same lookup as the component note, but it lists only each office component's name and kind,
    /// or null when there are none.
    /// </summary>
    internal static string? ComponentFlag(DesignProfile profile, string component)
    {
        List<string> found = [.. NotSystemComponents(profile, component).Select(x => x.Name + ", " + x.Kind)];
        return found.Count == 0 ? null : string.Join("; ", found);
    }

    /// <summary>The recipe components that are not the code's own, with what they are.</summary>
    private static List<(string Name, string Kind)> NotSystemComponents(DesignProfile profile, string? component)
    {
        List<(string, string)> found = [];
        // An empty component text or one starting with "none" means no component was used, so
        // nothing is listed.
        if (component is not { Length: > 0 } || component.StartsWith("none", StringComparison.Ordinal))
        {
            return found;
        }
        var types = profile.Components?.Types ?? [];
        // Notes name the profile's model when it has one, or else say "the reference model".
        var from = string.IsNullOrWhiteSpace(profile.Model) ? "the reference model" : profile.Model;
        foreach (var label in component.Split([" + "], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
        {
            var type = types.FirstOrDefault(t => string.Equals(DesignRules.ComponentLabel(t.Name, t.Number), label, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(t => string.Equals(t.Name.Trim(), label, StringComparison.OrdinalIgnoreCase));
            // Labels not found among the types, or with a positive number, are treated as system
            // components and skipped.
            if (type is not { Number: <= 0 })
            {
                continue;
            }
            // The number picks the wording: -1 reads as a custom component, -100000 as a plug-in,
            // and any other number, zero included, as "component number n".
            var kind = type.Number == -1 ? "a custom component" : type.Number == -100000 ? "a plug-in" : "component number " + type.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            found.Add((type.Name.Trim(), kind + " of " + from));
        }
        return found;
    }

    /// <summary>Assembly patterns of the profile for a main part's role and profile: the exact ones, else the nearest.</summary>
    public static (AssemblySuggestionDto Suggestion, string Sentence) SuggestAssembly(DesignProfile profile, string? role, string mainProfile)
    {
        // Assembly patterns come from the joints section too, so an older profile without it
        // cannot answer.
        var section = profile.AssemblyPatterns ?? throw new InvalidOperationException(
            "This profile has no assemblyPatterns (learned without the joints section). Learn the model again with sections including joints.");
        role = Blank(role);
        // With no role given every pattern competes; otherwise the main role must be equal,
        // ignoring case.
        var ranked = section.Patterns.Where(p => role == null || string.Equals(p.MainRole, role, StringComparison.OrdinalIgnoreCase))
            .Select(p => (Pattern: p, Distance: DesignRules.ProfileDistance(mainProfile, p.MainProfile))).ToList();
        var exact = ranked.Where(c => c.Distance == 0).Select(c => c.Pattern).ToList();
        // All exact patterns are kept; without any, at most three patterns under distance 10 are
        // kept, nearest first and more frequent first.
        var patterns = exact.Count > 0 ? exact
            : ranked.Where(c => c.Distance < 10).OrderBy(c => c.Distance).ThenByDescending(c => c.Pattern.Count).Take(3).Select(c => c.Pattern).ToList();
        // The reply names the role as "member" when none was given.
        if (patterns.Count == 0)
        {
            return (new AssemblySuggestionDto("none", role, mainProfile, Array.Empty<AssemblyPattern>()),
                $"The profile has no assembly with a {role ?? "member"} {mainProfile} main part, nor of the same family.");
        }

        var top = patterns[0];
        // The sentence describes only the top pattern. With more than one variant it adds the
        // first variant's count and up to two other variants, then the per-level text, the median
        // length and the median weight rounded to whole kilograms, when each is known.
        var sentence = (exact.Count > 0 ? string.Empty : "No " + mainProfile + " assemblies; nearest: ")
            + $"{DesignRules.Capital(top.MainRole)} {top.MainProfile} assemblies ({top.Count}): usually {top.TypicalComposition}"
            + (top.Variants.Count > 1 ? $" ({top.Variants[0].Count} of {top.Count}; also {string.Join("; ", top.Variants.Skip(1).Take(2).Select(v => $"{v.Value} ({v.Count})"))})" : string.Empty)
            + (top.PerLevel is { } lv ? "; " + lv : string.Empty)
            + (top.LengthMedianMm is { } len ? "; length about " + DesignRules.Length(len) : string.Empty)
            + (top.WeightMedianKg is { } w ? ", weight about " + DesignRules.F(DesignRules.Round(w, 0)) + " kg" : string.Empty) + ".";
        return (new AssemblySuggestionDto(exact.Count > 0 ? "exact" : "nearest", role, mainProfile, patterns), sentence);
    }

    /// <summary>
    /// Shared by both entry points, so " " and null behave the same as an unset argument.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The recipe's build draft and the drafts that go with it, with weld sizes that are only the
    /// environment default left out.
    /// </summary>
    internal static (BuildDraftDto Build, List<BuildDraftDto> Extra) Drafts(JointRecipe r, double? undesignedWeldSize)
    {
        // Welds are filtered only for a positive default; null or 0 leaves every draft as Drafts
        // built it.
        var (build, extra) = Drafts(r);
        return undesignedWeldSize is > 0 ? (WithoutUndesignedWelds(build, undesignedWeldSize.Value), extra.Select(a => WithoutUndesignedWelds(a, undesignedWeldSize.Value)).ToList()) : (build, extra);
    }

    /// <summary>A draft never carries a weld size the code's environment would make up (its note says how to design it).</summary>
    internal static BuildDraftDto WithoutUndesignedWelds(BuildDraftDto d, double undesignedWeldSize)
    {
        if (d.Arguments == null)
        {
            return d;
        }
        // Only top-level keys ending in "eldSize" (weldSize, endPlateWeldSize, stiffenerWeldSize
        // and the like) with a double value within 0.01 of the default are removed; values nested
        // in sub-dictionaries are not looked at.
        var removed = d.Arguments.Where(kv => kv.Key.EndsWith("eldSize", StringComparison.Ordinal) && kv.Value is double v && Math.Abs(v - undesignedWeldSize) < 0.01)
            .Select(kv => kv.Key).ToList();
        if (removed.Count == 0)
        {
            return d;
        }
        var arguments = d.Arguments.Where(kv => !removed.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // The removed keys are named in a new check entry, together with the note on designing
        // them, so the caller knows what to fill in.
        return d with { Arguments = arguments, CheckFirst = [.. d.CheckFirst, string.Join(", ", removed) + " left out: " + JointRebuild.UndesignedWeldNote(undesignedWeldSize)] };
    }

    internal static (BuildDraftDto Build, List<BuildDraftDto> Extra) Drafts(JointRecipe r)
    {
        List<BuildDraftDto> extra = [];
        BuildDraftDto? build = null;
        // Only end plates on the secondary (or marked as on the member) count for the beam
        // connections; the other details are taken from any member.
        var endPlate = Detail(r, "end plate", "secondary");
        var fin = Detail(r, "fin plate", null);
        var basePlate = Detail(r, "base plate", null);
        var gusset = Detail(r, "gusset", null);
        var spliceFlange = Detail(r, "flange splice plate (outer)", null);
        var spliceWeb = Detail(r, "web splice plate", null);

        // The branches are tried in order and the first that fits sets the builder, so a fin plate
        // wins over an end plate on the same beam-to-column or beam-to-beam joint.
        if (fin != null && r.JointType is "beam to column flange" or "beam to column web" or "beam to beam web")
        {
            build = FinPlate(r, fin);
        }
        else if (endPlate != null && r.JointType == "beam to column flange")
        {
            build = EndPlate(r, endPlate);
        }
        else if (endPlate != null && r.JointType == "beam to beam web")
        {
            build = BeamToBeam(r, endPlate);
        }
        else if (basePlate != null && r.JointType == "column base")
        {
            build = BasePlate(r, basePlate);
        }
        else if ((spliceFlange != null || spliceWeb != null) && JointRecipeRoles.IsSplice(r.JointType))
        {
            build = Splice(r, spliceFlange, spliceWeb);
        }
        else if (JointRecipeRoles.IsSplice(r.JointType) && Detail(r, "end plate", null) is { } ep && HollowPair(r))
        {
            build = HollowSplice(r, ep);
        }
        else if (gusset != null && r.JointType == "brace end")
        {
            build = Gusset(r, gusset);
        }
        else if (JointRecipeRoles.IsSplice(r.JointType) && r.Details.Any(d => (d.Role == "end plate" || d.Role == "other")
            && d.Thickness is > 0))
        {
            build = EndPlateSplice(r);
        }

        // Column web stiffeners lead when no builder fits; otherwise they are added as an extra
        // draft, unless the end-plate draft already carries columnStiffenerThickness and so makes
        // them itself.
        var stiffeners = Stiffeners(r);
        if (stiffeners != null)
        {
            if (build == null)
            {
                build = stiffeners;
            }
            else if (build.Tool != "obdedor_build_end_plate_connection" || !(build.Arguments?.ContainsKey("columnStiffenerThickness") ?? false))
            {
                extra.Add(stiffeners);
            }
        }

        // With no builder, the lead is a tool-less note: nothing to build when the joints have no
        // parts, or the general tools otherwise.
        if (build == null)
        {
            build = new BuildDraftDto(null, null, r.Details.Count == 0 && r.Bolts.Count == 0
                ? "Nothing to build: these joints carry no detail parts."
                : "No builder makes this recipe: use obdedor_build_plate_connection (plates by the face they sit on, bolts and welds between named parts) or obdedor_create_parts with obdedor_create_bolt_group and obdedor_create_weld.",
                Array.Empty<string>());
        }

        // For a component recipe the lead becomes a tool-less note on using the component. A
        // runnable builder draft is moved to the front of the extras with a "same parts without a
        // component" prefix, and Suggested looks for it there.
        if (!r.Component.StartsWith("none", StringComparison.Ordinal))
        {
            var choice = new BuildDraftDto(null, null, "Made by the component " + r.Component + ": obdedor_design_profile suggest kind=connection gives its usual settings for obdedor_insert_component, or save a placed instance with obdedor_save_connection fromComponent and use obdedor_apply_connection.",
                Array.Empty<string>());
            if (build.Tool != null)
            {
                extra.Insert(0, build with { Note = "The same parts without a component: " + build.Note });
            }

            build = choice;
        }

        return (build, extra);
    }

    /// <summary>
    /// A null side accepts any part; otherwise the part must be on that side or marked as on the
    /// member. For example, Detail(r, "end plate", "secondary") takes an end plate on "secondary"
    /// or "member", but not one on "primary".
    /// </summary>
    private static RecipeDetail? Detail(JointRecipe r, string role, string? on) => r.Details.FirstOrDefault(d => d.Role == role
        && (on == null || d.On == on || d.On == "member"));

    /// <summary>
    /// A bolt group goes through a part when one of its " + "-separated part labels starts with the
    /// role; of those, the group with the most bolts is used.
    /// </summary>
    private static RecipeBolt? BoltThrough(JointRecipe r, string role) => r.Bolts
        .Where(b => b.Parts.Split([" + "], StringSplitOptions.None).Any(p => p.StartsWith(role, StringComparison.Ordinal)))
        .OrderByDescending(b => b.Bolts).FirstOrDefault();

    /// <summary>The weld of a part: one to a member first, then the most common.</summary>
    private static RecipeWeld? WeldFrom(JointRecipe r, string role) => r.Welds
        .Where(w => w.From == role || w.To == role).OrderByDescending(w => IsMember(r, w.From == role ? w.To : w.From))
        .ThenByDescending(w => w.Count).FirstOrDefault();

    /// <summary>
    /// A label belongs to a member when it starts with either recipe role or with the generic
    /// "primary " or "secondary "; WeldFrom uses this to put the plate-to-member weld first.
    /// </summary>
    private static bool IsMember(JointRecipe r, string label) =>
        label.StartsWith(r.PrimaryRole, StringComparison.Ordinal)
        || (r.SecondaryRole.Length > 0 && label.StartsWith(r.SecondaryRole, StringComparison.Ordinal))
        || label.StartsWith("primary ", StringComparison.Ordinal) || label.StartsWith("secondary ", StringComparison.Ordinal);

    /// <summary>
    /// Null when the detail has no numbers or lacks the key, and Clean then drops the argument.
    /// </summary>
    private static double? Number(RecipeDetail d, string key) => d.Numbers != null && d.Numbers.TryGetValue(key, out var n) ? n : null;

    /// <summary>The two sizes of a "190 x 140" size string, or nulls.</summary>
    private static (double? First, double? Second) Sizes(RecipeDetail d)
    {
        // Only a string with exactly two " x "-separated parts that both parse in invariant
        // culture gives sizes; "190 x 140 x 10", or a missing size, gives two nulls.
        var part = (d.Size ?? string.Empty).Split([" x "], StringSplitOptions.None);
        return part.Length == 2 && double.TryParse(part[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a)
            && double.TryParse(part[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b)
                ? (a, b) : (null, null);
    }

    /// <summary>
    /// The recipe's bolt group onto the arguments: size, standard and type, the tolerance when it is
    /// not 2, and a check when the holes are not standard.
    /// </summary>
    private static void Bolts(Dictionary<string, object?> args, RecipeBolt b, List<string> check, string sizeKey = "boltSize", string standardKey = "boltStandard")
    {
        // The size and standard keys can be renamed per builder, but the bolt type is always
        // "site" or "workshop".
        args[sizeKey] = b.Size;
        args[standardKey] = b.Standard;
        args["boltType"] = b.Site ? "site" : "workshop";
        // The tolerance is passed only when it differs from 2 by more than 0.01; for example, 3
        // gives boltOptions {tolerance: 3}, and 2.005 gives nothing.
        if (b.Tolerance is { } tol && Math.Abs(tol - 2) > 0.01)
        {
            args["boltOptions"] = new Dictionary<string, object?> { ["tolerance"] = tol };
        }
        // Non-standard holes cannot be drafted, so they turn into a check rather than an argument.
        if (b.HoleType is { Length: > 0 } hole && hole != "standard")
        {
            check.Add("The recipe's holes are " + hole + "; the builder makes standard holes (change them after with obdedor_modify_bolt_groups holes).");
        }
    }

    private static BuildDraftDto EndPlate(JointRecipe r, RecipeDetail ep)
    {
        Dictionary<string, object?> args = new(StringComparer.Ordinal);
        List<string> check = ["column and beams: give the members, or select the column and the beam(s) in Tekla."];
        args["plateThickness"] = ep.Thickness;
        args["plateWidth"] = Number(ep, "width");
        // The bolt group through the end plate supplies size, standard, type and rows. The gauge
        // is passed only for exactly two columns with one gauge value; any other layout becomes a
        // check.
        var bolts = BoltThrough(r, "end plate");
        if (bolts != null)
        {
            Bolts(args, bolts, check, "boltSize", "boltStandard");
            if (bolts.Columns == 2 && bolts.Gauge.Count == 1)
            {
                args["boltGauge"] = bolts.Gauge[0];
            }
            else
            {
                check.Add($"The recipe has {bolts.Columns} bolt column(s); the builder centres exactly two on the web (boltGauge).");
            }
            args["boltRows"] = bolts.RowsFromTop;
        }
        else
        {
            check.Add("No bolt group through the end plate was recorded: give boltSize, boltGauge and boltRows from the drawing.");
        }
        args["endPlateWeldSize"] = WeldFrom(r, "end plate")?.Size;
        // Missing extensions count as 0, and a negative extension above (a plate shorter than the
        // beam) is clamped to 0.
        var above = Number(ep, "extensionAbove") ?? 0; var below = Number(ep, "extensionBelow") ?? 0;
        args["extensionAbove"] = above < 0 ? 0 : above;
        if (Detail(r, "haunch", "secondary") is { } haunchDetail)
        {
            // The builder cuts the haunch from the beam section; extensionBelow is measured below the haunch flange.
            var haunch = Number(haunchDetail, "depth") ?? 0;
            // Example: an extension of 450 below the beam and a 300 haunch give an extensionBelow
            // of 150 (rounded by Round5); a result below zero becomes 0.
            args["haunchDepth"] = haunch;
            args["haunchLength"] = Number(haunchDetail, "length");
            args["extensionBelow"] = Math.Max(0, JointGeometry.Round5(below - haunch));
            check.Add("With a haunch the builder cuts it from the beam section (web triangle and sloping flange); extensionBelow is measured below the haunch flange (worked out from the recipe; check it).");
            if (Detail(r, "web stiffener", "secondary") is { } beamStiffener)
            {
                args["beamStiffenerThickness"] = beamStiffener.Thickness;
            }
        }
        else
        {
            args["extensionBelow"] = below < 0 ? 0 : below;
        }
        // Only a web stiffener on the primary counts as a column stiffener; its weld is the one
        // from the stiffener to a part labelled column.
        var columnStiffener = r.Details.FirstOrDefault(d => d.Role == "web stiffener" && d.On == "primary");
        if (columnStiffener != null)
        {
            args["columnStiffenerThickness"] = columnStiffener.Thickness;
            args["stiffenerWeldSize"] = r.Welds.FirstOrDefault(w => w.From == "web stiffener" && w.To.StartsWith("column", StringComparison.Ordinal))?.Size;
        }
        // The raw extensions are tested here, so a plate 20 short above still gets this check,
        // although extensionAbove was clamped to 0.
        if (above < -5 || below < -5)
        {
            check.Add("The recipe's end plate is shorter than the beam depth (a partial-depth plate); the builder makes flush or extended plates only.");
        }
        args["dryRun"] = true;
        // Clean drops every argument left null (a missing width, weld or bolt), so the builder
        // falls back to its own defaults.
        return new BuildDraftDto("obdedor_build_end_plate_connection", Clean(args), "End plate to the column flange, from the recipe's numbers.", check);
    }

    private static BuildDraftDto BeamToBeam(JointRecipe r, RecipeDetail ep)
    {
        Dictionary<string, object?> args = new(StringComparer.Ordinal);
        List<string> check = ["primary and secondary: give the beams, or select them in Tekla."];
        args["plateThickness"] = ep.Thickness;
        args["plateWidth"] = Number(ep, "width");
        // Same bolt handling as the column end plate; here, though, a recipe without a bolt group
        // adds no check and simply leaves the bolt arguments out.
        var bolts = BoltThrough(r, "end plate");
        if (bolts != null)
        {
            Bolts(args, bolts, check, "boltSize", "boltStandard");
            if (bolts.Columns == 2 && bolts.Gauge.Count == 1)
            {
                args["boltGauge"] = bolts.Gauge[0];
            }
            else
            {
                check.Add($"The recipe has {bolts.Columns} bolt column(s); the builder centres exactly two on the web (boltGauge).");
            }
            args["boltRows"] = bolts.RowsFromTop;
        }
        args["endPlateWeldSize"] = WeldFrom(r, "end plate")?.Size;
        // Negative extensions are clamped to 0, so a partial-depth plate is drafted as flush.
        args["extensionAbove"] = Math.Max(0, Number(ep, "extensionAbove") ?? 0);
        args["extensionBelow"] = Math.Max(0, Number(ep, "extensionBelow") ?? 0);
        if (Detail(r, "side plate", "primary") is { } side)
        {
            // The side plate's size string is read with its first value as height and its second
            // as length.
            var (height, length) = Sizes(side);
            args["sidePlateThickness"] = side.Thickness;
            args["sidePlateHeight"] = height;
            args["sidePlateLength"] = length;
            args["sidePlateWeldSize"] = WeldFrom(r, "side plate")?.Size;
        }
        args["dryRun"] = true;
        return new BuildDraftDto("obdedor_build_beam_to_beam_connection", Clean(args), "End plate on the secondary bolted to the primary's web"
            + (args.ContainsKey("sidePlateThickness") ? " through a side plate across its flange tips." : "."), check);
    }

    private static BuildDraftDto FinPlate(JointRecipe r, RecipeDetail fin)
    {
        Dictionary<string, object?> args = new(StringComparer.Ordinal);
        List<string> check = ["primary and secondary: give the members, or select them in Tekla.",
            "plateSide: the recipe's plate is on one side of the beam web; the dry run names the side's global direction."];
        args["plateThickness"] = fin.Thickness;
        args["plateHeight"] = Number(fin, "plateHeight");
        args["plateWidth"] = Number(fin, "plateWidth");
        args["topOffset"] = Number(fin, "topOffset");
        // All bolt fields, including columns and the distance of the first line from the face,
        // come from the group through the fin plate; the gauge is passed only for two columns with
        // one gauge value.
        var bolts = BoltThrough(r, "fin plate");
        if (bolts != null)
        {
            Bolts(args, bolts, check, "boltSize", "boltStandard");
            args["boltRows"] = bolts.RowsFromTop;
            args["firstBoltLineFromFace"] = bolts.FirstLineFromFace;
            args["boltColumns"] = bolts.Columns;
            if (bolts.Columns == 2 && bolts.Gauge.Count == 1)
            {
                args["boltGauge"] = bolts.Gauge[0];
            }
        }
        args["weldSize"] = WeldFrom(r, "fin plate")?.Size;
        // Copes are cuts, not parts, so the recipe can show only "other" parts on the secondary;
        // when it does, the user is asked to check the copes.
        if (r.Details.Any(d => d.Role == "other" && d.On == "secondary"))
        {
            check.Add("The recipe has other parts on the secondary (a cope cutter is not a part; check copes in the example joint and give topCopeDepth/Length).");
        }
        args["dryRun"] = true;
        return new BuildDraftDto("obdedor_build_fin_plate_connection", Clean(args), "Fin plate shop-welded to the primary and bolted to the secondary's web.", check);
    }

    private static BuildDraftDto BasePlate(JointRecipe r, RecipeDetail plate)
    {
        Dictionary<string, object?> args = new(StringComparer.Ordinal);
        List<string> check = ["column: give it, or select the one vertical column in Tekla."];
        args["plateThickness"] = plate.Thickness;
        // The base plate's recorded height is passed as the plate length.
        args["plateLength"] = Number(plate, "height");
        args["plateWidth"] = Number(plate, "width");
        // Offsets of 5 or less are treated as centred and left out; 12 is passed, 4 is not.
        if (Number(plate, "offsetAlong") is { } along && Math.Abs(along) > 5)
        {
            args["offsetAlong"] = along;
        }
        if (Number(plate, "offsetAcross") is { } across && Math.Abs(across) > 5)
        {
            args["offsetAcross"] = across;
        }
        var bolts = BoltThrough(r, "base plate");
        if (bolts != null)
        {
            // A rod grid uses only the first pitch and the first gauge, and Clean removes those
            // that are null when there is just one row or one column.
            Dictionary<string, object?> rods = new(StringComparer.Ordinal)
            {
                ["rows"] = bolts.Rows,
                ["columns"] = bolts.Columns,
                ["pitchAlong"] = bolts.Pitch.Count > 0 ? bolts.Pitch[0] : null,
                ["pitchAcross"] = bolts.Gauge.Count > 0 ? bolts.Gauge[0] : null,
                ["size"] = bolts.Size,
                ["standard"] = bolts.Standard,
            };
            args["anchorRods"] = Clean(rods);
            // More than one distinct pitch or gauge means the recorded layout is irregular, which
            // a regular grid cannot copy.
            if (bolts.Pitch.Distinct().Count() > 1 || bolts.Gauge.Distinct().Count() > 1)
            {
                check.Add("The anchor rods are not evenly spaced; the builder lays a regular pattern.");
            }
            check.Add("anchorRods.length (below the plate) is not in the recipe: give it from the drawing (default 400).");
        }
        else
        {
            check.Add("No anchor rods were recorded: give anchorRods from the drawing.");
        }
        args["weldSize"] = WeldFrom(r, "base plate")?.Size;
        // Base plate stiffeners are only reported, with their count and thickness, for the user to
        // add to the arguments.
        var stiffener = r.Details.FirstOrDefault(d => d.Role == "base plate stiffener");
        if (stiffener != null)
        {
            check.Add($"The recipe has {stiffener.Count} base plate stiffener(s) t{JointRecipeBuilder.F(stiffener.Thickness ?? 0)}: add them as stiffeners [{{position, side, thickness, height, width}}] from the example joint.");
        }
        args["dryRun"] = true;
        return new BuildDraftDto("obdedor_build_base_plate_connection", Clean(args), "Base plate under the column with anchor rods, from the recipe's numbers.", check);
    }

    private static BuildDraftDto Splice(JointRecipe r, RecipeDetail? flange, RecipeDetail? web)
    {
        Dictionary<string, object?> args = new(StringComparer.Ordinal);
        List<string> check = ["first and second: give the two members, or select them in Tekla.",
            "boltRows per side from the gap centre (flange plates) and boltRows/boltColumns (web plates) are not in the recipe: read them from the example joint with obdedor_get_member_frame boltGroups."];
        if (flange != null)
        {
            // Flange plates read their size string as length then width; the gauge is passed only
            // when the bolt group has a single gauge value.
            var (length, width) = Sizes(flange);
            var bolts = BoltThrough(r, "flange splice plate (outer)");
            args["flangePlates"] = Clean(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["thickness"] = flange.Thickness,
                ["length"] = length,
                ["width"] = width,
                ["gauge"] = bolts is { Gauge.Count: 1 } ? bolts.Gauge[0] : null,
                ["size"] = bolts?.Size,
                ["standard"] = bolts?.Standard,
            });
        }
        if (web != null)
        {
            // For web plates the size string's first value goes to height and its second to
            // length.
            var (length, height) = Sizes(web);
            var bolts = BoltThrough(r, "web splice plate");
            args["webPlates"] = Clean(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["thickness"] = web.Thickness,
                ["length"] = height,
                ["height"] = length,
                ["size"] = bolts?.Size,
                ["standard"] = bolts?.Standard,
            });
        }
        args["dryRun"] = true;
        // Bolt rows and columns are never filled in here, so the draft is marked partial.
        return new BuildDraftDto("obdedor_build_splice_connection", Clean(args), "Bolted cover-plate splice; a PARTIAL draft (bolt rows to add).", check);
    }

    /// <summary>Both members are hollow sections (rectangular or round).</summary>
    private static bool HollowPair(JointRecipe r) => new[] { r.PrimaryProfile, r.SecondaryProfile }
        .All(p => GussetPlanner.Classify(null, p) is "rectangular" or "round");

    private static BuildDraftDto HollowSplice(JointRecipe r, RecipeDetail endPlate)
    {
        List<string> check = ["first and second: give the two members, or select them in Tekla.",
            "gap (between the two plates) and jointPlane (vertical for a sloping chord cut plumb) are not in the recipe: measure the example joint (obdedor_get_member_frame of a plate) and compare the dry run's plates with it."];
        Dictionary<string, object?> args = new(StringComparer.Ordinal)
        {
            ["plateThickness"] = endPlate.Thickness,
            ["plateHeight"] = Number(endPlate, "height"),
            ["plateWidth"] = Number(endPlate, "width"),
            ["weldSize"] = WeldFrom(r, "end plate")?.Size
        };
        var bolts = BoltThrough(r, "end plate");
        if (bolts != null)
        {
            // The bolt type is set only for workshop bolts; for site bolts it is null, Clean drops
            // it, and the builder's default applies.
            Dictionary<string, object?> layout = new(StringComparer.Ordinal) { ["size"] = bolts.Size, ["standard"] = bolts.Standard, ["type"] = bolts.Site ? null : "workshop" };
            // Two columns read as two lines down the sides, with the rows as bolts per line. Two
            // rows read as top and bottom lines, so gauge and pitch swap roles. A pitch is passed
            // only when all recorded values are equal.
            if (bolts.Columns == 2)
            {
                layout["lines"] = "sides";
                layout["perLine"] = bolts.Rows;
                layout["pitch"] = bolts.Pitch.Distinct().Count() == 1 ? bolts.Pitch[0] : null;
                layout["gauge"] = bolts.Gauge.Count == 1 ? bolts.Gauge[0] : null;
            }
            else if (bolts.Rows == 2)
            {
                layout["lines"] = "topBottom";
                layout["perLine"] = bolts.Columns;
                layout["pitch"] = bolts.Gauge.Distinct().Count() == 1 ? bolts.Gauge[0] : null;
                layout["gauge"] = bolts.Pitch.Count == 1 ? bolts.Pitch[0] : null;
            }
            else
            {
                // Any other layout keeps only size and standard, and the check asks for another
                // line layout.
                check.Add($"The bolts ({bolts.Rows} rows x {bolts.Columns} columns) are not two lines: give bolts.lines 'all' or lay them out by hand.");
            }
            args["bolts"] = Clean(layout);
        }
        if (Detail(r, "haunch", null) is { } haunch)
        {
            var relation = haunch.Relation ?? string.Empty;
            // The haunch position is read from the relation text: "under" gives bottom, "over" or
            // "above" gives top, and anything else stays null and adds a check.
            var at = relation.IndexOf("under", StringComparison.Ordinal) >= 0 ? "bottom"
                : relation.IndexOf("over", StringComparison.Ordinal) >= 0 || relation.IndexOf("above", StringComparison.Ordinal) >= 0 ? "top" : null;
            args["haunches"] = Clean(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["at"] = at,
                ["thickness"] = haunch.Thickness,
                ["length"] = Number(haunch, "length"),
                ["depth"] = Number(haunch, "depth")
            });
            if (at == null)
            {
                check.Add("haunches.at: say which side of the tube the haunches stand on (bottom, top, sides ...); the recipe does not.");
            }
        }
        args["dryRun"] = true;
        return new BuildDraftDto("obdedor_build_splice_connection", Clean(args), "End-plate splice of two hollow sections (plateThickness and bolts), haunches as in the recipe.", check);
    }

    /// <summary>The end-plate splice no builder makes: the recipe's plates, haunches and bolts to build by hand.</summary>
    private static BuildDraftDto EndPlateSplice(JointRecipe r)
    {
        // The draft carries no tool and only dryRun, because no builder makes this joint; all the
        // numbers go into the check text instead.
        Dictionary<string, object?> args = new(StringComparer.Ordinal) { ["dryRun"] = true };
        var plates = r.Details.Where(d => (d.Role == "end plate" || d.Role == "other") && d.Thickness is > 0).ToList();
        // Describes a plate as count, role, thickness, size and side, plus its relation; for
        // example, two end plates of size 300 x 200 on the primary read as "2 x end plate
        // <thickness> (300 x 200) on the primary".
        string Describe(RecipeDetail d) => (d.Count > 1 ? d.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " x " : string.Empty)
            + d.Role + " " + JointRecipeBuilder.F(d.Thickness ?? 0) + (d.Size != null ? " (" + d.Size + ")" : string.Empty)
            + " on the " + d.On + (d.Relation != null ? ", " + d.Relation : string.Empty);
        var haunches = r.Details.Where(d => d.Role == "haunch").Select(Describe).ToList();
        // The bolt rows, columns, pitch and gauge come from the largest bolt group, while the bolt
        // summary text covers all groups.
        var bolts = r.Bolts.OrderByDescending(b => b.Bolts).FirstOrDefault();
        List<string> check = ["first and second: the two members of the splice, or select them in Tekla.",
            "No builder makes an end-plate splice of these members (obdedor_build_splice_connection takes end plates on hollow sections and bolted cover plates on I-sections); build it from this recipe's numbers: " + string.Join("; ", plates.Select(Describe))
                + (haunches.Count > 0 ? "; haunches: " + string.Join("; ", haunches) : string.Empty)
                + (bolts == null ? string.Empty
                    : $"; bolts: {DesignRules.BoltsText(r.Bolts, 2, " x ")}, {bolts.Rows} row(s) x {bolts.Columns} column(s)"
                        + (bolts.Pitch.Count > 0 ? ", pitch " + string.Join("/", bolts.Pitch.Select(JointRecipeBuilder.F)) : string.Empty)
                        + (bolts.Gauge.Count > 0 ? ", gauge " + string.Join("/", bolts.Gauge.Select(JointRecipeBuilder.F)) : string.Empty)) + ".",
            "Place the plates with obdedor_create_parts and the bolts and welds with obdedor_create_bolt_group and obdedor_create_weld from the example joint."];
        return new BuildDraftDto(null, args, "End-plate splice of two members end to end; no builder makes it, so the draft lists the recipe's numbers to build by hand.", check);
    }

    private static BuildDraftDto Gusset(JointRecipe r, RecipeDetail gusset)
    {
        // The weld size is the largest weld touching the gusset, or null when there is none (the
        // nullable Max of an empty set). braceWeldShop is true only when a gusset weld to a brace
        // is a shop weld, and it is dropped otherwise.
        Dictionary<string, object?> args = new(StringComparer.Ordinal) { ["gussetThickness"] = gusset.Thickness, ["weldSize"] = r.Welds.Where(w => w.From == "gusset" || w.To == "gusset").Max(w => (double?)w.Size), ["braceWeldShop"] = r.Welds.Any(w => (w.From == "gusset" || w.To == "gusset") && w.To.StartsWith("brace", StringComparison.Ordinal) && w.Shop) ? true : null, ["dryRun"] = true };
        List<string> check = ["primary and brace: give them, or select them in Tekla. The builder takes ONE hollow-section brace on one flange face; a shared gusset or a bolted brace is not built.",
            "The gusset outline and slot come from the brace geometry (braceEdgeOffset, braceEndFromFace, slotLength): compare the dry run with the example joint."];
        return new BuildDraftDto("obdedor_build_gusset_connection", Clean(args), "Gusset welded to the primary's flange, slotted into the brace.", check);
    }

    private static BuildDraftDto? Stiffeners(JointRecipe r)
    {
        // Only web stiffeners on the primary are drafted, and only for a pair, since they are
        // placed opposite the secondary's flanges.
        var stiffener = r.Details.Where(d => d.Role == "web stiffener" && d.On == "primary").ToList();
        if (stiffener.Count == 0 || r.SecondaryRole.Length == 0)
        {
            return null;
        }

        // The relation keys tell which flanges the stiffeners are level with; they count as pairs
        // only when every recorded arrangement starts with "pair".
        var top = stiffener.Any(d => d.RelationKey == "top");
        var bottom = stiffener.Any(d => d.RelationKey == "bottom");
        var both = stiffener.All(d => d.Arrangement is { } a && a.StartsWith("pair", StringComparison.Ordinal));
        List<string> check = ["member is the primary (the column); the opposite member is the beam framing in."];
        if (!top && !bottom)
        {
            // When the stiffeners are level with neither flange, their recorded relations are
            // quoted, so stations can be given by location instead.
            check.Add("The recipe's stiffeners are not level with the beam flanges (" + string.Join("; ", stiffener.Select(s => s.Relation)) + "): give stations as locations instead of opposite.");
        }
        if (stiffener.Any(d => d.RelationKey == "haunch"))
        {
            check.Add("One pair is level with the haunch bottom: add a location station there.");
        }
        // The stiffener weld is the first one going to the primary, whether it is labelled by the
        // role or by "primary".
        var weld = r.Welds.FirstOrDefault(w => w.From == "web stiffener" && (w.To.StartsWith(r.PrimaryRole, StringComparison.Ordinal) || w.To.StartsWith("primary", StringComparison.Ordinal)));
        var note = (both ? "Web stiffener pairs" : "Web stiffeners") + " on the " + r.PrimaryRole + " level with the " + r.SecondaryRole + "'s flanges.";
        // The flanges are "both", "top" or "bottom" as recorded, with "both" also as the fallback
        // when neither was found. The sides are both for pairs and left otherwise. A missing weld
        // is sent as 0, which Clean keeps.
        Dictionary<string, object?> args = new(StringComparer.Ordinal)
        {
            ["member"] = "<primary GUID or ID>",
            ["at"] = new List<object?> { new Dictionary<string, object?> { ["opposite"] = new Dictionary<string, object?> { ["member"] = "<secondary GUID or ID>", ["flanges"] = top && bottom ? "both" : top ? "top" : bottom ? "bottom" : "both" } } },
            ["thickness"] = stiffener[0].Thickness,
            ["sides"] = both ? "both" : "left",
            ["weldSize"] = weld?.Size ?? 0,
            ["dryRun"] = true
        };
        if (!both)
        {
            check.Add("The recipe's stiffeners are on one side only: pick left or right (the dry run names both global directions).");
        }
        return new BuildDraftDto("obdedor_add_stiffeners", Clean(args), note, check);
    }

    /// <summary>
    /// Removes only top-level null values; the nested dictionaries are cleaned where they are
    /// built.
    /// </summary>
    private static Dictionary<string, object?> Clean(Dictionary<string, object?> args) =>
        args.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

    /// <summary>
    /// A null wanted role matches any role; otherwise the roles must be equal, ignoring case.
    /// </summary>
    internal static bool RoleMatches(string? want, string have) => want == null || string.Equals(want, have, StringComparison.OrdinalIgnoreCase);

}
