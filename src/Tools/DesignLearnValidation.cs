using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Validation of the arguments `design_learn` checks a drawing against a model
/// with — the `maxFindings` cap, the `sections` selection, and the kind/name a
/// suggestion is phrased in. Deterministic (no Tekla), so the rules are tested
/// on their own: the report is capped, and the caps must be REPORTED — a
/// clamped value or an unknown section is refused with what IS accepted
/// rather than applied silently.
/// </summary>
internal static class DesignLearnValidation
{
    /// <summary>Default and ceiling for `maxFindings`. 500 is already far more
    /// than any drawing description lists; the default keeps the common check
    /// short enough to read in one pass.</summary>
    public const int DefaultMaxFindings = 60;
    /// <summary>
    /// Also the bound quoted back when maxFindings is refused, so changing it changes the message.
    /// </summary>
    public const int MaxMaxFindings = 500;

    /// <summary>Default and bounds for `maxChars`, the size cap of a
    /// `suggest_joints` report.</summary>
    public const int DefaultMaxChars = 40000;
    public const int MinMaxChars = 2000;
    public const int MaxMaxChars = 400000;

    /// <summary>Resolves `sections` against the known names, case-insensitively,
    /// keeping the canonical spelling and dropping repeats. Refused when a name
    /// is not a section of the report, or when nothing was selected — naming a
    /// section out of existence must not quietly report every section.</summary>
    public static IReadOnlyList<string> Sections(IReadOnlyList<string> sections, IReadOnlyList<string> all, string parameter)
    {
        // Null means the argument was omitted and selects every section; an empty list is a
        // different request and is refused.
        if (sections is null) return all;
        if (sections.Count == 0)
            throw new ArgumentException(
                $"{parameter} was given as an empty list. Omit it for all, or name some of: {string.Join(", ", all)}.");

        var chosen = new HashSet<string>(StringComparer.Ordinal);
        var unknown = new List<string>();
        foreach (var raw in sections)
        {
            // A null entry is compared as an empty string and so is reported as unknown rather
            // than throwing.
            var hit = all.FirstOrDefault(
                s => string.Equals(s, (raw ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit is null) unknown.Add($"'{raw}'");
            else chosen.Add(hit);
        }
        if (unknown.Count > 0)
            throw new ArgumentException(
                $"Unknown {parameter} {string.Join(", ", unknown)}. Known: {string.Join(", ", all)}.");
        // The result follows the order of all, not the order the caller gave, and each section
        // appears once.
        return all.Where(chosen.Contains).ToList();
    }

    /// <summary>
    /// Sizes a `suggest_joints` report to `maxChars`: drop trailing recipes
    /// (greedy in rank order), then connection groups (in row order), until
    /// the serialized document fits, and DECLARE what was left out and which
    /// parameter trades the two off.
    /// </summary>
    public static (JointSuggestionDto Suggestion, string Note) TrimJointSuggestion(
        JointSuggestionDto suggestion, int maxChars)
    {
        // Sizes are measured with the same serializer options the tool answers with, so the budget
        // matches the text actually sent.
        static int Size(object o) => System.Text.Json.JsonSerializer.Serialize(o, ToolJson.Options).Length;

        // The base is the document with no recipes and no groups; the separators between items are
        // not counted, so the real text can run slightly past maxChars.
        var baseSize = Size(suggestion with { Recipes = Array.Empty<SuggestedJointRecipeDto>(), Groups = null });
        var budget = maxChars;

        var recipes = new List<SuggestedJointRecipeDto>();
        foreach (var r in suggestion.Recipes)
        {
            var size = Size(r);
            // The first recipe is always kept even when it alone overruns the budget, so a report
            // never has zero recipes when some exist.
            if (recipes.Count > 0 && baseSize + size > budget) break;
            recipes.Add(r);
            baseSize += size;
        }

        var groups = new List<SuggestedJointGroupDto>();
        foreach (var g in suggestion.Groups ?? Array.Empty<SuggestedJointGroupDto>())
        {
            var size = Size(g);
            // Groups get no such guarantee and are only added while they fit after the recipes,
            // e.g. base 1000 plus recipes 38000 leaves 1000 of 40000 for groups.
            if (baseSize + size > budget) break;
            groups.Add(g);
            baseSize += size;
        }

        var droppedRecipes = suggestion.Recipes.Count - recipes.Count;
        var droppedGroups = (suggestion.Groups?.Count ?? 0) - groups.Count;
        // When nothing was dropped the original object is returned unchanged with an empty note.
        if (droppedRecipes == 0 && droppedGroups == 0) return (suggestion, string.Empty);

        var dropped = new List<string>();
        if (droppedRecipes > 0)
            dropped.Add($"{droppedRecipes} of {suggestion.Recipes.Count} recipe(s) (the first {recipes.Count} are the closest)");
        if (droppedGroups > 0)
            dropped.Add($"{droppedGroups} connection group(s)");

        var note =
            $" Left out to stay under maxChars {maxChars}: {string.Join(" and ", dropped)}; raise maxChars (up to {MaxMaxChars}) or narrow the question with jointType, primaryRole/secondaryRole "
          + "or the exact profiles to read them.";

        // An empty group list becomes null, matching a suggestion that had no groups.
        return (suggestion with { Recipes = recipes, Groups = groups.Count > 0 ? groups : null }, note);
    }

    /// <summary>Resolves an integer argument to its value after refusing one
    /// outside the documented `[min, max]` range, spelling both bounds out —
    /// the caller must never be answered with a different value than it asked
    /// for.</summary>
    public static int Range(int? value, int fallback, int min, int max, string name)
    {
        // The fallback is checked against the bounds too, so a default outside [min, max] throws
        // even when nothing was given.
        var requested = value ?? fallback;
        if (requested < min || requested > max)
            throw new ArgumentException(
                $"{name} must be from {min.ToString(System.Globalization.CultureInfo.InvariantCulture)} to {max.ToString(System.Globalization.CultureInfo.InvariantCulture)}; got {requested.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
        return requested;
    }

    /// <summary>
    /// Resolves and validates `primary`/`secondary` — the target joint of
    /// `action=suggest, kind=joint`, given like an `edit` target:
    /// both or neither, well-formed, not the same member.
    /// Refused outright when the call is not `suggest kind=joint` — a target
    /// joint addressed at any other call is a reading the tool would give for
    /// something the caller did not ask.
    /// </summary>
    public static (string Primary, string Secondary)? TargetJoint(string primary, string secondary, string action, string kind)
    {
        if (primary is null && secondary is null) return null;
        // Checked before completeness, so a single member given on the wrong call reports the
        // wrong call, not the missing member.
        if (action != "suggest" || !string.Equals((kind ?? string.Empty).Trim(), "joint", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "primary and secondary name the target joint of action=suggest kind=joint; they do not apply here (check takes guids or selection).");
        if (string.IsNullOrWhiteSpace(primary) || string.IsNullOrWhiteSpace(secondary))
            throw new ArgumentException(
                "Give both primary and secondary (the target joint's two members, GUID or ID), or neither.");

        var a = primary.Trim();
        var b = secondary.Trim();
        foreach (var (ident, which) in new[] { (a, "primary"), (b, "secondary") })
            if (!ModelEditValidation.IsWellFormedIdentifier(ident))
                throw new ArgumentException(
                    $"{which} '{ident}' is neither a GUID nor a Tekla object ID (a positive number, as Inquire shows).");
        // Same-member comparison ignores case, so GUIDs that differ only in letter case count as
        // one member.
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("primary and secondary are the same member.");

        return (a, b);
    }

    /// <summary>Like <see cref="Role"/>, but also accepts the named joint roles
    /// a catalogue palette carries in the same `jointPalette` field
    /// (<c>LearnRoles.NamedRoles</c>): a family derived from a released palette
    /// keeps the joint's name as its grouping key, and the same vocabulary must
    /// be able to STATE that key as a target.</summary>
    public static string JointRole(string role, string name)
    {
        // Named joint roles are matched after trimming and lower-casing; anything else falls
        // through to the part-role check and its refusal.
        var normalised = (role ?? string.Empty).Trim().ToLowerInvariant();
        return LearnRoles.NamedRoles.Contains(normalised) ? normalised : Role(role, name);
    }

    /// <summary>Normalises a `primaryRole`/`secondaryRole` argument: lower
    /// case, checked against the part-role vocabulary a catalogue profile
    /// carries. Refused rather than ignored — a misspelt role that silently
    /// matched nothing would report a kind as unknown for the wrong reason.</summary>
    public static string Role(string role, string name)
    {
        // A blank role means no filter and returns null instead of being refused.
        if (string.IsNullOrWhiteSpace(role)) return null;
        var normalised = role.Trim().ToLowerInvariant();
        var valid = PartRoles.AllRoles.ToList();
        if (!valid.Contains(normalised))
            throw new ArgumentException(
                $"{name} '{role}' is not a role; use one of: {string.Join(", ", valid)}.");
        return normalised;
    }
}
