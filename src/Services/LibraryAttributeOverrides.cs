using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The caller's overrides of a library component's dialog attributes: validated, turned into the
/// exact values to bake, and merged onto its saved attributes. Pure (no Tekla, no I/O).
/// </summary>
/// <remarks>
/// The dialog is the whole contract. An override sets one of the dialog's named fields by the
/// attribute name (<c>P1</c>) or by its label (the dialog text <c>Stiffener Creation</c>). A value
/// the dialog refuses is rejected here, saying what the dialog offers.
/// </remarks>
public static class LibraryAttributeOverrides
{
    /// <summary>
    /// The count is checked before any entry is read, so 51 overrides are refused even if all are
    /// valid.
    /// </summary>
    public const int MaxOverrides = 50;

    private static readonly string[] Types = { "string", "int", "double" };

    /// <summary>
    /// Shape-checks the given <c>attributes</c> entries: name and value present, type
    /// string|int|double, distinct names, at most <see cref="MaxOverrides"/>.
    /// </summary>
    public static List<AttributeOverrideDto> CheckShape(IReadOnlyList<AttributeOverrideDto>? overrides, string label)
    {
        var result = new List<AttributeOverrideDto>();
        if (overrides == null)
        {
            return result;
        }

        if (overrides.Count > MaxOverrides)
        {
            throw new ArgumentException($"{label}: at most {MaxOverrides} attribute overrides (got {overrides.Count}).");
        }

        // Case-insensitive, so "p1" and "P1" count as the same name here, although Resolve matches
        // attribute names exactly first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < overrides.Count; i++)
        {
            // Entries are checked in order and the first fault throws; later entries are not
            // reported.
            var entry = overrides[i] ?? throw new ArgumentException($"{label}[{i}] is null.");
            ModelEditValidation.RejectUnknownKeys(entry.UnknownKeys, $"{label}[{i}]", "name, value, type");
            var name = entry.Name?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException($"{label}[{i}].name is required: an attribute name (e.g. P1) or its dialog label (e.g. 'Stiffener Creation').");
            }

            if (entry.Value == null)
            {
                throw new ArgumentException($"{label}[{i}] ('{name}'): value is required.");
            }

            // An empty or missing type becomes null, meaning the dialog's own type decides later.
            var type = entry.Type?.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(type) && !Types.Contains(type))
            {
                throw new ArgumentException($"{label}[{i}] ('{name}'): type '{entry.Type}' is not string, int or double (or omit it: the dialog's type is used).");
            }

            if (!seen.Add(name))
            {
                throw new ArgumentException($"{label}: '{name}' is given more than once.");
            }

            result.Add(new AttributeOverrideDto(name, entry.Value, string.IsNullOrEmpty(type) ? null : type));
        }

        return result;
    }

    /// <summary>
    /// Resolves the overrides against the dialog fields: the exact values to bake (for the caller's
    /// ledger) and their notes. When some do not resolve, <c>refusal</c> says everything at once.
    /// The dialog's own type is authoritative (a mismatch is refused, except that an int field takes
    /// the value as int); a name not in the dialog is refused with what can be overridden.
    /// </summary>
    public static (List<ComponentAttributeDto> Attributes, List<string> Notes, string? Refusal) Resolve(
        IReadOnlyList<AttributeOverrideDto> overrides,
        IReadOnlyList<ExposedParameter>? exposed,
        IReadOnlyList<ComponentAttributeDto> saved,
        string componentName,
        string? exposedSource)
    {
        var notes = new List<string>();
        // No overrides is never a refusal, even when the component exposes nothing.
        if (overrides.Count == 0)
        {
            return (new List<ComponentAttributeDto>(), notes, null);
        }

        // Fields without an attribute name can never be targeted, so they are dropped before any
        // matching.
        var fields = (exposed ?? Array.Empty<ExposedParameter>()).Where(f => !string.IsNullOrWhiteSpace(f.Attribute)).ToList();
        if (fields.Count == 0)
        {
            return (new List<ComponentAttributeDto>(), notes,
                $"'{componentName}' exposes no parameter that can be overridden ({(exposed == null ? "no dialog definition was read: " + (exposedSource ?? "unknown") : "its dialog defines no field")}). Everything in it is fixed inside the definition and can only be changed in Tekla's custom component editor, so attributes cannot be given.");
        }

        var resolved = new List<ComponentAttributeDto>();
        var problems = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in overrides)
        {
            var name = entry.Name.Trim();
            // An exact, case-sensitive attribute match wins over any case-insensitive or label
            // match.
            ExposedParameter? field = fields.FirstOrDefault(f => string.Equals(f.Attribute, name, StringComparison.Ordinal));
            if (field == null)
            {
                var byName = fields.Where(f => string.Equals(f.Attribute, name, StringComparison.OrdinalIgnoreCase)).Select(f => f.Attribute).Distinct().ToList();
                var byLabel = fields.Where(f => string.Equals(f.Label.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToList();
                // A case-insensitive name match is taken only when it points at one attribute;
                // labels are tried next.
                if (byName.Count == 1)
                {
                    field = fields.First(f => f.Attribute == byName[0]);
                }
                else if (byLabel.Select(f => f.Attribute).Distinct().Count() == 1)
                {
                    field = byLabel[0];
                    notes.Add($"'{name}' is the dialog label of {field.Attribute}.");
                }
                else if (byLabel.Count > 1)
                {
                    problems.Add($"the label '{name}' names several parameters ({string.Join(", ", byLabel.Select(f => f.Attribute).Distinct())}): use the attribute name");
                    continue;
                }
            }

            if (field == null)
            {
                problems.Add($"'{name}' is not an exposed parameter");
                continue;
            }

            // Ordinal on the resolved attribute, so "P1" and the label "Stiffener Creation" that
            // maps to P1 collide here even though CheckShape let both through.
            if (!seen.Add(field.Attribute))
            {
                problems.Add($"{field.Attribute} is given twice (by name and by label)");
                continue;
            }

            var savedType = saved.FirstOrDefault(s => string.Equals(s.Name, field.Attribute, StringComparison.Ordinal))?.Type;
            // An int field accepts the value whatever type was given: the dialog type wins and a
            // note records the override of the given type.
            if (field.Type == "int" || (field.Type == null && savedType == "int"))
            {
                // On/off fields also accept yes/no and true/false words, which are turned into 1
                // or 0.
                var yesNo = ComponentDialogCatalog.IsYesNo(field.TypeWord);
                if (!ComponentValidation.TryIntValue(entry.Value, yesNo, out var parsed))
                {
                    problems.Add(yesNo
                        ? $"{field.Attribute} ({field.Label}) is an on/off field: give 1 or 0 (yes/no, true/false); '{entry.Value}' is none of them"
                        : $"{field.Attribute} ({field.Label}) is an int field: give a whole number; '{entry.Value}' is not one");
                    continue;
                }

                if (entry.Type != null && entry.Type != "int")
                {
                    notes.Add($"{field.Attribute} is written as int {parsed.ToString(CultureInfo.InvariantCulture)} (the dialog field is {field.TypeWord ?? "int"}; type {entry.Type} was given).");
                }

                resolved.Add(new ComponentAttributeDto(field.Attribute, parsed.ToString(CultureInfo.InvariantCulture), "int"));
                continue;
            }

            // Precedence: given type, then dialog type, then the saved attribute's type, then
            // string.
            var type = entry.Type ?? field.Type ?? savedType ?? "string";
            if (entry.Type != null && field.Type != null && !string.Equals(entry.Type, field.Type, StringComparison.Ordinal))
            {
                problems.Add($"{field.Attribute} ({field.Label}) is a {field.Type} field; type {entry.Type} was given");
                continue;
            }

            try
            {
                // Parsing only validates the value; the result is discarded and the value is kept
                // as text.
                ComponentValidation.ParseAttributes(new[] { new ComponentAttributeDto(field.Attribute, entry.Value, type) }, 200);
            }
            catch (ModelEditValidationException error)
            {
                problems.Add($"{field.Attribute} ({field.Label}): {error.Message}");
                continue;
            }

            // Strings keep surrounding spaces as given; int and double values are trimmed.
            resolved.Add(new ComponentAttributeDto(field.Attribute, type == "string" ? entry.Value : entry.Value.Trim(), type));
        }

        // All problems are collected first, so one refusal lists every bad override at once, and
        // nothing resolved is returned alongside it.
        if (problems.Count == 0)
        {
            return (resolved, notes, null);
        }

        // Each attribute is listed once, with its label only when that adds something; the list is
        // cut to 40 names.
        var names = fields.GroupBy(f => f.Attribute, StringComparer.Ordinal).Select(g => g.First()).Select(f => string.IsNullOrWhiteSpace(f.Label) || f.Label == f.Attribute ? f.Attribute : $"{f.Attribute} ({f.Label})").ToList();
        return (new List<ComponentAttributeDto>(), notes, $"Attribute overrides refused for '{componentName}': {string.Join("; ", problems)}. Only the parameters its dialog exposes can be overridden ({names.Count}): {string.Join(", ", names.Take(40))}{(names.Count > 40 ? $", ... {names.Count - 40} more (obdedor_describe_component_type lists them)" : string.Empty)}. Everything else is fixed inside the definition.");
    }

    /// <summary>
    /// The attributes to write into the instantiated sidecar: the saved set with each overridden
    /// value replacing the saved one of the same name, attributes the saved set does not hold appended.
    /// </summary>
    public static List<ComponentAttributeDto> Merge(IReadOnlyList<ComponentAttributeDto> saved, IReadOnlyList<ComponentAttributeDto> overrides)
    {
        // Saved order is kept; overrides replace in place, and new names go to the end in override
        // order.
        var merged = saved.ToList();
        foreach (var entry in overrides)
        {
            // Matching is case-sensitive, so "p1" is appended next to a saved "P1" rather than
            // replacing it.
            var index = merged.FindIndex(s => string.Equals(s.Name, entry.Name, StringComparison.Ordinal));
            if (index >= 0)
            {
                merged[index] = entry;
            }
            else
            {
                merged.Add(entry);
            }
        }

        return merged;
    }

    /// <summary>
    /// Reads the optional <c>attributes</c> array of a tool call into DTOs. A member that
    /// is not an object is skipped whole; the members always become strings (a number or a
    /// boolean keeps its JSON text, a string is unescaped).
    /// </summary>
    public static List<ComponentAttributeDto> FromArguments(IReadOnlyDictionary<string, JsonElement> arguments)
    {
        var result = new List<ComponentAttributeDto>();
        if (!arguments.TryGetValue("attributes", out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string? name = null;
            string? attributeValue = null;
            string? type = null;
            foreach (var property in item.EnumerateObject())
            {
                // A string is unescaped; any other kind keeps its JSON text, e.g. 12.50 stays
                // "12.50" and true stays "true".
                var text = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                // Property names match in any case; if one repeats, the last one wins.
                if (string.Equals(property.Name, "name", StringComparison.OrdinalIgnoreCase))
                {
                    name = text;
                }
                else if (string.Equals(property.Name, "value", StringComparison.OrdinalIgnoreCase))
                {
                    attributeValue = text;
                }
                else if (string.Equals(property.Name, "type", StringComparison.OrdinalIgnoreCase))
                {
                    type = text;
                }
            }

            // Items without a name are skipped silently; a missing value becomes empty and a
            // missing type becomes string.
            if (!string.IsNullOrWhiteSpace(name))
            {
                result.Add(new ComponentAttributeDto(name, attributeValue ?? string.Empty, type ?? "string"));
            }
        }

        return result;
    }

    /// <summary>
    /// The <see cref="ComponentAttributeDto"/> list as a JSON array of name/value/type objects,
    /// so a result can be fed straight back into <c>attributes</c>.
    /// </summary>
    public static JsonElement ToJson(IReadOnlyList<ComponentAttributeDto> attributes)
    {
        var list = attributes.Select(a => new Dictionary<string, string> { ["name"] = a.Name, ["value"] = a.Value, ["type"] = a.Type }).ToList();
        return JsonSerializer.SerializeToElement(list);
    }
}
