using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>
/// One row of the bolt standard file's Bolts list. Only <see cref="IsBolt"/> rows are
/// bolts; the others are the further parts the assemblies refer to.
/// </summary>
public sealed class BassRow
{
    public int Type { get; set; }
    public string Din { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double Diameter { get; set; }
    public double Length { get; set; }

    /// <summary>p1..p6 - the user fields; what each one means depends on the assembly.</summary>
    public double[] P { get; set; } = new double[6];

    /// <summary>
    /// Types 1, 3 and 301 are bolts whatever their length. Any other type below 100 is a bolt only
    /// with a positive length; for example, type 2 with length 0 is not a bolt.
    /// </summary>
    public bool IsBolt => Type is 1 or 3 or 301 || (Type < 100 && Length > 0);
}

/// <summary>
/// The decoded content of one bolt standard file.
/// </summary>
public sealed class BassContent
{
    /// <summary>
    /// Every assembly: each one is a flat map of field name to its value as text; a value
    /// that is not a string keeps its JSON text.
    /// </summary>
    public List<Dictionary<string, string>> Assemblies { get; } = new List<Dictionary<string, string>>();

    /// <summary>
    /// Every row, including the non-bolt ones.
    /// </summary>
    public List<BassRow> Rows { get; } = new List<BassRow>();

    /// <summary>The first assembly whose ass_din, din or screw_din is the standard.</summary>
    public Dictionary<string, string>? AssemblyOf(string standard)
    {
        // The field names are tried in this order for each assembly, with ordinal matching, and
        // the first assembly in file order wins.
        return Assemblies.FirstOrDefault(a => new[] { "ass_din", "din", "screw_din" }
            .Any(k => a.TryGetValue(k, out var v) && string.Equals(v, standard, StringComparison.Ordinal)));
    }

    /// <summary>
    /// The bolt rows a standard resolves to: bolt rows whose din matches the standard or
    /// its assembly's screw_din.
    /// </summary>
    public List<BassRow> BoltsOf(string standard)
    {
        var ass = AssemblyOf(standard);
        // A missing or empty screw_din falls back to the standard itself. Rows then match on the
        // standard alone.
        var screw = ass != null && ass.TryGetValue("screw_din", out var s) && s.Length > 0 ? s : standard;
        return Rows.Where(r => r.IsBolt
            && (string.Equals(r.Din, standard, StringComparison.Ordinal)
                || string.Equals(r.Din, screw, StringComparison.Ordinal))).ToList();
    }

    /// <summary>The rows of a type whose din a named field of the standard's assembly points at.</summary>
    public List<BassRow> PartsOf(string standard, string field, int type)
    {
        var ass = AssemblyOf(standard);
        // A missing or empty field yields no rows rather than matching rows with an empty din.
        var din = ass != null && ass.TryGetValue(field, out var v) ? v : null;
        if (string.IsNullOrEmpty(din)) { return new List<BassRow>(); }
        return Rows.Where(r => r.Type == type && string.Equals(r.Din, din, StringComparison.Ordinal)).ToList();
    }
}

/// <summary>
/// Reads and writes a bolt standard file.
///
/// The file is a JSON object of two arrays - BoltAssemblies and Bolts. It is written
/// back with the assemblies first and the bolts after them, one item per line, the
/// fields of every item sorted by name, and a trailing newline.
/// </summary>
public static class BassText
{
    /// <summary>
    /// Reads the file's text; a text that is not JSON, or lacks the two lists, is refused
    /// with an <see cref="ArgumentException"/>.
    /// </summary>
    public static BassContent Parse(string text)
    {
        JsonObject root;
        try
        {
            // JSON that parses to an array or a value is refused like invalid text.
            root = JsonNode.Parse(text) as JsonObject
                ?? throw new ArgumentException("the bolt standard file is not a JSON object.");
        }
        catch (JsonException error)
        {
            throw new ArgumentException("the bolt standard file does not read as JSON (" + error.Message + ").");
        }
        var assemblies = root["BoltAssemblies"] as JsonArray
            ?? throw new ArgumentException("the bolt standard file has no BoltAssemblies and Bolts lists.");
        var bolts = root["Bolts"] as JsonArray
            ?? throw new ArgumentException("the bolt standard file has no BoltAssemblies and Bolts lists.");

        var c = new BassContent();
        // Items of either list that are not objects are skipped without a problem being reported.
        foreach (var node in assemblies.OfType<JsonObject>())
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in node)
            {
                // A null value is stored as the empty string. Numbers and nested values keep their
                // JSON text, for example "12" or "[1,2]".
                fields[kv.Key] = kv.Value is JsonValue v && v.TryGetValue<string>(out var s)
                    ? s : kv.Value?.ToJsonString() ?? string.Empty;
            }
            c.Assemblies.Add(fields);
        }
        foreach (var node in bolts.OfType<JsonObject>())
        {
            var row = new BassRow
            {
                Type = (int)(Number(node, "type") ?? 0),
                Din = Text(node, "din") ?? string.Empty,
                Name = Text(node, "name") ?? string.Empty,
                Diameter = Number(node, "diameter") ?? 0,
                Length = Number(node, "length") ?? 0,
            };
            for (var i = 0; i < 6; i++)
            {
                // Fields p1..p6 map to P[0]..P[5]. A missing field, or one written as a string
                // such as "5", reads as 0.
                row.P[i] = Number(node, "p" + (i + 1).ToString(CultureInfo.InvariantCulture)) ?? 0;
            }
            c.Rows.Add(row);
        }
        return c;
    }

    /// <summary>
    /// Writes a file in the layout described in the class remarks: the assemblies as given,
    /// then one item per row with its fields, numbers and a weight of 0.
    /// </summary>
    public static string Write(
        IEnumerable<IReadOnlyDictionary<string, object>> assemblies,
        IEnumerable<BassRow> rows)
    {
        var text = new StringBuilder();
        text.Append("{\"BoltAssemblies\":[\n");
        AppendItems(text, assemblies.Select(Item).ToList());
        text.Append("]\n,\"Bolts\":[\n");
        // The keys are sorted on output anyway, so their order here does not matter. The weight is
        // always written as 0, whatever the source held.
        AppendItems(text, rows.Select(r => Item(new Dictionary<string, object>
        {
            ["diameter"] = r.Diameter,
            ["din"] = r.Din,
            ["length"] = r.Length,
            ["name"] = r.Name,
            ["p1"] = r.P[0],
            ["p2"] = r.P[1],
            ["p3"] = r.P[2],
            ["p4"] = r.P[3],
            ["p5"] = r.P[4],
            ["p6"] = r.P[5],
            ["type"] = r.Type,
            ["weight"] = 0,
        })).ToList());
        // Each list ends with an empty line before its closing bracket, as AppendItems writes it.
        text.Append("]\n}\n");
        return text.ToString();
    }

    /// <summary>
    /// A number as written inside an item - up to four decimals, no trailing zeros,
    /// invariant culture.
    /// </summary>
    public static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Strings are written without escaping characters JSON does not require escaped.</summary>
    private static readonly JsonSerializerOptions Strings = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// One object: the fields sorted by name, strings as JSON strings, whole numbers and
    /// doubles as bare numbers, anything else as the JSON string of its text.
    /// </summary>
    private static string Item(IReadOnlyDictionary<string, object> fields)
    {
        var members = fields.OrderBy(f => f.Key, StringComparer.Ordinal)
            .Select(f => JsonSerializer.Serialize(f.Key, Strings) + ":" + (f.Value switch
            {
                string s => JsonSerializer.Serialize(s, Strings),
                int i => i.ToString(CultureInfo.InvariantCulture),
                double d => Num(d),
                _ => JsonSerializer.Serialize(f.Value?.ToString() ?? string.Empty, Strings),
            }));
        return "{" + string.Join(",", members) + "}";
    }

    /// <summary>
    /// Writes the items one per line, separated by commas, followed by an empty line.
    /// </summary>
    private static void AppendItems(StringBuilder text, List<string> items)
    {
        for (var i = 0; i < items.Count; i++)
        {
            // The comma goes before every item but the first, so no trailing comma is written.
            if (i > 0) text.Append(",\n");
            text.Append(items[i]).Append('\n');
        }
        // An empty list still writes this one empty line.
        text.Append('\n');
    }

    private static string? Text(JsonObject o, string key) =>
        (o[key] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;

    private static double? Number(JsonObject o, string key) =>
        (o[key] as JsonValue)?.TryGetValue<double>(out var v) == true ? v : (double?)null;
}

/// <summary>
/// A bolt standard and another part written with the same name: the standard, the kind
/// of the other part, and why they conflict.
/// </summary>
public sealed record BoltPartConflict(string Standard, string Kind, string Why);
