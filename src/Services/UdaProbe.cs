namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using System.Globalization;
using Tekla.Structures.Model;
using TeklaMcpServer.Config;
using TeklaMcpServer.Semantic;

/// <summary>
/// Diagnostics for <c>--probe-udas</c> and <c>--probe-uda-write</c>: print a report against the open
/// model and exit. Kept apart from the feature code: the write probe SETs user-defined attributes
/// against a named UDA (<c>--probe-uda-write</c>).
/// </summary>
public static class UdaProbe
{
    public const string CatalogFlag = "--probe-udas";

    public const string WriteFlag = "--probe-uda-write";

    // A name a model should never define; written only to record how Tekla treats one it does not
    // know, so the report can say rather than assert.
    private const string UndefinedProbeName = "MCP_PROBE_UNDEFINED";

    // A handful of generic descriptions to see what each retrieves against an unknown catalog.
    // They are deliberately not names from any one model.
    private static readonly string[] EvaluationQueries =
    [
        "who fabricated it",
        "comment",
        "delivery date",
        "inspection status",
        "paint colour",
        "drawing number",
        "user field 1",
        "batch or lot number",
        "approved by",
        "weight",
    ];

    public static int RunCatalog(TeklaModelService modelService, UdaCatalog catalog, string argument)
    {
        var filter = ArgumentValue(argument);
        try
        {
            var view = LoadCatalog(modelService, catalog);
            return Emit(Describe(view, catalog, filter), "uda-catalog");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("UDA catalog probe failed: " + ex);
            return 1;
        }
    }

#if !NET40
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
#endif
    private static UdaCatalogView LoadCatalog(TeklaModelService modelService, UdaCatalog catalog)
    {
        return modelService.Execute(
            "probe-udas",
            model => UdaCatalogOperations.Ensure(
                model, catalog, refresh: true, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance));
    }

    private static List<string> Describe(UdaCatalogView view, UdaCatalog catalog, string? filter)
    {
        var lines = new List<string>
        {
            $"UDA catalog for model '{view.ModelKey}'",
            $"  {view.Definitions.Count} definition(s), read in {view.ReadMs} ms{(view.Truncated ? " - INCOMPLETE (a read limit was reached)" : string.Empty)}",
            "  (the first read of a model is the cost to note: later reads in the same server run come from the cache)",
            "  by stored type:  " + Histogram(view.Definitions.Select(d => d.DataType)),
            "  by level:        " + Histogram(view.Definitions.Select(d => d.Level)),
            "  by visibility:   " + Histogram(view.Definitions.Select(d => d.Visibility)),
            "  by field type:   " + Histogram(view.Definitions.Select(d => d.FieldType)),
            $"  with a caption:  {view.Definitions.Count(d => d.Label.Length > 0)}   " +
                $"with list options: {view.Definitions.Count(d => d.Options.Count > 0)}   " +
                $"assigned to no object type: {view.Definitions.Count(d => d.ObjectTypes.Count == 0)}",
            "  object types with UDAs: " + (view.ObjectTypes.Count == 0 ? "none" : string.Join(", ", view.ObjectTypes)),
        };

        if (view.Warnings.Count > 0)
        {
            lines.Add($"  {view.Warnings.Count} warning(s) while reading (first 20):");
            lines.AddRange(view.Warnings.Take(20).Select(w => "    - " + w));
        }

        var matching = string.IsNullOrWhiteSpace(filter)
            ? view.Definitions
            : view.Definitions.Where(d => d.Name.IndexOf(filter!, StringComparison.OrdinalIgnoreCase) >= 0
                || d.Label.IndexOf(filter!, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        lines.Add(string.Empty);
        lines.Add(string.IsNullOrWhiteSpace(filter)
            ? $"All {matching.Count} definition(s):"
            : $"{matching.Count} definition(s) whose name or caption contains '{filter}':");
        foreach (var d in matching)
        {
            lines.Add($"  {d.Name,-32} {d.DataType,-6} field={d.FieldType,-10} level={d.Level,-13} {d.Visibility,-8} " +
                $"label='{d.Label}' types=[{string.Join(",", d.ObjectTypes)}]" +
                (d.Options.Count > 0 ? $" options({d.Options.Count})=[{string.Join("; ", d.Options.Take(6).Select(o => o.Value + "=" + o.Label))}{(d.Options.Count > 6 ? "; ..." : string.Empty)}]" : string.Empty) +
                (d.DefaultValue is { Length: > 0 } ? $" default='{d.DefaultValue}'" : string.Empty));
        }

        lines.Add(string.Empty);
        lines.Add($"Retrieval check (a description scoring below {0.6f:0.00} is refused by the dry-run resolver; " +
            "the queries are generic, so judge them against what THIS catalog actually holds):");
        foreach (var query in EvaluationQueries)
        {
            try
            {
                var hits = catalog.Search(view, query, limit: 3);
                lines.Add($"  '{query}' -> " + (hits.Count == 0 ? "(no hits)" : string.Join("; ", hits.Select(h => $"{h.Item.Name} {h.Score:0.00}"))));
            }
            catch (Exception ex)
            {
                lines.Add($"  '{query}' -> search failed: {ex.Message}");
                break;
            }
        }

        return lines;
    }

    private static string Histogram(IEnumerable<string> values)
    {
        return string.Join(", ", values.GroupBy(v => v, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Key}={g.Count()}"));
    }

    public static int RunWrite(TeklaModelService modelService, UdaCatalog catalog, string argument)
    {
        var targets = (ArgumentValue(argument) ?? string.Empty)
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(','))
            .Where(p => p.Length >= 2)
            .Select(p => (ModelObjectGuid: p[0].Trim(), Name: p[1].Trim(), IncludeUndefined: p.Length > 2 && string.Equals(p[2].Trim(), "undefined", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (targets.Count == 0)
        {
            Console.Error.WriteLine("Usage: MibeTia.exe --probe-uda-write=<guid>,<udaName>[,undefined][;<guid>,<udaName>...]  (WRITES to the open model - use a scratch model)");
            return 2;
        }

        try
        {
            var lines = ExecuteWrite(modelService, catalog, targets);
            return Emit(lines, "uda-write");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("UDA write probe failed: " + ex);
            return 1;
        }
    }

    // The read, the attempts, a write to an undefined UDA and the restore all run in one model call.
#if !NET40
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
#endif
    private static List<string> ExecuteWrite(TeklaModelService modelService, UdaCatalog catalog, List<(string ModelObjectGuid, string Name, bool IncludeUndefined)> targets)
    {
        return modelService.Execute("probe-uda-write", model =>
        {
            var lines = new List<string>
            {
                "WRITES to the open model. Nothing is committed, but SetUserProperty writes by identifier immediately, so use a scratch model.",
            };
            var view = UdaCatalogOperations.Ensure(model, catalog, refresh: true, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            foreach (var (guid, name, includeUndefined) in targets)
            {
                ProbeTarget(model, view, guid, name, includeUndefined, lines);
            }

            return lines;
        });
    }

    private static void ProbeTarget(Model model, UdaCatalogView view, string guid, string name, bool includeUndefined, List<string> lines)
    {
        lines.Add(string.Empty);
        lines.Add(new string('=', 100));
        lines.Add($"object={guid} uda={name}");
        lines.Add(new string('=', 100));

        var obj = ModelEditOperations.Resolve(model, guid, out var failure);
        if (obj is null)
        {
            lines.Add("object not found: " + failure);
            return;
        }

        lines.Add("object is a " + obj.GetType().Name);
        var definition = view.Find(name);
        lines.Add(definition is null
            ? $"'{name}' is NOT in the UDA catalog (writes below show what Tekla does with an undefined name)."
            : $"catalog: {definition.Name} stored as {definition.DataType}, field={definition.FieldType}, level={definition.Level}, {definition.Visibility}, " +
                $"assigned to [{string.Join(",", definition.ObjectTypes)}], options={definition.Options.Count}");

        // Probe with the catalog's spelling of the name, which is the one that will really be written.
        var probeName = definition?.Name ?? name;

        // Remember the value that is there now, so the write below can be undone.
        var original = ReadOriginal(obj, probeName, out var originalKey);
        lines.Add("before: " + ReadBack(obj, probeName));

        foreach (var (label, attempt) in Attempts(definition))
        {
            try
            {
                var ok = attempt(obj, probeName);
                lines.Add($"{label}: SetUserProperty returned {ok}; {ReadBack(obj, probeName)}");
            }
            catch (Exception ex)
            {
                lines.Add($"{label}: THREW {ex.GetType().Name}: {ex.Message}");
            }
        }

        if (includeUndefined)
        {
            try
            {
                var ok = obj.SetUserProperty(UndefinedProbeName, "probe");
                lines.Add($"undefined name '{UndefinedProbeName}' (string 'probe'): SetUserProperty returned {ok}; {ReadBack(obj, UndefinedProbeName)}");
                lines.Add($"  note: if that stored, '{UndefinedProbeName}' now sits on this object and this tool cannot remove it - delete it in Tekla or discard the scratch model.");
            }
            catch (Exception ex)
            {
                lines.Add($"undefined name '{UndefinedProbeName}': THREW {ex.GetType().Name}: {ex.Message}");
            }
        }

        RestoreOriginal(obj, originalKey ?? probeName, original, lines);
    }

    private static IEnumerable<(string Label, Func<ModelObject, string, bool> Attempt)> Attempts(UdaDefinition? definition)
    {
        var type = definition?.DataType;
        var firstOption = definition?.Options.FirstOrDefault()?.Value;
        if (type is null or "string")
        {
            yield return ((type is null ? "string 'MCPPROBE' (type unknown)" : "string 'MCPPROBE' (matches the catalog type)"), (o, n) => o.SetUserProperty(n, firstOption ?? "MCPPROBE"));
        }

        if (type is null or "int")
        {
            var value = int.TryParse(firstOption, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 7;
            yield return ((type is null ? $"int {value} (type unknown)" : $"int {value} (matches the catalog type)"), (o, nm) => o.SetUserProperty(nm, value));
        }

        if (type is null or "double")
        {
            var value = double.TryParse(firstOption, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 7.5;
            yield return ((type is null ? $"double {value.ToString(CultureInfo.InvariantCulture)} (type unknown)" : $"double {value.ToString(CultureInfo.InvariantCulture)} (matches the catalog type)"), (o, nm) => o.SetUserProperty(nm, value));
        }

        if (type is not null and not "string")
        {
            yield return ("string 'abc' (WRONG type: not a number)", (o, n) => o.SetUserProperty(n, "abc"));
            var good = type == "int" ? "7" : "7.5";
            yield return ($"string '{good}' (WRONG type: a number written as text)", (o, n) => o.SetUserProperty(n, good));
        }

        if (type is not null and not "int")
        {
            yield return ("int 7 (WRONG type)", (o, n) => o.SetUserProperty(n, 7));
        }

        if (type is not null and not "double")
        {
            yield return ("double 7.5 (WRONG type)", (o, n) => o.SetUserProperty(n, 7.5));
        }
    }

    private static object? ReadOriginal(ModelObject obj, string key, out string? originalKey)
    {
        originalKey = null;
        var all = new Hashtable();
        obj.GetAllUserProperties(ref all);
        foreach (DictionaryEntry entry in all)
        {
            if (string.Equals(entry.Key?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                originalKey = entry.Key!.ToString();
                return entry.Value;
            }
        }

        return null;
    }

    private static void RestoreOriginal(ModelObject obj, string key, object? original, List<string> lines)
    {
        try
        {
            var restored = original switch
            {
                string s => obj.SetUserProperty(key, s),
                int i => obj.SetUserProperty(key, i),
                double d => obj.SetUserProperty(key, d),
                _ => (bool?)null,
            };
            lines.Add(restored is null
                ? "restore: the UDA had no value before, so the last value written was left in place - clear or reset it in Tekla."
                : $"restore: wrote the original {original!.GetType().Name} '{original}' back, SetUserProperty returned {restored}; {ReadBack(obj, key)}");
        }
        catch (Exception ex)
        {
            lines.Add($"restore THREW {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string ReadBack(ModelObject obj, string name)
    {
        var viaAll = "absent from GetAllUserProperties";
        var all = new Hashtable();
        obj.GetAllUserProperties(ref all);
        foreach (DictionaryEntry entry in all)
        {
            if (string.Equals(entry.Key?.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                viaAll = $"GetAllUserProperties: {entry.Value?.GetType().Name ?? "null"} '{entry.Value}'";
                break;
            }
        }

        var asString = string.Empty;
        var asStringOk = obj.GetUserProperty(name, ref asString);
        double asDouble = 0;
        var asDoubleOk = obj.GetUserProperty(name, ref asDouble);
        int asInt = 0;
        var asIntOk = obj.GetUserProperty(name, ref asInt);
        return $"{viaAll}; GetUserProperty string={(asStringOk ? $"'{asString}'" : "false")} double={(asDoubleOk ? asDouble.ToString(CultureInfo.InvariantCulture) : "false")} int={(asIntOk ? asInt.ToString(CultureInfo.InvariantCulture) : "false")}";
    }

    private static string? ArgumentValue(string argument)
    {
        var equals = argument.IndexOf('=');
        return equals >= 0 && equals < argument.Length - 1 ? argument.Substring(equals + 1) : null;
    }

    private static int Emit(List<string> lines, string filePrefix)
    {
        foreach (var line in lines)
        {
            Console.Error.WriteLine(line);
        }

        try
        {
            var file = ServerPaths.ProbeFile($"{filePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllLines(file, lines, new System.Text.UTF8Encoding(false));
            Console.Error.WriteLine();
            Console.Error.WriteLine("Also written to " + file);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("(could not write the report file: " + ex.Message + ")");
        }

        return 0;
    }
}
