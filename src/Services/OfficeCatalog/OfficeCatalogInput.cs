/*
 * Turns one JSON item for a catalogue kind into an OfficeCatalogProperties plus an optional source
 * file path. Every check appends a message to the caller's problems list instead of throwing. Read
 * first checks the item's shape and keys, then notes the problem count in start, then reads the
 * kind's fields through the small Text, Number, Strings, NumberList and File readers. Each reader
 * returns null or a value and adds its own messages. Guards of the form problems.Count == start
 * hold back follow-up messages and bolt generation until the item is clean, and the item is
 * accepted only if no message was added after start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>
/// The agent's <c>item</c> for <c>StructuresOfficeCatalog</c>, and the file an item names, turned into
/// the typed property set <c>OfficeCatalogWriter</c> writes.
///
/// What IS enforced here:
/// <list type="bullet">
/// <item>which keys an item may carry, per kind — so a misspelt key the schema could not catch is
///   refused rather than silently ignored;</item>
/// <item>what a MATERIAL must say — a known type and both densities, with the other numbers in range;</item>
/// <item>what a SHAPE must say — either a solid or a geometry file, not both.</item>
/// </list>
/// </summary>
public static class OfficeCatalogInput
{
    /// <summary>The keys an item may carry, per kind. The schema lists the same keys; this is the backstop.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> KeysOf = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["materials"] = new[]
        {
            "type", "profileDensity", "plateDensity", "modulus", "poisson", "thermal",
            "aliases", "designCode", "lamellaDirection", "lamellaThickness",
        },
        ["shapes"] = new[] { "solid", "file" },
        ["profiles"] = new[] { "from", "values", "file" },
        // The composition keys ride with a standard generated from geometry: they say which bodies
        // go with it and between which lengths it is made.
        ["boltStandards"] = new[]
        {
            "from", "sizes", "lengths", "grade", "material", "shortName", "file",
            "geometry", "nut", "washer", "minLength", "maxLength", "nutName", "washerName",
        },
    };

    /// <summary>The material types an item may name.</summary>
    public static readonly IReadOnlyList<string> MaterialTypes = new[] { "steel", "concrete", "timber", "misc", "rebar", "mesh" };

    /// <summary>
    /// What the user must be told when item.designCode is not a whole number 0 to 1000.
    /// </summary>
    public const string DesignCodeProblem =
        "item.designCode is Tekla's design code NUMBER, a whole number 0 to 1000 (0 = none; " +
        "ACTIVE_DESIGN_CODE in a material export), not a code name such as EN 338. Leave it out for none, " +
        "or read the number a material already uses: action=get of an office material, or action=capture " +
        "of a library material (then get).";

    /// <summary>Reads and validates one item. Null when the item is unusable, with <paramref name="problems"/> filled.</summary>
    /// <remarks>
    /// <paramref name="name"/> is the name of the thing being written, and matters only for a bolt
    /// standard generated from the built-in tables (<see cref="IsoBoltTables"/>); without one, "X" is used.
    /// </remarks>
    public static Parsed? Read(string kind, JsonElement item, List<string> problems, string? name = null)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            // A non-object item ends reading at once, since none of the property lookups below
            // could run on it.
            problems.Add($"item must be an object of the {OfficeCatalogKinds.Singular(kind)}'s properties (tekla://knowledge/office-catalog).");
            return null;
        }
        // The indexer throws KeyNotFoundException for a kind that is not one of the four
        // dictionary keys. So the default branch of the switch below only ever handles
        // boltStandards.
        var known = KeysOf[kind];
        foreach (var p in item.EnumerateObject().Where(p => !known.Contains(p.Name, StringComparer.Ordinal)))
        {
            // Every unknown key gets its own message, and reading carries on so all problems are
            // reported together.
            problems.Add($"item has an unknown field {p.Name} for {kind} (known: {string.Join(", ", known)}).");
        }
        // The count is taken after the unknown-key messages. The result and every problems.Count
        // == start guard below therefore depend only on messages added from here on.
        var start = problems.Count;
        var properties = new OfficeCatalogProperties();
        string? file = null;

        switch (kind)
        {
            case "materials":
                // Lower-casing before the membership test lets "Steel" or "STEEL" match the
                // lower-case MaterialTypes entries.
                properties.Type = Text(item, "type", problems, 20)?.ToLowerInvariant();
                if (properties.Type == null)
                {
                    problems.Add($"item.type is required: {string.Join(", ", MaterialTypes)}.");
                }
                else if (!MaterialTypes.Contains(properties.Type))
                {
                    problems.Add($"item.type must be {string.Join(", ", MaterialTypes)} (got {properties.Type}).");
                }
                // Both densities are required and must fall within 0 to 1e6. The remaining numbers
                // are optional and null when left out.
                properties.ProfileDensity = Number(item, "profileDensity", problems, 0, 1e6, required: true);
                properties.PlateDensity = Number(item, "plateDensity", problems, 0, 1e6, required: true);
                properties.Modulus = Number(item, "modulus", problems, 0, 1e13);
                properties.Poisson = Number(item, "poisson", problems, 0, 0.5);
                properties.Thermal = Number(item, "thermal", problems, -1, 1);
                // Strings returns an empty list when the key is absent, so the limit of three is
                // counted on accepted names only.
                var aliases = Strings(item, "aliases", problems, 30);
                if (aliases.Count > 3)
                {
                    problems.Add("item.aliases takes at most 3 names.");
                }
                properties.Aliases = aliases.Count == 0 ? null : aliases;
                // The design code is checked against a private list. Any type or range message is
                // then replaced by the one DesignCodeProblem text, so the user sees a single
                // explanation.
                var designCodeErrors = new List<string>();
                var designCode = Number(item, "designCode", designCodeErrors, 0, 1000);
                if (designCodeErrors.Count > 0)
                {
                    problems.Add(DesignCodeProblem);
                }
                else if (designCode is double dc)
                {
                    // A fractional code such as 12.5 is refused, while 12.0 is accepted and stored
                    // as 12. The rounded value is still assigned, but the added problem makes Read
                    // return null.
                    if (dc != Math.Round(dc))
                    {
                        problems.Add(DesignCodeProblem);
                    }
                    properties.DesignCode = (int)Math.Round(dc);
                }
                properties.LamellaDirection = Text(item, "lamellaDirection", problems, 30);
                properties.LamellaThickness = Text(item, "lamellaThickness", problems, 30);
                break;

            case "shapes":
                // An explicit JSON null counts as no solid, the same way the readers treat null
                // for every other key.
                var hasSolid = item.TryGetProperty("solid", out var solid) && solid.ValueKind != JsonValueKind.Null;
                file = File(item, problems, PluginCatalogRequest.GeometryExtensions);
                // The equality is true when both sources are given or neither is. The start guard
                // keeps this message back when an earlier problem, such as a bad file path making
                // file null, already explains the failure.
                if (hasSolid == (file != null) && problems.Count == start)
                {
                    problems.Add("a shape needs item.solid ({type: box, x, y, z} | {type: cylinder, diameter, length, facets} | {type: extrusion, outline, holes, depth}) or item.file (a geometry file), not both.");
                }
                // The solid is deserialized only after ShapeSolids.Parse accepts it. If Parse adds
                // problems, Read returns null anyway.
                if (hasSolid && ShapeSolids.Parse(solid, problems) != null)
                {
                    try
                    {
                        properties.Solid = JsonSerializer.Deserialize<PluginShapeSolid>(solid.GetRawText(), OfficeCatalogJson.Options);
                    }
                    catch (JsonException e)
                    {
                        problems.Add($"item.solid cannot be read: {e.Message}");
                    }
                }
                break;

            case "profiles":
                properties.From = Text(item, "from", problems, 40);
                file = File(item, problems, new[] { ".lis" });
                if (item.TryGetProperty("values", out var values) && values.ValueKind != JsonValueKind.Null)
                {
                    if (values.ValueKind != JsonValueKind.Object)
                    {
                        problems.Add("item.values must be an object of parameter symbols to numbers.");
                    }
                    else
                    {
                        properties.Values = new Dictionary<string, double>(StringComparer.Ordinal);
                        foreach (var p in values.EnumerateObject())
                        {
                            // Only finite JSON numbers are kept. A string such as "200" or a
                            // boolean is reported under its own symbol name.
                            if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetDouble(out var d)
                                && !double.IsNaN(d) && !double.IsInfinity(d))
                            {
                                properties.Values[p.Name] = d;
                            }
                            else
                            {
                                problems.Add($"item.values.{p.Name} must be a number.");
                            }
                        }
                    }
                }
                // This is the same either-or rule as for shapes, between from and file, and it is
                // skipped when an earlier message already exists.
                if ((properties.From == null) == (file == null) && problems.Count == start)
                {
                    problems.Add("a profile needs item.from (a library profile to copy, with values) or item.file (a .lis profile export), not both.");
                }
                // Values adjust a copied library profile. A .lis file brings its own, so giving
                // both is refused.
                if (file != null && properties.Values != null)
                {
                    problems.Add("item.values applies to from only; a .lis file carries its own values.");
                }
                break;

            default:
                properties.From = Text(item, "from", problems, 30);
                file = File(item, problems, new[] { ".bass" });
                properties.Sizes = NumberList(item, "sizes", problems);
                properties.Lengths = NumberList(item, "lengths", problems);
                properties.Grade = Text(item, "grade", problems, 20);
                properties.Material = Text(item, "material", problems, 30);
                properties.ShortName = Text(item, "shortName", problems, 20);
                // Grade and shortName are checked together because both become parts of a
                // hyphen-joined bolt name.
                foreach (var (text, key) in new[] { (properties.Grade, "grade"), (properties.ShortName, "shortName") })
                {
                    if (text != null && text.Any(c => c == '-' || char.IsWhiteSpace(c)))
                    {
                        problems.Add($"item.{key} must not hold a hyphen or a space (Tekla's bolt names join their parts with hyphens).");
                    }
                }

                ReadGeometry(item, properties, problems);
                // Geometry counts as a source only without from. With from, geometry just names
                // the standard the copy is checked against, so from plus geometry gives one
                // source. File plus geometry gives two.
                var sources = (properties.From != null ? 1 : 0) + (file != null ? 1 : 0)
                    + (properties.Geometry != null && properties.From == null ? 1 : 0);
                if (sources != 1 && problems.Count == start)
                {
                    problems.Add("a bolt standard needs ONE of item.from (an existing standard to copy), item.file (a .bass export) or item.geometry (generated from the built-in tables: iso4014, iso4017, en14399-4, en14399-3).");
                }
                // With a .bass file, every override key is refused, and geometry is refused as
                // well.
                if (file != null && (properties.Sizes != null || properties.Lengths != null || properties.Grade != null
                    || properties.Material != null || properties.ShortName != null || properties.Geometry != null))
                {
                    problems.Add("sizes, lengths, grade, material, shortName and geometry apply to from and geometry only; a .bass file carries its own.");
                }
                // Nut, washer, the length bounds and the body names only feed generation. When
                // they are given beside from, they are reported rather than dropped without
                // notice.
                if (properties.From != null && GenerateOnlyGiven(properties) is { Count: > 0 } ignored)
                {
                    problems.Add($"item.{string.Join(", item.", ignored)} apply when the server generates the standard (geometry without from); with from, geometry only names the standard the copy is checked against.");
                }
                // Generation runs only for a geometry-only item that has no problems so far. A
                // blank or missing name becomes "X" before it is passed on.
                if (properties.From == null && file == null && properties.Geometry != null && problems.Count == start)
                {
                    BoltStandardGenerator.Generate(
                        string.IsNullOrWhiteSpace(name) ? "X" : name!.Trim(), properties, problems);
                }
                break;
        }
        // A clean item yields Parsed, carrying the file path for file sources. Otherwise the
        // result is null, and the caller reads the reasons from problems.
        return problems.Count == start ? new Parsed(properties, file) : null;
    }

    /// <summary>Reads a bolt standard's geometry and composition keys; the geometry, nut and washer go through the tables' key form.</summary>
    private static void ReadGeometry(JsonElement item, OfficeCatalogProperties properties, List<string> problems)
    {
        // Geometry, nut and washer are mapped through IsoBoltTables.Key, so the agent's spelling
        // is matched in the tables' own key form. Only the geometry is then looked up to confirm
        // it exists.
        properties.Geometry = Key(Text(item, "geometry", problems, 20));
        properties.Nut = Key(Text(item, "nut", problems, 20));
        properties.Washer = Key(Text(item, "washer", problems, 20));
        // The length bounds accept 1 to 10000. An out-of-range value is reported but still stored,
        // because Number returns it.
        properties.MinLength = Number(item, "minLength", problems, 1, 10000);
        properties.MaxLength = Number(item, "maxLength", problems, 1, 10000);
        properties.NutName = Text(item, "nutName", problems, 30);
        properties.WasherName = Text(item, "washerName", problems, 30);
        if (properties.Geometry != null && IsoBoltTables.Geometry(properties.Geometry) == null)
        {
            problems.Add("item.geometry must be one of " + string.Join(", ", IsoBoltTables.Geometries.Select(g => g.Key))
                + " (got " + properties.Geometry + ").");
        }
    }

    /// <summary>The tables' key for a name the agent wrote, or null.</summary>
    private static string? Key(string? text) => text == null ? null : IsoBoltTables.Key(text);

    /// <summary>Which composition keys were given, by name — these apply when the server generates the standard.</summary>
    private static List<string>? GenerateOnlyGiven(OfficeCatalogProperties properties)
    {
        // Every composition key that is set is collected by its item key name. When none are set,
        // the method returns an empty list, not null, which the caller's Count > 0 pattern relies
        // on.
        var given = new List<string>();
        foreach (var (present, name) in new[]
        {
            (properties.Nut != null, "nut"), (properties.Washer != null, "washer"),
            (properties.MinLength != null, "minLength"), (properties.MaxLength != null, "maxLength"),
            (properties.NutName != null, "nutName"), (properties.WasherName != null, "washerName"),
        })
        {
            if (present)
            {
                given.Add(name);
            }
        }
        return given;
    }

    /// <summary>A source string the agent attributes the extraction to; bounded to 1000 characters of plain text.</summary>
    public static string? Source(string? source, List<string> problems)
    {
        // No source at all is not a problem and simply yields null.
        if (source == null)
        {
            return null;
        }
        var text = source.Trim();
        // Overlong text is reported but still returned, so the caller decides from problems
        // whether to use it.
        if (text.Length > 1000)
        {
            problems.Add($"source is {text.Length} characters; at most 1000.");
        }
        // Carriage return, line feed and tab are allowed, so multi-line text passes, but any other
        // control character is refused.
        if (text.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t'))
        {
            problems.Add("source must be plain text.");
        }
        // Whitespace-only input trims to empty and comes back as null rather than as an empty
        // string.
        return text.Length == 0 ? null : text;
    }

    private static string? Text(JsonElement item, string key, List<string> problems, int max)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // Non-string values and strings that are empty or whitespace-only are refused in the same
        // way, as not text.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            problems.Add($"item.{key} must be text.");
            return null;
        }
        var text = value.GetString()!.Trim();
        // The length limit is checked after trimming, so surrounding spaces do not count against
        // it.
        if (text.Length > max)
        {
            problems.Add($"item.{key} is {text.Length} characters; at most {max}.");
        }
        // Control characters and double quotes are refused, unlike in Source. Text values end up
        // in names and fields, where a quote is not accepted.
        if (text.Any(char.IsControl) || text.IndexOf('"') >= 0)
        {
            problems.Add($"item.{key} must be plain text without quotes.");
        }
        return text;
    }

    private static double? Number(JsonElement item, string key, List<string> problems, double min, double max, bool required = false)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            // Only required keys report absence or null. Optional keys return null quietly.
            if (required)
            {
                problems.Add($"item.{key} is required.");
            }
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d) && !double.IsNaN(d) && !double.IsInfinity(d))
        {
            // An out-of-range number is reported with invariant-culture formatting, for example
            // "must be 0 to 0.5 (got 0.7)". The value is still returned, so the caller may keep
            // it.
            if (d < min || d > max)
            {
                problems.Add($"item.{key} must be {min.ToString(CultureInfo.InvariantCulture)} to {max.ToString(CultureInfo.InvariantCulture)} (got {d.ToString(CultureInfo.InvariantCulture)}).");
            }
            return d;
        }
        // Strings, booleans, objects and non-finite doubles all end up here as not a number.
        problems.Add($"item.{key} must be a number.");
        return null;
    }

    private static List<string> Strings(JsonElement item, string key, List<string> problems, int max)
    {
        var result = new List<string>();
        // Absence gives an empty list, not null. Callers check Count to tell absent from given.
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return result;
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            problems.Add($"item.{key} must be a list of names.");
            return result;
        }
        foreach (var element in value.EnumerateArray())
        {
            // Each entry must be a non-blank string no longer than max after trimming and without
            // a double quote. Entries are stored trimmed.
            if (element.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(element.GetString())
                && element.GetString()!.Trim().Length <= max && element.GetString()!.IndexOf('"') < 0)
            {
                result.Add(element.GetString()!.Trim());
            }
            else
            {
                // Every bad entry adds its own copy of this message, so three bad names give three
                // lines.
                problems.Add($"item.{key} entries must be plain text of at most {max} characters.");
            }
        }
        return result;
    }

    private static List<double>? NumberList(JsonElement item, string key, List<string> problems)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            problems.Add($"item.{key} must be a list of numbers (mm).");
            return null;
        }
        var result = new List<double>();
        foreach (var element in value.EnumerateArray())
        {
            // Entries must lie strictly between 0 and 10000 mm, so 0 and 10000 are both refused,
            // even though the message only mentions the lower bound.
            if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var d) && d > 0 && d < 10000)
            {
                result.Add(d);
            }
            else
            {
                problems.Add($"item.{key} entries must be numbers above 0 (mm).");
            }
        }
        // The cap of 100 is checked before duplicates are removed, so repeats count toward it.
        if (result.Count > 100)
        {
            problems.Add($"item.{key} takes at most 100 values.");
        }
        // An empty or all-bad list becomes null. Duplicates are removed, so [16, 20, 16] becomes a
        // list of 16 and 20.
        return result.Count == 0 ? null : result.Distinct().ToList();
    }

    private static string? File(JsonElement item, List<string> problems, IReadOnlyList<string> extensions)
    {
        if (!item.TryGetProperty("file", out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            // A number or other non-string file value gets the same absolute-path message as a
            // relative path would.
            problems.Add("item.file must be an absolute path.");
            return null;
        }
        try
        {
            // The path check can throw ArgumentException. The catch below turns that, or one from
            // the Path calls, into a problem.
            var path = OutputPathValidation.RequireAbsolute(value.GetString(), "item.file");
            // The extension is lower-cased before the check, so ".LIS" or ".Bass" match the
            // lower-case lists the callers pass.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (!extensions.Contains(extension))
            {
                problems.Add($"item.file must be one of {string.Join(" ", extensions)} (got {Path.GetFileName(path)}).");
                return null;
            }
            if (!System.IO.File.Exists(path))
            {
                problems.Add($"item.file {path} does not exist.");
                return null;
            }
            // The size limit is checked before the file is ever read. The message divides the byte
            // limit by 1024 twice, so it reads 100 MB.
            if (new FileInfo(path).Length > MaxFileBytes)
            {
                problems.Add($"item.file {path} is over {MaxFileBytes / 1024 / 1024} MB.");
                return null;
            }
            return path;
        }
        catch (ArgumentException e)
        {
            problems.Add(e.Message);
            return null;
        }
    }

    /// <summary>A file the agent names as a source is read from disk; this keeps one from being enormous.</summary>
    public const long MaxFileBytes = 100 * 1024 * 1024;

    /// <summary>The result of reading an item: the typed properties and, for file sources, the file the catalogue will copy byte for byte.</summary>
    public sealed record Parsed(OfficeCatalogProperties Properties, string? File);
}
