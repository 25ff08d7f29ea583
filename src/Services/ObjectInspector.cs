/*
 * Inspects a bounded list of model objects without changing them: Inspect resolves the requested
 * ids, then InspectOne builds one record per object from either the whole property tree or the
 * requested paths, plus any requested report properties and user-defined properties. One
 * InspectValueFormatter serves every object of the call, and its time check reads the call's
 * stopwatch against CallBudget. Its node budget and that time limit therefore cover the call as a
 * whole rather than one object. Objects not reached before a limit runs out are listed as not
 * inspected, with a warning telling the caller to ask again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TSM = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Resolves object ids and reads their properties, explicit property paths,
/// the model's own report properties and user-defined properties. Read-only,
/// single call, bounded.
/// </summary>
public static class ObjectInspector
{
    /// <summary>
    /// Wall-clock budget for one call, so the summary comes back well inside
    /// the caller's own tool timeout.
    /// </summary>
    public static readonly TimeSpan CallBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Cap on user-defined properties listed per object; ReadUserProperties applies it after
    /// sorting, so the kept ones are the first by ordinal key order.
    /// </summary>
    public const int MaxUserProperties = 200;

    public static InspectObjectsResultDto Inspect(TSM.Model model, InspectRequest request, ILogger logger)
    {
        return GlobalPlane.Run(model, () =>
        {
            var guids = ModelEditOperations.ResolveGuidsOrSelection(model, request.Guids, ObjectInspectorValidation.MaxObjects, "inspect", "guids");
            // A single stopwatch serves the whole call: the loop check and the formatter's cut-off
            // lambda both read it, so time spent on earlier objects counts against later ones.
            var clock = Stopwatch.StartNew();
            var inspected = new List<InspectedObjectDto>();
            var notFound = new List<string>();
            var notInspected = new List<string>();
            var warnings = new List<string>();
            var truncated = false;
            var droppedByNodeBudget = 0;
            var droppedByTime = 0;

            // Built once before the loop and shared by every object, which is why callers are told
            // the node budget of 3000 belongs to the whole call; the lambda lets it stop
            // describing mid-object once the call's time is up.
            var formatter = new InspectValueFormatter(
                request.Depth,
                request.MaxItemsPerCollection,
                () => clock.Elapsed > CallBudget,
                3000);

            foreach (var requestedId in guids)
            {
                // Time is checked before the node budget, so an id skipped while both are
                // exhausted counts as a time drop. The loop continues rather than breaks, so every
                // remaining id still gets its own notInspected entry.
                if (clock.Elapsed > CallBudget)
                {
                    notInspected.Add(requestedId + ": time limit");
                    droppedByTime++;
                    continue;
                }

                if (formatter.BudgetSpent)
                {
                    notInspected.Add(requestedId + ": node budget of 3000 for the call already used");
                    droppedByNodeBudget++;
                    continue;
                }

                // Each requested id ends up in exactly one of notInspected, notFound or inspected.
                var obj = ModelEditOperations.Resolve(model, requestedId, out var resolveError);
                if (obj == null)
                {
                    notFound.Add(requestedId + ": " + resolveError);
                    continue;
                }

                var dto = InspectOne(obj, requestedId, request, formatter);
                // Truncation is sticky: one cut object sets the call-level flag and warning.
                truncated |= dto.Truncated;
                inspected.Add(dto);
                logger.LogInformation("obdedor_inspect_object: {Type} {Guid} inspected in {Elapsed} ms, {Nodes} nodes{Cut}.",
                    dto.Type, dto.Guid, dto.ElapsedMs, dto.NodeCount, dto.Truncated ? " (truncated)" : string.Empty);
            }

            if (droppedByTime > 0)
            {
                warnings.Add($"The {CallBudget.TotalSeconds:0} s limit for the call was reached: " +
                             $"{droppedByTime} object(s) were not inspected (listed in notInspected, id before the colon). Call again with those.");
            }

            if (droppedByNodeBudget > 0)
            {
                warnings.Add($"The node budget of 3000 is shared by the whole call and was used up: " +
                             $"{droppedByNodeBudget} object(s) were not inspected " +
                             "(listed in notInspected, id before the colon). Call again with those, fewer objects at a time, or use paths and a smaller depth.");
            }

            if (truncated)
            {
                warnings.Add("At least one object's output was cut (node budget of 3000 for the whole call, or the time limit). Use paths to read a specific branch, or a smaller depth.");
            }

            // With 5 inspected, 1 not found and 2 dropped by time the summary reads "5 object(s)
            // inspected, 1 not found, 2 not inspected (time limit)."; the reason names both limits
            // only when each dropped at least one id.
            var summary = $"{inspected.Count} object(s) inspected" +
                          (notFound.Count > 0 ? $", {notFound.Count} not found" : string.Empty) +
                          (notInspected.Count > 0 ? $", {notInspected.Count} not inspected ({(droppedByNodeBudget > 0 && droppedByTime > 0 ? "node budget or time limit" : droppedByNodeBudget > 0 ? "node budget" : "time limit")})" : string.Empty) +
                          ".";
            return new InspectObjectsResultDto(inspected.Count, inspected, notFound, notInspected, truncated, warnings, summary);
        });
    }

    /// <summary>
    /// Has its own stopwatch, so ElapsedMs covers only this object, while the formatter it receives
    /// carries budget state from earlier objects of the same call.
    /// </summary>
    private static InspectedObjectDto InspectOne(TSM.ModelObject obj, string requestedId, InspectRequest request, InspectValueFormatter formatter)
    {
        var clock = Stopwatch.StartNew();
        var type = obj.GetType();
        var userWarnings = new List<string>();
        // Marks the start of this object before anything is described; ObjectNodeCount and
        // Truncated are read back from the formatter at the end.
        formatter.StartObject();

        List<Dictionary<string, object?>>? defaultProperties = null;
        List<Dictionary<string, object?>>? paths = null;
        // The default tree and paths are exclusive: with no paths the whole property tree is
        // described from level 1, otherwise only the listed paths, in request order.
        if (request.Paths == null)
        {
            defaultProperties = formatter.DescribeProperties(obj, level: 1);
        }
        else
        {
            paths = new List<Dictionary<string, object?>>();
            foreach (var path in request.Paths)
            {
                paths.Add(formatter.DescribePath(obj, path));
            }
        }

        List<Dictionary<string, object?>>? reportProperties = null;
        if (request.ReportProperties != null)
        {
            reportProperties = new List<Dictionary<string, object?>>();
            foreach (var name in request.ReportProperties)
            {
                reportProperties.Add(ReadReportProperty(obj, name));
            }
        }

        List<Dictionary<string, object?>>? userProperties = null;
        if (request.IncludeUserProperties)
        {
            userProperties = ReadUserProperties(obj, formatter, userWarnings);
        }

        // An empty GUID is reported as an empty string rather than all zeros; the numeric ID is
        // passed through either way.
        var identifiedGuid = obj.Identifier.GUID != Guid.Empty ? obj.Identifier.GUID.ToString("D") : string.Empty;
        if (formatter.Truncated)
        {
            userWarnings.Add("Output cut (node budget 3000 for the whole call, or time limit); " +
                             "see the truncated markers.");
        }

        clock.Stop();
        return new InspectedObjectDto(
            requestedId,
            identifiedGuid,
            obj.Identifier.ID,
            type.Name,
            InspectValueFormatter.TypeChain(type),
            clock.ElapsedMilliseconds,
            defaultProperties,
            paths,
            reportProperties,
            userProperties,
            formatter.ObjectNodeCount,
            formatter.Truncated,
            userWarnings);
    }

    /// <summary>
    /// Type-tried: string first, then double, then int. "not available" means
    /// none of the three reads succeeded for this object.
    /// </summary>
    private static Dictionary<string, object?> ReadReportProperty(TSM.ModelObject obj, string name)
    {
        // The first read that returns true fixes the type and value and returns at once.
        // firstError keeps only the earliest exception, so a later failure never replaces its
        // message.
        var entry = new Dictionary<string, object?> { ["name"] = name };
        string? firstError = null;

        try
        {
            var text = string.Empty;
            if (obj.GetReportProperty(name, ref text))
            {
                entry["type"] = "string";
                entry["value"] = text;
                return entry;
            }
        }
        catch (Exception e)
        {
            firstError = e.GetType().Name + ": " + e.Message;
        }

        try
        {
            var number = 0.0;
            if (obj.GetReportProperty(name, ref number))
            {
                entry["type"] = "double";
                // Non-finite results are stored as their invariant-culture text rather than as a
                // double.
                entry["value"] = double.IsNaN(number) || double.IsInfinity(number)
                    ? number.ToString(CultureInfo.InvariantCulture) : number;
                return entry;
            }
        }
        catch (Exception e)
        {
            firstError ??= e.GetType().Name + ": " + e.Message;
        }

        try
        {
            var number = 0;
            if (obj.GetReportProperty(name, ref number))
            {
                entry["type"] = "int";
                entry["value"] = (long)number;
                return entry;
            }
        }
        catch (Exception e)
        {
            firstError ??= e.GetType().Name + ": " + e.Message;
        }

        // Reached when no read returned true; error is added only if at least one read threw, so
        // three plain false results give "not available" with no error.
        entry["type"] = "not available";
        if (firstError != null)
        {
            entry["error"] = firstError;
        }

        return entry;
    }

    private static List<Dictionary<string, object?>> ReadUserProperties(
        TSM.ModelObject obj, InspectValueFormatter formatter, List<string> warnings)
    {
        var list = new List<Dictionary<string, object?>>();
        try
        {
            var hashtable = new Hashtable();
            obj.GetAllUserProperties(ref hashtable);

            // Hashtable enumeration order is not stable; sort so the output is
            // the same between two calls.
            var keys = new List<(string Key, object? Value)>();
            foreach (DictionaryEntry entry in hashtable)
            {
                // A null key becomes the empty string, which sorts first under ordinal comparison.
                keys.Add((entry.Key?.ToString() ?? string.Empty, entry.Value));
            }

            keys.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            foreach (var entry in keys)
            {
                // Checked before adding, so exactly MaxUserProperties entries are kept: with 250
                // properties the first 200 are listed and the warning reads "Only the first 200 of
                // 250".
                if (list.Count >= MaxUserProperties)
                {
                    warnings.Add($"Only the first {MaxUserProperties} of {keys.Count} user-defined properties are listed.");
                    break;
                }

                // The null arm must precede the fallback, which calls GetType on the value.
                string type = entry.Value switch
                {
                    string => "string",
                    int => "int",
                    double => "double",
                    null => "null",
                    _ => InspectValueFormatter.TypeName(entry.Value.GetType()),
                };
                list.Add(new Dictionary<string, object?>
                {
                    ["name"] = entry.Key,
                    ["type"] = type,
                    ["value"] = formatter.FormatValue(entry.Value, level: 1),
                });
            }
        }
        catch (Exception e)
        {
            // A failure while reading or formatting keeps the entries already added and goes into
            // this object's warnings instead of failing the call.
            warnings.Add("User-defined properties could not be read (" + e.GetType().Name + ": " + e.Message + ").");
        }

        return list;
    }
}
