using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
/// <summary>
/// One component instance, reduced to what an inventory needs. The search reads the model once and
/// reduces every instance to this, so the grouping can run over facts without the model object.
/// </summary>
public sealed record ComponentInstanceFacts(
    int Id,
    string Kind,
    string Name,
    int Number,
    string Status,
    string PrimaryProfile,
    IReadOnlyList<string> SecondaryProfiles);

/// <summary>
/// Everything an inventory of the components made in a model needs: grouped by name and number,
/// what the numbers mean, and what to hand the model afterwards. Keeping the grouping and the
/// messages here lets a test build instances by hand and look at every phrase the caller will read,
/// without a model.
/// </summary>
public static class ComponentInventory
{
    /// <summary>Refuse to scan more instances than this: above it the reply is a token bomb.</summary>
    public const int MaxComponents = 2_000_000;

    /// <summary>Cap on the types listed.</summary>
    public const int MaxTypesListed = 200;

    /// <summary>Instance ids kept per type: enough to call a tool next, small enough not to flood.</summary>
    public const int MaxExampleIds = 3;

    /// <summary>Profile pairs kept per type, most used first; past five the tail is noise.</summary>
    public const int MaxProfilePairs = 5;

    /// <summary>Parameter names listed per custom type.</summary>
    public const int MaxParameterNames = 8;

    /// <summary>The how of a connection or a detail (it is joined the same way).</summary>
    public const string JoinsHow = "joins";

    /// <summary>The how of the component behind a detail (made the plate).</summary>
    public const string MadePlatesHow = "made-plates";

    /// <summary>
    /// Names where a component comes from by its number: system, custom, plug-in or a plain number.
    /// The words must stay the same everywhere: the inventory, the joint reading, the strings a
    /// caller parses and the sentences a person reads. Do not build them inline.
    /// </summary>
    public static string Origin(int number)
    {
        // Every positive number counts as a system component. Zero and the negatives other than -1
        // and -100000 fall through to "number N", so a zero reads "number 0".
        if (number > 0) return "system";
        return number switch
        {
            -1 => "custom",
            -100000 => "plug-in",
            _ => "number " + number.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// One component, named the way a person says it: whether the number makes it a system, plug-in,
    /// custom or numbered component, its type when one is given, its name, and its number and id.
    /// Every reply about components says it this way.
    /// </summary>
    public static string Words(string type, string name, int number, int id)
    {
        // Everything below keys off the origin word, so a change to the words in Origin must be
        // matched here.
        string origin = Origin(number);
        string kind = origin switch
        {
            "system" => "system",
            "plug-in" => "plug-in",
            "custom" => "custom component",
            _ => "component",
        };
        // A null type or the bare word "component" adds no type. A system component still gets "
        // component" so it reads "system component X" and not "system X".
        string lower = (type ?? string.Empty).ToLowerInvariant();
        string what = lower.Length == 0 || lower == "component"
            ? (kind == "system" ? " component" : string.Empty)
            : " " + lower;
        // A blank name becomes "(no name)". Example: Words("Connection", " End plate ", 144, 12)
        // gives "system connection End plate (144, 12)".
        return kind + what + " " + (string.IsNullOrWhiteSpace(name) ? "(no name)" : name.Trim())
            + " (" + number.ToString(CultureInfo.InvariantCulture) + ", id " + id.ToString(CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>A filter matches a name containing it, ignoring case; no filter matches everything.</summary>
    public static bool Matches(string filter, string name)
        => string.IsNullOrWhiteSpace(filter)
           || (name ?? string.Empty).IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The grouping key, used where a caller saw a component and wants the same group.</summary>
    public static string Key(string name, int number)
        => (name ?? string.Empty).Trim() + "\u0001" + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Group the instances by what distinguishes two components: the name and the number. Profile
    /// pairs are counted only for instances with a primary profile, and a status is counted only
    /// where it is not OK. Where the parameters map holds the group's key, a null entry marks the
    /// dialog file as not found; otherwise its names are the parameters that can be changed.
    /// Groups are ordered by count, then name, then number.
    /// </summary>
    public static List<ComponentTypeInventoryDto> Group(
        IEnumerable<ComponentInstanceFacts> instances,
        IReadOnlyDictionary<string, IReadOnlyList<string>> parameters = null)
    {
        var groups = new List<ComponentTypeInventoryDto>();
        // The key is trimmed, so names that differ only in surrounding spaces fall in one group.
        // Comparison is ordinal, so a difference in case makes a separate group.
        foreach (var g in instances.GroupBy(i => Key(i.Name, i.Number), StringComparer.Ordinal))
        {
            var members = g.ToList();
            // GroupBy never yields an empty group, so members[0] always exists. The shown name and
            // number come from whichever instance was first in the input.
            var first = members[0];
            // One name and number can be made by several kinds. They are joined sorted, so the
            // same model always gives the same string.
            var kinds = members.Select(i => i.Kind).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();

            // Most-used pairs first.
            var pairs = members.Where(i => !string.IsNullOrWhiteSpace(i.PrimaryProfile))
                .GroupBy(i => Pair(i), StringComparer.Ordinal)
                .Select(g2 => (Pair: g2.Key, Count: g2.Count()))
                .OrderByDescending(p => p.Count).ThenBy(p => p.Pair, StringComparer.Ordinal)
                .ToList();
            // With seven distinct pairs, five lines are kept and a sixth reads "... 2 more
            // pair(s)".
            var pairLines = pairs.Take(MaxProfilePairs)
                .Select(p => p.Pair + " (" + p.Count.ToString(CultureInfo.InvariantCulture) + ")").ToList();
            if (pairs.Count > MaxProfilePairs)
                pairLines.Add("... " + (pairs.Count - MaxProfilePairs).ToString(CultureInfo.InvariantCulture) + " more pair(s)");

            // A null or empty status is not counted as a problem; only a non-empty status other
            // than STATUS_OK is.
            var problems = members.Where(i => !string.IsNullOrEmpty(i.Status) && i.Status != "STATUS_OK")
                .GroupBy(i => i.Status, StringComparer.Ordinal)
                .ToDictionary(g2 => g2.Key, g2 => g2.Count(), StringComparer.Ordinal);

            int? parameterCount = null;
            IReadOnlyList<string> parameterNames = null;
            string dialog = null;
            // The lookup uses Key(), so a parameters map must be built with Key() too. Otherwise
            // no group finds its entry and Dialog stays null.
            if (parameters != null && parameters.TryGetValue(g.Key, out var names))
            {
                // A null list means the dialog file was not found. An empty list means the file
                // was found and exposes nothing, and it gets a different sentence.
                if (names == null)
                {
                    dialog = "No dialog file (.inp) of this custom component was found, so its exposed parameters are unknown.";
                }
                else
                {
                    parameterCount = names.Count;
                    // Parameters keeps the full count even when the names are cut to
                    // MaxParameterNames.
                    parameterNames = names.Count == 0 ? null : names.Take(MaxParameterNames).ToList();
                    dialog = names.Count == 0
                        ? "Its dialog exposes no parameters: everything is fixed in the definition (custom component editor only)."
                        : "Only these " + names.Count.ToString(CultureInfo.InvariantCulture) + " parameter(s) can be changed (obdedor_modify_component); the rest is fixed in the definition.";
                }
            }
            groups.Add(new ComponentTypeInventoryDto(
                Name: first.Name.Trim(),
                Number: first.Number,
                Kind: string.Join("/", kinds),
                Origin: Origin(first.Number),
                Count: members.Count,
                ExampleIds: members.Select(i => i.Id).OrderBy(i => i).Take(MaxExampleIds).ToList(),
                ProfilePairs: pairLines,
                ExposedParameters: parameterCount,
                Parameters: parameterNames,
                Problems: problems.Count > 0 ? problems : null,
                Note: dialog));
        }
        // Larger groups come first. Ties break on name ignoring case, then on number, so the order
        // is stable between runs.
        return groups.OrderByDescending(t => t.Count).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Number).ToList();
    }

    /// <summary>"member" -> "secondary" for one instance, or "on member" where there is no secondary.</summary>
    public static string Pair(ComponentInstanceFacts i)
    {
        // Called only for instances with a non-blank primary profile. The null guard covers other
        // callers.
        string primary = (i.PrimaryProfile ?? string.Empty).Trim();
        // The secondaries are sorted, so the same members attached in any order give one pair and
        // are counted together.
        var secondaries = i.SecondaryProfiles.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .OrderBy(s => s, StringComparer.Ordinal).ToList();
        return secondaries.Count == 0 ? "on " + primary : primary + " -> " + string.Join(" + ", secondaries);
    }

    /// <summary>
    /// The sentence at the top of the answer. It always reports the whole count and, when the
    /// profile reading stopped early, says how far it got: a caller that reads only the sentence
    /// still knows what matches. The nudge toward reuse appears only where a custom or plug-in
    /// type was listed.
    /// </summary>
    public static string Message(IReadOnlyList<ComponentTypeInventoryDto> types, int components, int inputsRead, string filter, bool scanCapped, int listed)
    {
        string where = string.IsNullOrWhiteSpace(filter) ? string.Empty : " whose name contains '" + filter.Trim() + "'";
        // A filtered empty result tells the caller how to list every type. An unfiltered one does
        // not, because no filter would help.
        if (components == 0)
        {
            return "No components" + where + " in the model" + (scanCapped ? " among the first " + MaxComponents.ToString(CultureInfo.InvariantCulture) + " read." : ".")
                + (string.IsNullOrWhiteSpace(filter) ? string.Empty : " Without name, wholeModel=true lists every type.");
        }
        var sentence = new List<string>
        {
            components.ToString(CultureInfo.InvariantCulture) + " component(s)" + where + " of "
                + types.Count.ToString(CultureInfo.InvariantCulture) + " type(s): "
                + string.Join(", ", types.Take(6).Select(t => t.Name + " (" + t.Origin + ", " + t.Count.ToString(CultureInfo.InvariantCulture) + ")"))
                + (types.Count > 6 ? ", ..." : string.Empty) + ".",
        };
        // This relies on the exact words from Origin. Numbered or system types never produce the
        // reuse advice.
        var reusable = types.Where(t => t.Origin == "custom" || t.Origin == "plug-in").ToList();
        if (reusable.Count > 0)
        {
            var example = reusable[0];
            // If the first reusable type has no id, the "<id>" text is left in the command for the
            // caller to fill.
            string got = example.ExampleIds.Count > 0 ? example.ExampleIds[0].ToString(CultureInfo.InvariantCulture) : "<id>";
            sentence.Add(reusable.Count.ToString(CultureInfo.InvariantCulture) + " custom/plug-in type(s) make "
                + reusable.Sum(t => t.Count).ToString(CultureInfo.InvariantCulture) + " instance(s): they exist in this model (and wherever their definition is imported), and only their exposed parameters can be changed. obdedor_get_component " + got
                + " shows what one made; to put one on other joints: obdedor_save_connection(name, fromComponent: \"" + got + "\") (a connection, detail or component), then obdedor_apply_connection (allJoints=true for many joints, or many members of a detail); obdedor_insert_component (name, number) for one joint.");
        }
        // Counts come from the full scan, and only the profile reading stopped. The sentence says
        // so, so the totals are not read as partial.
        if (inputsRead < components)
            sentence.Add("Member profiles were read for " + inputsRead.ToString(CultureInfo.InvariantCulture) + " of " + components.ToString(CultureInfo.InvariantCulture) + " instance(s) (time limit); the counts are complete.");
        if (scanCapped)
            sentence.Add("TRUNCATED: only the first " + MaxComponents.ToString(CultureInfo.InvariantCulture) + " components of the model were read; narrow with name.");
        // listed is how many types the caller actually returns. Types.Count is how many exist.
        if (listed < types.Count)
            sentence.Add("Only the " + listed.ToString(CultureInfo.InvariantCulture) + " largest types are listed; narrow with name.");
        return string.Join(" ", sentence);
    }

    /// <summary>
    /// The joint reading, in one sentence: what joins the two members, named the way every
    /// component is named: system/plug-in/custom/numbered, type, name and id; a custom or plug-in
    /// one says that only its exposed parameters can be changed. Plates are reported after it and
    /// say which plate is which. A plate is not a component.
    /// </summary>
    public static string JointSentence(
        IReadOnlyList<JointComponentDto> components,
        IReadOnlyList<string> handPlates,
        bool platesLooked)
        => JointSentence(components, handPlates, platesLooked, null);

    /// <summary>
    /// The joint reading, in one sentence: what joins the two members, then the plates made by a
    /// component and the plates modelled by hand. Where no connection joins them and a reason for
    /// a joint made by hand is given, that reason is said as the caller wrote it.
    /// </summary>
    public static string JointSentence(
        IReadOnlyList<JointComponentDto> components,
        IReadOnlyList<string> handPlates,
        bool platesLooked,
        string joinedByHand)
    {
        // The kinds are told apart only by the How strings; any other How value is ignored in this
        // sentence.
        var connections = components.Where(c => c.How == JoinsHow).ToList();
        var detailed = components.Where(c => c.How == MadePlatesHow).ToList();
        var sentence = new List<string>();
        if (connections.Count > 0)
        {
            // The exposed-parameters note applies when any connection or detail component is
            // custom or plug-in, not only the first one named.
            sentence.Add("Made by " + string.Join(" and ", connections.Select(c => Words(c.Type, c.Name, c.Number, c.Id)))
                + (connections.Concat(detailed).Any(c => Origin(c.Number) is "custom" or "plug-in") ? " (only its exposed parameters can be changed)" : string.Empty)
                + "; obdedor_get_component " + connections[0].Id.ToString(CultureInfo.InvariantCulture) + " lists its parts, bolts and welds.");
        }
        foreach (var d in detailed)
        {
            // A null PlateIds list still produces a sentence, ending "Plates  at the joint were
            // made by ...".
            var got = d.PlateIds ?? Array.Empty<int>();
            string plates = (got.Count == 1 ? "Plate" : "Plates") + " " + string.Join(", ", got.Select(p => p.ToString(CultureInfo.InvariantCulture)))
                + " at the joint " + (got.Count == 1 ? "was" : "were") + " made by " + Words(d.Type, d.Name, d.Number, d.Id) + ".";
            sentence.Add(plates);
        }
        if (handPlates.Count > 0)
            sentence.Add("Not made by a component (modelled by hand): " + string.Join(", ", handPlates) + ".");
        // A reason given by hand replaces the "no connection" sentence only when no connection
        // exists, even if detail plates were found.
        if (connections.Count == 0 && !string.IsNullOrWhiteSpace(joinedByHand))
            sentence.Add("Joined by hand, not by a connection or seam: " + joinedByHand.Trim() + ".");
        else if (connections.Count == 0 && detailed.Count == 0)
            sentence.Add("No connection or seam joins these two members" + (platesLooked ? handPlates.Count > 0 ? "." : " and no component made a plate at the joint." : " (detail plates are traced to their component with picture=true).") + " Modelled by hand, or not connected yet.");
        return string.Join(" ", sentence);
    }

}
}
