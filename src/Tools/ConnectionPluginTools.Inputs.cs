/*
 * Checks and reads caller JSON for the connection plugin tools: whole or partial plugin
 * definitions, test cases and test picks. Each reader first walks the JSON and throws
 * ArgumentException on a wrong shape or an unknown key, naming its path (such as
 * definition.tests[1].inputs[0].point). Only then does it deserialize with
 * PluginDefinitionRules.Json. DefinitionInput.Parse hands nested sections to NestedKeys and
 * TestInput.CheckKeys, merges a partial edit over a baseline, and fills null fields with defaults.
 * Needs gathers the catalog names that a parsed definition refers to. The only shared state is
 * static read-only key lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Tools;

/// <summary>Connection plugins from JSON (see tekla://knowledge/connection-plugins).</summary>
public sealed partial class ConnectionPluginTools
{
    /// <summary>
    /// The same list object as PluginDefinitionRules.SourceExtensions, made visible under this
    /// class.
    /// </summary>
    public static readonly IReadOnlyList<string> SourceExtensions = PluginDefinitionRules.SourceExtensions;

    /// <summary>
    /// Action names are single lower-case words, so the multi-word ones are written run together,
    /// such as importexample.
    /// </summary>
    private static readonly string[] Actions =
        ["create", "update", "get", "list", "rename", "delete", "importexample", "duplicate", "build",
         "preview", "test", "install", "uninstall", "status", "revisions", "revision", "diff", "restore",
         "kinds", "catalog", "check"];

    /// <summary>
    /// Unlike Actions, these operation names are camelCase.
    /// </summary>
    private static readonly string[] AddOperations =
        ["addMaterial", "addShape", "addProfile", "addBoltStandard", "importShapes"];

    /// <summary>The catalog names one definition needs: materials, profiles, bolt standards and shapes,
    /// taken from its parameter defaults, its test cases and its catalog section.</summary>
    private static PluginCatalogRequest.DefinitionNames Needs(PluginDefinition d)
    {
        // Keeps parameters whose Type equals the given text exactly (case-sensitive ==) and drops
        // blank or null defaults; the ! only quiets nullability. Each call builds a new list, so
        // materials and profiles below can be appended to.
        List<string> Defaults(string type) =>
            d.Parameters.Where(p => p.Type == type).Select(PluginDefinitionRules.DefaultText)
                .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!).ToList();
        var materials = Defaults("material");
        var profiles = Defaults("profile");

        // A null Tests list counts as no tests.
        foreach (var test in d.Tests ?? new List<PluginTestCase>())
        {
            // Names from tests are added as written: they are not trimmed and not tested for
            // blank, unlike the defaults above.
            if (test.Primary != null) { profiles.Add(test.Primary); }
            profiles.AddRange(test.Secondaries ?? new List<string>());
            // The property pattern adds a material only when it is not null.
            if (test.Materials?.Primary is { } primaryMaterial) { materials.Add(primaryMaterial); }
            if (test.Materials?.Secondary is { } secondaryMaterial) { materials.Add(secondaryMaterial); }
            foreach (var input in test.Inputs ?? new List<PluginTestInput>())
            {
                if (input.Profile != null) { profiles.Add(input.Profile); }
                if (input.Material != null) { materials.Add(input.Material); }
            }
        }

        // Catalog material names are trimmed before they join the list.
        materials.AddRange((d.Catalog?.Materials ?? new List<PluginMaterialNeed>()).Select(m => m.Name.Trim()));
        // Shapes come only from the catalog section, never from parameters or tests.
        var shapes = (d.Catalog?.Shapes ?? new List<PluginShapeNeed>())
            .Select(m => m.Name.Trim()).Distinct(StringComparer.Ordinal).ToList();
        // Duplicates are removed by exact ordinal match, keeping first occurrence order. For
        // example, a default "S235", a test material "S235" and a catalog entry " S235 " (trimmed
        // to "S235") give one entry, while "s235" would stay separate. Bolt standards come only
        // from defaults.
        return new PluginCatalogRequest.DefinitionNames(
            materials.Distinct(StringComparer.Ordinal).ToList(),
            profiles.Distinct(StringComparer.Ordinal).ToList(),
            Defaults("boltStandard").Distinct(StringComparer.Ordinal).ToList(),
            shapes);
    }

    /// <summary>One recorded test run: its stamp, the whole report and any model images.</summary>
    private sealed class TestRun
    {
        /// <summary>
        /// Empty until the run is recorded.
        /// </summary>
        public string Stamp { get; set; } = "";
        public ConnectionPluginTestReportDto Report { get; set; } = new();
        /// <summary>
        /// Get-only: images are added to this list rather than replacing it.
        /// </summary>
        public List<ToolImage> Images { get; } = new();
    }

    /// <summary>Reads a JSON definition (the plugin.json field names) into a PluginDefinition; unknown
    /// fields and fields kept by the server are rejected.</summary>
    internal static class DefinitionInput
    {
        // the plugin.json fields
        private static readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase)
        {
            "name", "title", "description", "kind", "primary", "secondaries", "positionType",
            "parameters", "tabs", "inputs", "engineering", "rules", "tests", "catalog"
        };
        // kept by the server, not given by the caller
        private static readonly HashSet<string> ServerKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "revision", "createdUtc", "updatedUtc", "renamedFrom", "basedOn", "sources", "owner", "ownerName", "author"
        };
        /// <summary>
        /// Matched case-insensitively like the top-level sets, so "Default" is accepted.
        /// </summary>
        private static readonly HashSet<string> ParameterKeys = new(StringComparer.OrdinalIgnoreCase)
        { "name", "label", "type", "default", "auto", "tab", "tag", "options", "min", "max" };

        /// <summary>
        /// With baseline null the element is a whole definition; otherwise it is a partial edit
        /// whose stated keys replace the baseline's fields.
        /// </summary>
        public static PluginDefinition Parse(JsonElement element, PluginDefinition? baseline)
        {
            // Arrays, strings and JSON null are all rejected here, before any key is read.
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("definition must be a JSON object (the plugin.json fields).");
            }
            // Server keys are tested first: they are not in Keys, so testing the other way round
            // would give them the generic unknown-field message instead of the one that points to
            // addSources and removeSources.
            foreach (var property in element.EnumerateObject())
            {
                if (ServerKeys.Contains(property.Name))
                {
                    throw new ArgumentException($"definition.{property.Name} is kept by the server; leave it out" +
                        (property.Name.Equals("sources", StringComparison.OrdinalIgnoreCase)
                            ? " (addSources and removeSources change it)." : "."));
                }
                if (!Keys.Contains(property.Name))
                {
                    throw new ArgumentException($"definition has an unknown field {property.Name} (known: {string.Join(", ", Keys)}).");
                }
            }
            // Unlike inputs, tests or catalog, an explicit "parameters": null fails here, because
            // Null is not Array.
            if (element.TryGetProperty("parameters", out var parameters))
            {
                if (parameters.ValueKind != JsonValueKind.Array)
                {
                    throw new ArgumentException("definition.parameters must be an array.");
                }
                int index = 0;
                foreach (var parameter in parameters.EnumerateArray())
                {
                    if (parameter.ValueKind != JsonValueKind.Object)
                    {
                        throw new ArgumentException($"definition.parameters[{index}] must be an object.");
                    }
                    // The loop throws on the first unknown key, so at most one is reported per
                    // call.
                    foreach (var property in parameter.EnumerateObject().Where(p => !ParameterKeys.Contains(p.Name)))
                    {
                        throw new ArgumentException($"definition.parameters[{index}] has an unknown field {property.Name} (known: {string.Join(", ", ParameterKeys)}).");
                    }
                    // Options are checked only when they are an array; any other kind is left for
                    // the deserializer to accept or reject.
                    if (parameter.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var option in options.EnumerateArray())
                        {
                            // This test is case-sensitive, unlike the key sets: an option
                            // {"Value": 1} is rejected.
                            if (option.ValueKind != JsonValueKind.Object || option.EnumerateObject().Any(p => p.Name is not ("value" or "label")))
                            {
                                throw new ArgumentException($"definition.parameters[{index}].options: each option is {{value, label}}.");
                            }
                        }
                    }
                    index++;
                }
            }
            if (element.TryGetProperty("inputs", out var inputs))
            {
                // NestedKeys.Objects lets a null inputs value through as absent.
                NestedKeys.Objects(inputs, "definition.inputs", ["type", "prompt", "optional"]);
            }
            // Null is skipped here because NestedKeys.Object would throw on it.
            if (element.TryGetProperty("engineering", out var authored) && authored.ValueKind != JsonValueKind.Null)
            {
                NestedKeys.Object(authored, "definition.engineering", ["basis", "properties", "calculations"]);
                // Null properties or calculations pass, since Objects treats null as absent.
                if (authored.TryGetProperty("properties", out var items))
                {
                    NestedKeys.Objects(items, "definition.engineering.properties", ["name", "value", "unit", "source"]);
                }
                if (authored.TryGetProperty("calculations", out var checks))
                {
                    NestedKeys.Objects(checks, "definition.engineering.calculations", ["name", "rule", "note"]);
                }
            }
            if (element.TryGetProperty("tests", out var tests))
            {
                TestInput.CheckKeys(tests, "definition.tests");
            }
            if (element.TryGetProperty("catalog", out var catalog) && catalog.ValueKind != JsonValueKind.Null)
            {
                CatalogKeys(catalog);
            }

            JsonNode node;
            if (baseline != null)
            {
                // a partial edit: stated keys replace the baseline's fields, the rest of the baseline is kept
                var merged = JsonSerializer.SerializeToNode(baseline, PluginDefinitionRules.Json)!.AsObject();
                foreach (var property in element.EnumerateObject())
                {
                    // The existing key is found ignoring case, so a caller's "Title" overwrites
                    // the baseline's "title" instead of sitting beside it; when the baseline node
                    // has no such key, the caller's spelling is used.
                    var existing = merged.Select(p => p.Key)
                        .FirstOrDefault(k => string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase)) ?? property.Name;
                    // Each value is parsed afresh from raw text into a new node. A JSON null
                    // stores null, and the defaults below may then refill it: {"tabs": null} on an
                    // edit gives an empty Tabs list, not the baseline's tabs.
                    merged[existing] = JsonNode.Parse(property.Value.GetRawText());
                }
                node = merged;
            }
            else
            {
                // AsObject cannot fail here, since the element was checked to be an object above.
                node = JsonNode.Parse(element.GetRawText())!.AsObject();
            }
            try
            {
                // Deserialize gives null only for a JSON null root; the fallback keeps the result
                // non-null.
                var parsed = JsonSerializer.Deserialize<PluginDefinition>(node, PluginDefinitionRules.Json) ?? new();
                // Only these fields get defaults; others such as Inputs, Tests and Catalog may
                // stay null, which is why Needs and PickInput guard them with ??.
                parsed.Name ??= string.Empty;
                parsed.Parameters ??= new();
                parsed.Tabs ??= new();
                parsed.Secondaries ??= new();
                parsed.Kind ??= "connection";
                parsed.Primary ??= string.Empty;
                return parsed;
            }
            catch (JsonException exception)
            {
                // Only the message is carried over; the JsonException is not attached as an inner
                // exception.
                throw new ArgumentException($"definition does not read as plugin.json: {exception.Message}");
            }
        }

        /// <summary>
        /// Called only when catalog is present and not null.
        /// </summary>
        private static void CatalogKeys(JsonElement catalog)
        {
            NestedKeys.Object(catalog, "definition.catalog", ["materials", "shapes"]);
            if (catalog.TryGetProperty("materials", out var materials))
            {
                // Material entries also accept every key in PluginCatalogRequest.MaterialNumbers,
                // spread into the known list.
                NestedKeys.Objects(materials, "definition.catalog.materials", ["name", "from", "type", .. PluginCatalogRequest.MaterialNumbers]);
            }
            // The null test is needed even though Objects returns on null, because the
            // EnumerateArray loop below would throw on a null element.
            if (catalog.TryGetProperty("shapes", out var shapes) && shapes.ValueKind != JsonValueKind.Null)
            {
                NestedKeys.Objects(shapes, "definition.catalog.shapes", ["name", "solid"]);
                int index = 0;
                foreach (var shape in shapes.EnumerateArray())
                {
                    if (shape.TryGetProperty("solid", out var solid) && solid.ValueKind is not JsonValueKind.Null)
                    {
                        // A non-null solid must be an object whose keys are all in
                        // ShapeSolids.SolidKeys.
                        NestedKeys.Object(solid, $"definition.catalog.shapes[{index}].solid", [.. ShapeSolids.SolidKeys]);
                    }
                    index++;
                }
            }
        }

        /// <summary>An independent copy of a definition, made by a JSON round trip.</summary>
        public static PluginDefinition Copy(PluginDefinition definition) =>
            JsonSerializer.Deserialize<PluginDefinition>(
                JsonSerializer.Serialize(definition, PluginDefinitionRules.Json), PluginDefinitionRules.Json)!;
    }

    /// <summary>Unknown keys in nested JSON objects are reported, since the reader would skip them.</summary>
    internal static class NestedKeys
    {
        /// <summary>An object that holds only the known keys.</summary>
        public static void Object(JsonElement element, string what, string[] known)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException($"{what} must be an object.");
            }
            // Keys are matched ignoring case; the error lists the known keys in the spelling given
            // by the caller of this method.
            foreach (var property in element.EnumerateObject().Where(p =>
                !known.Contains(p.Name, StringComparer.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"{what} has an unknown field {property.Name} (known: {string.Join(", ", known)}).");
            }
        }

        /// <summary>A list of such objects.</summary>
        public static void Objects(JsonElement element, string what, string[] known)
        {
            // A JSON null counts as absent; an empty array also passes, since the loop then has
            // nothing to check.
            if (element.ValueKind is JsonValueKind.Null)
            {
                return;
            }
            if (element.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException($"{what} must be an array.");
            }
            int index = 0;
            foreach (var item in element.EnumerateArray())
            {
                // The post-increment gives the current index to the path, so the first item is
                // reported as what[0].
                Object(item, $"{what}[{index++}]", known);
            }
        }

        /// <summary>A point as {x, y, z} or as an array of three numbers.</summary>
        public static void Point(JsonElement element, string what)
        {
            // The array form must have exactly three numbers, so [1, 2] and [1, 2, "3"] both fail.
            if (element.ValueKind == JsonValueKind.Array)
            {
                if (element.GetArrayLength() != 3 || element.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number))
                {
                    throw new ArgumentException($"{what} must be {{x, y, z}} or [x, y, z] in mm.");
                }
                return;
            }
            // The object form is checked for unknown keys only: {"x": 1} passes here while {"x":
            // 1, "w": 2} fails; the values themselves are left to the deserializer.
            Object(element, what, ["x", "y", "z"]);
        }

        /// <summary>
        /// Null is not accepted here, so callers test for null before calling; an empty array
        /// passes.
        /// </summary>
        public static void Points(JsonElement element, string what)
        {
            if (element.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException($"{what} must be a list of {{x, y, z}}.");
            }
            int index = 0;
            foreach (var point in element.EnumerateArray())
            {
                Point(point, $"{what}[{index++}]");
            }
        }
    }

    /// <summary>Test cases: their keys are checked and the cases read.</summary>
    internal static class TestInput
    {
        // the test case fields
        private static readonly string[] CaseKeys =
            ["name", "primary", "secondaries", "layout", "angle", "slope", "roll", "values", "materials",
             "primaryPoints", "secondaryPoints", "inputs", "expect", "expectMessage"];

        /// <summary>Checks the keys of a tests array and of its nested materials, points and inputs.</summary>
        public static void CheckKeys(JsonElement tests, string what)
        {
            // Null tests are treated as absent, which lets a definition carry "tests": null.
            if (tests.ValueKind == JsonValueKind.Null)
            {
                return;
            }
            // This also proves tests is an array of objects before the loop below enumerates it.
            NestedKeys.Objects(tests, what, CaseKeys);
            int index = 0;
            foreach (var test in tests.EnumerateArray())
            {
                string path = $"{what}[{index++}]";
                if (test.TryGetProperty("materials", out var materials) && materials.ValueKind != JsonValueKind.Null)
                {
                    NestedKeys.Object(materials, $"{path}.materials", ["primary", "secondary"]);
                }
                foreach (var name in new[] { "primaryPoints", "secondaryPoints" })
                {
                    // Both point lists are optional, and each must be a list of points when given.
                    if (test.TryGetProperty(name, out var points) && points.ValueKind != JsonValueKind.Null)
                    {
                        NestedKeys.Points(points, $"{path}.{name}");
                    }
                }
                if (test.TryGetProperty("inputs", out var inputs) && inputs.ValueKind != JsonValueKind.Null)
                {
                    // Each test input may hold only these keys; which of them are needed is not
                    // decided here.
                    NestedKeys.Objects(inputs, $"{path}.inputs",
                        ["type", "profile", "material", "from", "to", "point", "at", "points"]);
                    // A separate counter for inputs, since index already names the test case.
                    int i = 0;
                    foreach (var input in inputs.EnumerateArray())
                    {
                        // The single-point fields take either point form, {x, y, z} or [x, y, z].
                        foreach (var name in new[] { "point", "at", "from", "to" })
                        {
                            if (input.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null)
                            {
                                NestedKeys.Point(v, $"{path}.inputs[{i}].{name}");
                            }
                        }
                        if (input.TryGetProperty("points", out var points) && points.ValueKind != JsonValueKind.Null)
                        {
                            NestedKeys.Points(points, $"{path}.inputs[{i}].points");
                        }
                        i++;
                    }
                }
            }
        }

        public static List<PluginTestCase> Parse(JsonElement tests)
        {
            // Stricter than CheckKeys: null, a non-array or an empty array all fail, so a test run
            // always has at least one case.
            if (tests.ValueKind != JsonValueKind.Array || tests.GetArrayLength() == 0)
            {
                throw new ArgumentException("tests must be a non-empty array of test cases (see tekla://knowledge/connection-plugins, Testing).");
            }
            // Keys are checked before deserializing, because the reader would skip unknown ones
            // without an error.
            CheckKeys(tests, "tests");
            try
            {
                return JsonSerializer.Deserialize<List<PluginTestCase>>(tests.GetRawText(), PluginDefinitionRules.Json) ?? new();
            }
            catch (JsonException exception)
            {
                throw new ArgumentException($"tests do not read as test cases: {exception.Message}");
            }
        }
    }

    /// <summary>Test picks: one per input in the plugin's pick order; each entry a part ("guid") or a
    /// point (point, or points for a route).</summary>
    internal static class PickInput
    {
        /// <summary>
        /// Returns one pick per given entry, in the order of the declared inputs.
        /// </summary>
        public static List<ConnectionPreviewPick> Parse(PluginDefinition definition, JsonElement? inputs)
        {
            // A definition with null Inputs is treated as declaring none.
            var declared = definition.Inputs ?? new();
            if (!Given(inputs) || inputs!.Value.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException(
                    $"{definition.Name} picks {declared.Count} input(s) ({string.Join(", ", declared.Select(e => e.Type))}): give inputs, one per input in pick order: " +
                    "{guid} for a part, {point: {x, y, z}}, {points: [...]}.");
            }
            // Keys are checked before the count, so an entry with a stray key fails even when the
            // count is wrong too.
            NestedKeys.Objects(inputs!.Value, "inputs", ["guid", "point", "points"]);
            int required = PluginDefinitionRules.RequiredInputs(definition);
            // The count must be from the required number up to the declared number. With 3
            // declared inputs and 2 required, 2 or 3 entries pass and the error reads "2 to 3 (the
            // last are optional)". Since no more than declared.Count entries pass, declared[index]
            // below is always in range.
            if (inputs!.Value.GetArrayLength() < required || inputs.Value.GetArrayLength() > declared.Count)
            {
                throw new ArgumentException($"inputs has {inputs.Value.GetArrayLength()} entries; {definition.Name} picks " +
                    (required == declared.Count ? $"{declared.Count}" : $"{required} to {declared.Count} (the last are optional)") +
                    $" ({string.Join(", ", declared.Select(e => e.Type))}).");
            }

            var picks = new List<ConnectionPreviewPick>();
            int index = 0;
            foreach (var item in inputs.Value.EnumerateArray())
            {
                // the input declared at this position says what the entry must be
                string type = declared[index].Type;
                string what = "inputs[" + index.ToString(CultureInfo.InvariantCulture) + "]";
                var pick = new ConnectionPreviewPick();
                switch (type)
                {
                    case "part":
                        // A guid that is missing or not a string reaches RequireIdentifier as
                        // null, which then decides the error.
                        pick.Guid = ModelEditValidation.RequireIdentifier(
                            item.TryGetProperty("guid", out var guid) && guid.ValueKind == JsonValueKind.String ? guid.GetString() : null,
                            $"{what}.guid");
                        break;
                    case "point":
                        if (!item.TryGetProperty("point", out var point))
                        {
                            throw new ArgumentException($"{what} is a point input: give point {{x, y, z}} (global mm).");
                        }
                        NestedKeys.Point(point, $"{what}.point");
                        // The point is checked for shape first, then deserialized.
                        pick.Point = JsonSerializer.Deserialize<PluginPoint>(point, PluginDefinitionRules.Json);
                        break;
                    // Every type other than part and point is read as a route of 2 to 200 points.
                    default:
                        if (!item.TryGetProperty("points", out var points) || points.ValueKind != JsonValueKind.Array ||
                            points.GetArrayLength() < 2 || points.GetArrayLength() > 200)
                        {
                            throw new ArgumentException($"{what} is a points input (a route): give points, 2-200 {{x, y, z}} (global mm).");
                        }
                        NestedKeys.Points(points, $"{what}.points");
                        pick.Points = JsonSerializer.Deserialize<List<PluginPoint>>(points, PluginDefinitionRules.Json);
                        break;
                }
                // The single-key test runs after the type-specific read, so a missing key gets
                // that type's own message first. For example, {"guid": "…", "point": {…}} given
                // for a part reads the guid, then fails with "give only guid".
                if (item.EnumerateObject().Count() != 1)
                {
                    throw new ArgumentException(
                        $"{what} is a {type} input: give only {(type == "part" ? "guid" : type)}.");
                }
                picks.Add(pick);
                index++;
            }
            return picks;
        }
    }
}
