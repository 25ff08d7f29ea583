using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/*
 * The catalog scope: what a plug-in needs from the open model's catalogs.
 * check names what the model cannot resolve; ensure adds what a definition's
 * catalog section lists; addMaterial, addShape, addProfile and importShapes add
 * one item each; addBoltStandard is refused. Companion to PluginLiveRequest:
 * payload building kept out of the handler; the handler owns the Tekla calls.
 */

/// <summary>One model-catalog request: a catalog check, an ensure of a definition's
/// catalog section, or one add with its operands. Built from the agent's JSON.</summary>
public sealed class PluginCatalogRequest
{
    /// <summary>One side of a cross-check question: the names a definition or
    /// the caller's item wants the model to have. check takes names; with none
    /// given, a definition's catalog section supplies them.</summary>
    public sealed record DefinitionNames(List<string> Materials, List<string> Profiles,
        List<string> Bolts, List<string> Shapes);

    /// <summary>The operations the tool supports. ensure adds what the
    /// named definition's catalog section lists.</summary>
    public static readonly IReadOnlyList<string> Operations =
    [
        "check", "ensure", "addMaterial", "addShape", "addProfile", "addBoltStandard", "importShapes",
    ];

    /// <summary>The Tekla material types (Catalogs.MaterialItem.MaterialTypes).</summary>
    public static readonly IReadOnlyList<string> MaterialTypes = ["steel", "timber", "concrete", "misc"];

    /// <summary>The geometry file formats importShapes accepts.</summary>
    public static readonly IReadOnlyList<string> GeometryExtensions =
        [".skp", ".dxf", ".dwg", ".step", ".stp", ".iges", ".igs", ".ifc", ".dgn", ".trb", ".tsc"];

    /// <summary>Numeric material properties an addMaterial item may set, by key.</summary>
    public static readonly IReadOnlyList<string> MaterialNumbers =
    [
        "profileDensity", "plateDensity", "modulus", "poisson", "thermal",
    ];

    /// <summary>The largest geometry file importShapes accepts (100 MB).</summary>
    public const long MaxImportBytes = 104857600L;

    /// <summary>
    /// This wording is returned to the agent as it stands. It points to the definition's catalog
    /// section because a material added here is re-added on each run rather than kept.
    /// </summary>
    public const string MaterialSessionNote =
        "A material added through the Open API lasts for this Tekla session only: live 2026-10-22 it was gone "
        + "after a model save and a Tekla restart (the Catalogs API has no save for materials, only Import and "
        + "Export). List it in the definition's catalog section: the plug-in adds it again whenever it runs, "
        + "and preview, test and catalog=ensure add it now. For a material every model keeps, add it in Tekla's "
        + "material catalog by hand.";

    public const string ShapeKeptNote =
        "A shape added through the Open API is kept: live 2026-10-22 it was still in the catalog after a model "
        + "save and a Tekla restart.";

    public const string PersistenceNote =
        "Saved into the open model's catalog files (profiles in profdb.bin, bolt standards in assdb.db and "
        + "screwdb.db; live 2026-10-29), so it travels with this model, not to other models (record it in the "
        + "office catalog for those). Whether it is still there after the model is reopened is not verified "
        + "live yet (known-issues #221).";

    /// <summary>The operation, one of <see cref="Operations"/>.</summary>
    public string Operation { get; set; } = string.Empty;

    /// <summary>The name the added item gets: a material name, a shape name or a
    /// profile name. For importShapes it is unused (the file name is the shape name).</summary>
    public string? Name { get; set; }

    /// <summary>addMaterial: the existing material to copy from; addProfile: the
    /// existing profile whose values are copied.</summary>
    public string? From { get; set; }

    /// <summary>addMaterial: steel, timber, concrete or misc, lower-cased; unset
    /// keeps the copied material's type.</summary>
    public string? MaterialType { get; set; }

    /// <summary>addMaterial: further material properties by key
    /// (<see cref="MaterialNumbers"/>).</summary>
    public Dictionary<string, double> Numbers { get; } = new(StringComparer.Ordinal);

    /// <summary>addMaterial: design code number; unset leaves the copied
    /// material's own code.</summary>
    public int? DesignCode { get; set; }

    /// <summary>addMaterial: aliases AliasName1..3; unset, the copied material's.</summary>
    public List<string> Aliases { get; } = new();

    /// <summary>addShape: the solid, already parsed into a mesh (ShapeSolids.Parse).</summary>
    public ShapeSolids.Mesh? Mesh { get; set; }

    /// <summary>addProfile: template values by parameter symbol, overriding the
    /// copied ones.</summary>
    public Dictionary<string, double> ProfileValues { get; } = new(StringComparer.Ordinal);

    /// <summary>addBoltStandard: the bolt grade.</summary>
    public string? BoltGrade { get; set; }

    /// <summary>addBoltStandard: the bolt material.</summary>
    public string? BoltMaterial { get; set; }

    /// <summary>addBoltStandard: a distinct short name.</summary>
    public string? BoltShortName { get; set; }

    /// <summary>importShapes: absolute paths of geometry files Tekla imports as
    /// shapes (<see cref="GeometryExtensions"/>), each up to <see cref="MaxImportBytes"/>;
    /// the file name, minus its extension, is the catalog shape name.</summary>
    public List<string> Files { get; } = new();

    /// <summary>check: profile names the model must have. With no names given,
    /// a definition's catalog section supplies them.</summary>
    public List<string> CheckProfiles { get; } = new();
    /// <summary>check: bolt standard names the model must have. With no names
    /// given, a definition's catalog section supplies them.</summary>
    public List<string> CheckBoltStandards { get; } = new();
    /// <summary>check: material names the model must have. With no names given,
    /// a definition's catalog section supplies them.</summary>
    public List<string> CheckMaterials { get; } = new();
    /// <summary>check: shape names the model must have. With no names given,
    /// a definition's catalog section supplies them.</summary>
    public List<string> CheckShapes { get; } = new();

    /// <summary>Bolt sizes to create (mm).</summary>
    public List<double> BoltSizes { get; } = new();
    /// <summary>Bolt lengths to create (mm).</summary>
    public List<double> BoltLengths { get; } = new();

    /// <summary>ensure: what the named definition's catalog section lists, one
    /// addMaterial or addShape request per need (assembled by the tool, so the
    /// handler adds them the same way an explicit item would be added).</summary>
    public List<PluginCatalogRequest> EnsureItems { get; } = new();

    /// <summary>Read an operation and its item (both from the agent's panel_catalog
    /// tool call). A definition's catalog section is checked when the item names no
    /// check (definitionNeeds). ensure needs the definition ITSELF (name): its
    /// catalog section is what gets added.
    /// Throws with every problem named: nothing is built.</summary>
    /// <param name="operation">One of <see cref="Operations"/>.</param>
    /// <param name="item">The operation's item object; null or undefined for ensure.</param>
    /// <param name="definitionNeeds">Builder for a definition's catalog-section
    /// needs, read only when no check names are given and the item is a check
    /// — called at most once.</param>
    /// <param name="definition">The named definition of the run — ensure adds
    /// its catalog section; null (a preview or a test without one) is named
    /// as a problem by ensure itself.</param>
    public static PluginCatalogRequest Parse(string operation, JsonElement? item,
        Func<DefinitionNames> definitionNeeds, PluginDefinition? definition = null)
    {
        // The operation matches case-insensitively after trimming, but the canonical spelling from
        // Operations is kept. Later comparisons such as verb == "ensure" and the switch in Read
        // rely on that exact spelling.
        string? verb = Operations.FirstOrDefault(o => string.Equals(o, (operation ?? string.Empty).Trim(),
            StringComparison.OrdinalIgnoreCase));
        if (verb is null)
            throw new ArgumentException("catalog must be one of " + string.Join(", ", Operations)
                + " (got '" + operation + "').");

        // item is a nullable JSON element, like every other live payload.
        if (item is not null
            && item.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            item = null;
        if (item is not null && item.Value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("item must be an object (see tekla://knowledge/connection-plugins, Catalog).");

        // Problems are gathered rather than thrown one by one, so a single error names all of
        // them. Nothing reaches the handler until the list is empty.
        var problems = new List<string>();
        PluginCatalogRequest request;
        if (verb == "ensure")
        {
            request = new PluginCatalogRequest { Operation = verb };
            if (item is not null)
                problems.Add("ensure takes no item: it adds what the named definition's catalog section lists.");
            else if (definition is null)
                problems.Add("ensure needs name: the definition whose catalog section (materials, shapes) is added.");
            else
            {
                var needs = definition.Catalog;
                // A catalog section present but empty is treated like a missing one; ensure with
                // nothing to add is a problem, not a silent success.
                if (needs is null || !needs.Any)
                    problems.Add(definition.Name
                        + " has no catalog section (definition.catalog {materials, shapes}); nothing to ensure.");
                else
                    request.EnsureItems.AddRange(EnsureRequests(needs, problems));
            }
        }
        else
            request = Read(verb, item, definitionNeeds, problems);

        // Any problem, including one from a single ensure entry, fails the whole request, so
        // ensure adds either everything or nothing.
        if (problems.Count > 0)
            throw new ArgumentException($"The catalog request is not valid ({problems.Count} problem(s)); "
                + "nothing was changed: " + string.Join(" ", problems.Take(MaxNeeds)));
        return request;
    }

    /// <summary>The cap on each kind of a catalog section (materials, shapes)
    /// and on the problems an error message lists.</summary>
    public const int MaxNeeds = 20;

    /// <summary>The add requests a catalog section lists: one addMaterial or
    /// addShape per need, shaped exactly like an explicit item so the handler
    /// adds them through the same gate. Problems are appended; a need whose
    /// fields do not parse contributes none.</summary>
    public static List<PluginCatalogRequest> EnsureRequests(PluginCatalogNeeds needs, List<string> problems)
    {
        var list = new List<PluginCatalogRequest>();
        var materials = needs.Materials ?? [];
        for (var i = 0; i < materials.Count; i++)
        {
            var request = NeedRequest("addMaterial", materials[i], $"catalog.materials[{i}]", problems);
            if (request is not null)
                list.Add(request);
        }
        var shapes = needs.Shapes ?? [];
        for (var i = 0; i < shapes.Count; i++)
        {
            var request = NeedRequest("addShape", shapes[i], $"catalog.shapes[{i}]", problems);
            if (request is not null)
                list.Add(request);
        }
        return list;
    }

    /// <summary>Definition-load checks for a catalog section: at most twenty of
    /// each kind, no null entries, unique names per kind, no self-copying
    /// material, and every need must parse like an explicit add (EnsureRequests
    /// probe). Every problem line names the fields it concerns.</summary>
    public static void CheckNeeds(PluginCatalogNeeds? needs, List<string> problems)
    {
        if (needs is null)
            return;
        var materials = needs.Materials ?? [];
        var shapes = needs.Shapes ?? [];
        if (materials.Count > MaxNeeds || shapes.Count > MaxNeeds)
        {
            problems.Add(
                $"catalog lists {materials.Count} material(s) and {shapes.Count} shape(s); at most {MaxNeeds} of each.");
            // Returning early skips the per-entry checks, which keeps an oversized section from
            // flooding the list with one problem per entry.
            return;
        }
        if (materials.Any(m => m is null) || shapes.Any(s => s is null))
        {
            problems.Add("catalog.materials and catalog.shapes entries must be objects.");
            // A null entry would fail in the grouping below and in serialization, so the checks
            // stop here.
            return;
        }
        // Blank names are left out of the grouping, so two unnamed entries are not reported as
        // duplicates; NeedRequest reports each as "name is required" instead. Names compare
        // trimmed and case-insensitively: " IPE " and "ipe" count as the same.
        foreach (var group in materials.GroupBy(m => (m.Name ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0 && g.Count() > 1))
            problems.Add("catalog.materials lists " + group.Key + " twice.");
        foreach (var group in shapes.GroupBy(s => (s.Name ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0 && g.Count() > 1))
            problems.Add("catalog.shapes lists " + group.Key + " twice.");
        // Only a from that names the material itself is refused; an unset from is allowed.
        foreach (var material in materials.Where(m =>
            m.From is not null && string.Equals(m.From.Trim(), (m.Name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)))
            problems.Add("catalog.materials: " + material.Name + " cannot be copied from itself (from names an existing material).");
        // Probe parse: every entry must survive the add parsers.
        EnsureRequests(needs, problems);
    }

    /// <summary>Parse one catalog-section entry (a <see cref="PluginMaterialNeed"/>
    /// or <see cref="PluginShapeNeed"/>) through the matching add parser —
    /// serialized first, so the definition file's own shape is the payload shape
    /// (one source of truth for the fields). Null and problems on any error, each
    /// problem naming the field it concerns.</summary>
    private static PluginCatalogRequest? NeedRequest(string op, object need, string where,
        List<string> problems)
    {
        // The need is serialized with the definition rules' own JSON options, so the property
        // names the add parser reads are the ones the definition file uses. A need therefore
        // passes or fails exactly as the same fields would as an explicit item.
        var element = JsonSerializer.SerializeToElement(need, need.GetType(), PluginDefinitionRules.Json);
        if (!element.TryGetProperty("name", out var name)
            || name.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(name.GetString()))
        {
            problems.Add(where + ": name is required.");
            return null;
        }
        var entryProblems = new List<string>();
        // No definitionNeeds builder is passed: op is only ever addMaterial or addShape here, and
        // those never consult it. Problems go to a private list so that this entry's outcome can
        // be judged on its own.
        var request = Read(op, element, null, entryProblems);
        var label = element.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
            ? $"{where} ({n.GetString()})"
            : where;
        // Entry problems come back worded for an agent's item ("item.from ..."); dropping "item."
        // and prefixing the label turns them into definition-file wording, for example
        // "catalog.materials[2] (S355X): from must be text.".
        problems.AddRange(entryProblems.Select(p => label + ": " + p.Replace("item.", string.Empty)));
        // A need with any problem adds no request, so ensure never adds a half-read item. Its
        // problems still reach the caller's list.
        return entryProblems.Count != 0 ? null : request;
    }

    /// <summary>The fill-and-validate read of one operation and its item (the
    /// parse minus the ensure/problem-throw handling).</summary>
    private static PluginCatalogRequest Read(string op, JsonElement? given,
        Func<DefinitionNames>? definitionNeeds, List<string> problems)
    {
        var request = new PluginCatalogRequest { Operation = op };
        switch (op)
        {
            case "check":
                Keys(given, problems, "materials", "profiles", "boltStandards", "shapes");
                request.CheckMaterials.AddRange(Strings(given, "materials", problems));
                request.CheckProfiles.AddRange(Strings(given, "profiles", problems));
                request.CheckBoltStandards.AddRange(Strings(given, "boltStandards", problems));
                request.CheckShapes.AddRange(Strings(given, "shapes", problems));
                if (request.CheckMaterials.Count + request.CheckProfiles.Count
                    + request.CheckBoltStandards.Count + request.CheckShapes.Count == 0)
                {
                    // Names from the definition are used only when the item named none. Parse
                    // always passes a builder, so this branch is reached only through
                    // NeedRequest-style calls that pass null.
                    if (definitionNeeds is null)
                        problems.Add("check needs item {materials, profiles, boltStandards, shapes} (names) "
                            + "or name (a definition: every name it uses is checked).");
                    else
                    {
                        // The builder is called at most once, and only here.
                        var names = definitionNeeds();
                        request.CheckMaterials.AddRange(names.Materials);
                        request.CheckProfiles.AddRange(names.Profiles);
                        request.CheckBoltStandards.AddRange(names.Bolts);
                        request.CheckShapes.AddRange(names.Shapes);
                    }
                }
                // One check's names total at most 200.
                if (request.CheckMaterials.Count + request.CheckProfiles.Count
                    + request.CheckBoltStandards.Count + request.CheckShapes.Count > 200)
                    problems.Add("check takes at most 200 names in one call.");
                break;

            case "addMaterial":
                Keys(given, problems, ["name", "from", "type", "aliases", "designCode", .. MaterialNumbers]);
                request.Name = Text(given, "name", problems, required: true, max: 30);
                request.From = Text(given, "from", problems, required: false, max: 30);
                // Only the value's case is normalised; "Steel" becomes "steel" before it is
                // checked against MaterialTypes.
                if (Text(given, "type", problems, required: false, max: 20) is { } type)
                    request.MaterialType = type.ToLowerInvariant();
                if (request.MaterialType is not null && !MaterialTypes.Contains(request.MaterialType))
                    problems.Add("item.type must be " + string.Join(", ", MaterialTypes) + ".");
                foreach (var number in MaterialNumbers)
                    if (Number(given, number, problems) is { } value)
                        request.Numbers[number] = value;
                request.Aliases.AddRange(Strings(given, "aliases", problems));
                if (request.Aliases.Count > 3)
                    problems.Add("item.aliases takes at most 3 names (AliasName1..3).");
                if (Number(given, "designCode", problems) is { } code)
                    request.DesignCode = (int)Math.Round(code);
                break;

            case "addShape":
                Keys(given, problems, "name", "solid");
                request.Name = Text(given, "name", problems, required: true, max: 60);
                // ShapeSolids.Parse appends its own problems; Mesh may still be set even when
                // problems were found.
                if (given is { } shapeItem && shapeItem.TryGetProperty("solid", out var solid))
                    request.Mesh = ShapeSolids.Parse(solid, problems);
                else
                    problems.Add("addShape needs item.solid: "
                        + "{type: box, x, y, z} | {type: cylinder, diameter, length, facets} | {type: extrusion, "
                        + "outline: [[x, y], ...], holes: [[[x, y], ...]], depth}.");
                break;

            case "addProfile":
                Keys(given, problems, "name", "from", "values");
                request.Name = Text(given, "name", problems, required: true, max: 40);
                request.From = Text(given, "from", problems, required: true, max: 40);
                if (given is { } profileItem && profileItem.TryGetProperty("values", out var values))
                    if (values.ValueKind != JsonValueKind.Object)
                        problems.Add("item.values must be an object of parameter symbols to numbers "
                            + "(a dry run lists the template's parameters).");
                    else
                        foreach (var property in values.EnumerateObject())
                            if (property.Value.ValueKind == JsonValueKind.Number
                                && property.Value.TryGetDouble(out var number)
                                && !double.IsNaN(number) && !double.IsInfinity(number))
                                request.ProfileValues[property.Name] = number;
                            else
                                problems.Add("item.values." + property.Name + " must be a number.");
                break;

            case "addBoltStandard":
                // addBoltStandard always throws straight away, outside the collected problems. Its
                // name is read into a throwaway list so that a malformed name cannot add anything
                // to the refusal.
                throw new ArgumentException(BoltStandardWording.Refusal(
                    Text(given, "name", new List<string>(), required: false, max: 30))
                    + " Use catalog=check with item.boltStandards to see what the environment has. Nothing was changed.");

            case "importShapes":
                Keys(given, problems, "files");
                foreach (var raw in Strings(given, "files", problems))
                {
                    try
                    {
                        // RequireAbsolute reports a bad path by throwing ArgumentException; the
                        // catch turns that into one problem, and the remaining files are still
                        // checked.
                        var path = OutputPathValidation.RequireAbsolute(raw, "item.files");
                        var extension = Path.GetExtension(path).ToLowerInvariant();
                        // The extension is lower-cased before lookup, so "Part.STP" is accepted.
                        if (!GeometryExtensions.Contains(extension))
                            problems.Add("item.files: " + raw + " is not a geometry file Tekla imports as a shape ("
                                + string.Join(" ", GeometryExtensions) + ").");
                        else if (!File.Exists(path))
                            problems.Add("item.files: " + raw + " does not exist.");
                        else if (new FileInfo(path).Length > PluginCatalogRequest.MaxImportBytes)
                            problems.Add("item.files: " + raw + " is over " + PluginCatalogRequest.MaxImportBytes / (1024 * 1024) + " MB.");
                        else
                            request.Files.Add(path);
                    }
                    catch (ArgumentException ex)
                    {
                        problems.Add(ex.Message);
                    }
                }
                // The "needs files" problem is added only when nothing else is wrong, so an item
                // whose files were all rejected is not reported twice.
                if (request.Files.Count == 0 && problems.Count == 0)
                    problems.Add("importShapes needs item.files: absolute paths of geometry files (the file name is the shape name).");
                // Two files with the same extension-less name would import under
                // the same shape name, the second overwriting the first.
                var stem = request.Files.Select(f => Path.GetFileNameWithoutExtension(f)).GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault(g => g.Count() > 1);
                // Only the first duplicated stem is named, and stems compare case-insensitively:
                // "a.dxf" and "A.step" clash.
                if (stem is not null)
                    problems.Add("item.files: two files are named " + stem.Key + "; the file name is the shape name.");
                break;
        }

        // The name check runs for every operation that sets Name, after the switch. Because the
        // name may become a catalog entry or a file name, quotes, path separators, wildcards and
        // control characters are all refused.
        if (request.Name is { } name && name.Any(c => char.IsControl(c)
            || c is '"' or '*' or '/' or '?' or '\\' or ':' or '<' or '>' or '|'))
            problems.Add("item.name must be plain text without quotes, slashes or wildcard characters.");
        return request;
    }

    /// <summary>A fresh timestamped folder under ServerPaths.Home\catalog-imports
    /// for one import.</summary>
    public static string NewImportFolder(string what)
    {
        // The folder name uses local time at one-second resolution, so two imports with the same
        // what in the same second share a folder. CreateDirectory does not fail when the folder
        // already exists.
        var folder = Path.Combine(ServerPaths.Home, "catalog-imports",
            DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + what);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The persistence/session note(s) for the operations this
    /// request performs (ensure: the notes of the operations it adds) — none
    /// for check.</summary>
    public List<string> PersistenceNotes()
    {
        var notes = new List<string>();
        // For ensure, the notes follow the kinds actually being added. An ensure with only shapes
        // gets the shape note, not the material note.
        var operations = Operation == "ensure"
            ? EnsureItems.Select(e => e.Operation).Distinct().ToList()
            : new List<string> { Operation };
        if (operations.Contains("addMaterial"))
            notes.Add(MaterialSessionNote);
        if (operations.Contains("addShape") || operations.Contains("importShapes"))
            notes.Add(ShapeKeptNote);
        // addBoltStandard is refused in Read, so this note can only be reached through a request
        // built some other way.
        if (operations.Contains("addProfile") || operations.Contains("addBoltStandard"))
            notes.Add(PersistenceNote);
        return notes;
    }

    // ----- reading helpers (null is absent) -----

    private static void Keys(JsonElement? item, List<string> problems, params string[] known)
    {
        // With no item, unknown fields cannot arise; whether fields are required is left to each
        // reader.
        if (item is not { } element)
            return;
        foreach (var property in element.EnumerateObject().Where(p => !known.Contains(p.Name, StringComparer.Ordinal)))
            problems.Add("item has an unknown field " + property.Name + " (known: " + string.Join(", ", known) + ").");
    }

    private static string? Text(JsonElement? item, string key, List<string> problems, bool required, int max)
    {
        // A missing key, JSON null and undefined all count as absent; only a required key makes
        // absence a problem.
        if (item is not { } element || !element.TryGetProperty(key, out var value)
            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            if (required)
                problems.Add("item." + key + " is required.");
            return null;
        }
        // A non-string value or a blank string is a problem even when the key is optional.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            problems.Add("item." + key + " must be text.");
            return null;
        }
        var text = value.GetString()!.Trim();
        // A value that is too long is still returned after the problem is recorded, so later
        // checks, such as the name character check, also report on it.
        if (text.Length > max)
            problems.Add($"item.{key} is {text.Length} characters; at most {max}.");
        return text;
    }

    private static double? Number(JsonElement? item, string key, List<string> problems)
    {
        // NaN and infinity cannot come from JSON text, but they are refused here so that a finite
        // double is the only result.
        if (item is not { } element || !element.TryGetProperty(key, out var value)
            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            && !double.IsNaN(number) && !double.IsInfinity(number))
            return number;
        problems.Add("item." + key + " must be a number.");
        return null;
    }

    private static List<double> NumberList(JsonElement? item, string key, List<string> problems)
    {
        var values = new List<double>();
        if (item is not { } element || !element.TryGetProperty(key, out var value)
            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return values;
        if (value.ValueKind != JsonValueKind.Array)
        {
            problems.Add("item." + key + " must be a list of numbers (mm).");
            return values;
        }
        // Each entry must lie strictly between 0 and 10000. Bad entries each add a problem but are
        // skipped, not kept.
        foreach (var entry in value.EnumerateArray())
            if (entry.ValueKind == JsonValueKind.Number && entry.TryGetDouble(out var number)
                && number > 0 && number < 10000)
                values.Add(number);
            else
                problems.Add("item." + key + " entries must be numbers above 0 (mm).");
        // The limit of 100 counts values before duplicates are removed.
        if (values.Count > 100)
            problems.Add("item." + key + " takes at most 100 values.");
        return values.Distinct().ToList();
    }

    private static List<string> Strings(JsonElement? item, string key, List<string> problems)
    {
        var list = new List<string>();
        if (item is not { } element || !element.TryGetProperty(key, out var value)
            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return list;
        if (value.ValueKind != JsonValueKind.Array)
        {
            problems.Add("item." + key + " must be a list of names.");
            return list;
        }
        foreach (var entry in value.EnumerateArray())
            if (entry.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(entry.GetString()))
                list.Add(entry.GetString()!.Trim());
            else
                problems.Add("item." + key + " entries must be text.");
        // Duplicates are removed after trimming, with ordinal comparison, so "IPE200" and "ipe200"
        // are both kept while " IPE200" and "IPE200" merge.
        return list.Distinct(StringComparer.Ordinal).ToList();
    }
}
