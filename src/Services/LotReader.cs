using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TeklaMcpServer.Models;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Lot groupings read from the model.
///
/// The Tekla Open API has no calls that create a lot, rename one or assign an assembly to one, so lots
/// are read from what the model's assemblies carry as report properties:
///
///   LOT_NUMBER - the lot number; 0 when an assembly is in no lot
///   LOT_NAME   - the lot name
///   WEIGHT     - the assembly's weight in kg.
///
/// LOT_NUMBER is taken as the lot's key. The pass is resumable across plan steps (ResumableRuns).
/// </summary>
public static class LotReader
{
    public static readonly string[] ReportNames = { "WEIGHT", "LOT_NUMBER", "LOT_NAME" };

    /// <summary>Time box of the assembly pass: stop at 45 s and say so.</summary>
    public const double ScanSeconds = 45.0;

    public const string NoApiNote = "Read only: the Tekla Open API has no calls to create, rename or assign lots " +
        "(only a filter on them), so lots are made in Tekla (Manage > Lotting). Lots are read from the " +
        "assemblies' LOT_NUMBER and LOT_NAME; weight is the assemblies' WEIGHT in kg; an assembly with lot " +
        "number 0 or none is listed as without lot.";

    /// <summary>
    /// Group the per-assembly readings into lots. The number is the lot's identity (when one number
    /// carries several names the first non-empty name wins), a reading with no number or 0 is
    /// "without lot", and a null WEIGHT counts as no weight. Lots are ordered by lot number.
    /// </summary>
    public static LotListDto Group(IEnumerable<LotRead> reads, int total, bool truncated,
        string extraNote = null)
    {
        // Keyed by lot number so output comes out in ascending number order; Names collects every
        // distinct non-empty name seen for the number, to detect a number carrying several names.
        var lots = new SortedDictionary<int, (string Name, int Count, double Weight, HashSet<string> Names)>();
        int withoutLot = 0;
        double withoutLotWeight = 0;
        int read = 0;

        foreach (var r in reads)
        {
            read++;
            // A null, zero or negative number all count as without lot; only a positive number
            // opens or joins a lot.
            if (r.Number is not (int number and > 0))
            {
                withoutLot++;
                // A missing weight adds nothing, so weights are sums of known weights only.
                withoutLotWeight += r.WeightKg ?? 0;
                continue;
            }

            // Names are trimmed, so "A " and "A" count as one name; a null name becomes empty and
            // never enters Names.
            string name = (r.Name ?? string.Empty).Trim();
            if (!lots.TryGetValue(number, out var lot))
                lot = (name, 0, 0, new HashSet<string>(StringComparer.Ordinal));
            // The first non-empty name wins: an assembly read with no name can open a lot, and a
            // later named one then fills it in.
            if (lot.Name.Length == 0)
                lot.Name = name;
            if (name.Length > 0)
                lot.Names.Add(name);
            lot.Count++;
            lot.Weight += r.WeightKg ?? 0;
            // The tuple is a value copy, so the changed lot has to be written back or the count
            // and weight are lost.
            lots[number] = lot;
        }

        var notes = new List<string> { NoApiNote };
        // More than one distinct name under one number is reported, not resolved; the row shows
        // the first name.
        var renamed = lots.Where(kv => kv.Value.Names.Count > 1).Select(kv => kv.Key).ToList();
        if (renamed.Count > 0)
            notes.Add($"Lot number(s) {string.Join(", ", renamed)} carry more than one name; the first is shown.");
        if (truncated)
            notes.Add($"Time box: {read} of {total} assemblies were read, so the counts and weights are partial.");
        if (extraNote != null)
            notes.Add(extraNote);

        return new LotListDto(
            lots.Select(kv => new LotRowDto(kv.Key, kv.Value.Name, kv.Value.Count, Math.Round(kv.Value.Weight, 1))).ToList(),
            withoutLot,
            Math.Round(withoutLotWeight, 1),
            read, total, truncated, string.Join(" ", notes));
    }

    /// <summary>
    /// The assembly pass, time boxed at ScanSeconds. Outside a plan step the partial state is kept under
    /// the 'lots' key, so a further call with the same arguments continues where this one stopped; a
    /// kept scan that could not be continued is noted and the scan starts from the beginning.
    /// </summary>
    public static LotListDto Read(Model model, Func<TimeSpan>? elapsed = null)
    {
        var clock = Stopwatch.StartNew();
        // Tests can pass a clock; otherwise the time box runs from the start of this call, not of
        // the whole resumed scan.
        var since = elapsed ?? (() => clock.Elapsed);
        var stamp = ResumableRuns.Take();
        bool? stateStamp = ParallelCalls.CurrentCallChangesModel;
        string? key = null;
        string? stale = null;
        string? note = null;
        ResumableRuns.Entry? entry = null;
        LotRun? run = null;

        // State is kept only when the call's model-change flag is known, outside a plan step, with
        // resuming enabled and a model key available; otherwise key stays null and each call
        // starts over.
        if (stateStamp is not null && !StepDeadline.InStep && ResumableRuns.Enabled)
            if (ModelKey.Of(model) is { } keyed)
            {
                key = ResumableRuns.KeyOf("obdedor_list_phases", keyed, new QueryKey<string>("lots"));
                // stale receives a reason when a kept entry exists but cannot be used; it is
                // reported in the note further down.
                entry = ResumableRuns.TryGet(key, stateStamp.Value, out stale);
                run = entry?.State as LotRun;
            }
        // Without a usable kept run the scan starts from position 0 with no readings.
        run ??= new LotRun();
        // With no kept entry this counts as the first call, so a scan finished in one call gets no
        // "complete over" note.
        int callsSoFar = (entry?.Calls ?? 1);

        var item = model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.ASSEMBLY);
        // Total is re-read each call, so it reflects the model as it is now, not when the scan
        // began.
        run.Total = item.GetSize();
        var names = new ArrayList(ReportNames);
        // The enumerator is not re-seekable, so a continuing turn walks past the assemblies already read.
        for (int skip = 0; skip < run.Position && item.MoveNext(); skip++) { }
        bool read_all = true;

        while (item.MoveNext())
        {
            // Checked before each read, so at most one assembly's read can run past the limit.
            if (since().TotalSeconds >= ScanSeconds) { read_all = false; break; }

            var row = ModelQueryOperations.ReadReportProperties(item.Current, ReportNames, names, out _);
            run.Reads.Add(new LotRead(IntOf(row, "LOT_NUMBER"), TextOf(row, "LOT_NAME"), DoubleOf(row, "WEIGHT")));
            // Position moves only with a stored reading, so readings and Position stay in step for
            // the next call's skip.
            run.Position++;
        }

        note = null;
        if (!read_all)
        {
            note = key is null
                ? "This scan cannot be continued here (inside a plan step, or continuing is off: TEKLA_MCP_RESUME_MINUTES=0)."
                : "Call obdedor_list_phases again with the same arguments to continue (the counts so far are kept).";
            // Stored only when no entry was taken; a continued run is the same object held by its
            // entry.
            if (entry is null && key is not null) ResumableRuns.Store(key, stamp, stateStamp!.Value, run);
        }
        else if (key is not null)
        {
            // A finished scan drops its kept state so the next call starts fresh.
            ResumableRuns.Remove(key);
        }
        if (callsSoFar > 1 && read_all)
            note = "Complete over " + callsSoFar.ToString(CultureInfo.InvariantCulture) + " calls.";
        if (stale is not null)
            note = (note is null ? string.Empty : note + " ") +
                "A kept scan was not continued, so this one started from the beginning: " + stale + ".";

        return Group(run.Reads, run.Total, truncated: !read_all, extraNote: note);
    }

    private static int? IntOf(Dictionary<string, object> properties, string name)
        => properties.TryGetValue(name, out var v) ? v switch
        {
            int i => i,
            double d => (int)Math.Round(d),
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
            _ => null,
        } : null;

    private static string? TextOf(Dictionary<string, object> properties, string name)
        => properties.TryGetValue(name, out var v) ? v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

    private static double? DoubleOf(Dictionary<string, object> properties, string name)
        => properties.TryGetValue(name, out var v) ? v switch { double d => d, int i => i, _ => null } : null;

    /// <summary>The assembly pass accumulated across plan steps.</summary>
    internal sealed class LotRun
    {
        public List<LotRead> Reads { get; } = new();
        public int Position;
        public int Total;
    }
}

/// <summary>
/// One assembly's lot number, lot name and weight in kg, as read from its report properties.
/// </summary>
public readonly record struct LotRead(int? Number, string? Name, double? WeightKg);

/// <summary>
/// Read-only diagnostic: lists the model's hierarchic definitions and hierarchic objects, and the
/// hierarchic objects of the assemblies beside their LOT_NUMBER and LOT_NAME, to show whether lots
/// are kept as hierarchic objects. Nothing here changes the model.
/// </summary>
public static class LotsProbe
{
    public const string Flag = "--probe-lots";

    // Bounds on the assembly pass.
    private const int MaxAssemblies = 3000;
    private const double Seconds = 20.0;

    public static int Run(TeklaModelService modelService, string argument)
    {
        var lines = new List<string>();
        try { lines.AddRange(Execute(modelService)); }
        catch (Exception e) { lines.Add("Lots probe failed: " + e); }

        foreach (string line in lines)
            Console.Error.WriteLine(line);

        try
        {
            // File name carries the local time to the second, so two runs within one second write
            // the same file.
            string path = Config.ServerPaths.ProbeFile($"lots-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
            Console.Error.WriteLine();
            Console.Error.WriteLine("Also written to " + path);
        }
        catch (Exception e) { Console.Error.WriteLine("(could not write the report file: " + e.Message + ")"); }
        // Returns 0 even when steps failed; failures appear only in the report.
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static List<string> Execute(TeklaModelService modelService)
    {
        return modelService.Execute("probe-lots", model =>
        {
            var lines = new List<string> { $"Lots probe, {DateTime.Now:yyyy-MM-dd HH:mm:ss}. Read-only." };
            var selector = model.GetModelObjectSelector();

            var definitions = new Dictionary<int, string>();
            // Each step catches its own exception, so a failure in one still lets the later steps
            // run.
            Step(lines, "1. hierarchic definitions", () =>
            {
                var item = selector.GetAllObjectsWithType(ModelObject.ModelObjectEnum.HIERARCHICDEFINITION);
                lines.Add("  count: " + Safe(() => item.GetSize().ToString(CultureInfo.InvariantCulture)));
                while (item.MoveNext())
                {
                    if (item.Current is not HierarchicDefinition definition)
                    { lines.Add("  (not a HierarchicDefinition: " + item.Current?.GetType().FullName + ")"); continue; }

                    // Kept by id; if ids repeat, the last name wins.
                    definitions[definition.Identifier.ID] = definition.Name ?? string.Empty;
                    lines.Add("  definition " + Q(definition.Name)
                        + " id " + definition.Identifier.ID.ToString(CultureInfo.InvariantCulture)
                        + " guid " + Safe(() => definition.Identifier.GUID.ToString()));
                    lines.Add("    type " + Safe(() => definition.HierarchyType.ToString())
                        + ", custom type " + Q(Safe(() => definition.CustomType))
                        + ", hierarchy identifier " + Q(Safe(() => definition.HierarchyIdentifier))
                        + ", drawable " + Safe(() => definition.Drawable.ToString())
                        + ", father " + Q(Safe(() => definition.Father?.Name))
                        + ", children " + Safe(() => Count(definition.HierarchicChildren))
                        + ", modified " + Safe(() => definition.ModificationTime?.ToString("s") ?? "(null)"));
                }
            });

            var objects = new Dictionary<int, string>();
            Step(lines, "2. hierarchic objects", () =>
            {
                var item = selector.GetAllObjectsWithType(ModelObject.ModelObjectEnum.HIERARCHICOBJECT);
                lines.Add("  count: " + Safe(() => item.GetSize().ToString(CultureInfo.InvariantCulture)));
                int listed = 0;
                while (item.MoveNext())
                {
                    if (item.Current is not HierarchicObject obj)
                    { lines.Add("  (not a HierarchicObject: " + item.Current?.GetType().FullName + ")"); continue; }

                    objects[obj.Identifier.ID] = obj.Name ?? string.Empty;
                    // Only the first 200 objects are listed, but all are counted and kept in
                    // objects.
                    if (listed++ < 200)
                        lines.Add("  object " + Q(obj.Name)
                            + " id " + obj.Identifier.ID.ToString(CultureInfo.InvariantCulture)
                            + ", definition " + Q(Safe(() => obj.Definition?.Name))
                            + ", father " + Q(Safe(() => obj.Father?.Name))
                            + ", children " + Safe(() => Count(obj.HierarchicChildren)));
                }
                if (listed > 200) lines.Add($"  ... {listed - 200} more not listed");
            });

            // The expected shape, if lots are hierarchic after all: hierarchic definitions that are
            // lots (named like the lots, or of a lot type), one object per lot holding assemblies,
            // and LOT_NUMBER/LOT_NAME matching what obdedor_list_phases lots reads.
            Step(lines, "3. assemblies: their hierarchic objects beside LOT_NUMBER and LOT_NAME", () =>
            {
                var item = selector.GetAllObjectsWithType(ModelObject.ModelObjectEnum.ASSEMBLY);
                lines.Add("  assemblies in the model: " + Safe(() => item.GetSize().ToString(CultureInfo.InvariantCulture)));
                var byContainer = new SortedDictionary<string, (int Count, double Weight, SortedSet<string> Numbers)>(StringComparer.Ordinal);
                int seen = 0, withHierarchy = 0;
                var clock = Stopwatch.StartNew();
                var names = new ArrayList(LotReader.ReportNames);
                // The assembly pass stops at 3000 assemblies or 20 seconds, whichever comes first;
                // the line after it shows how many were read.
                while (item.MoveNext() && seen < MaxAssemblies && clock.Elapsed.TotalSeconds < Seconds)
                {
                    seen++;
                    var assembly = item.Current;
                    var report = ModelQueryOperations.ReadReportProperties(assembly, LotReader.ReportNames, names, out _);
                    string number = report.TryGetValue("LOT_NUMBER", out var n) ? Convert.ToString(n, CultureInfo.InvariantCulture) : "(none)";
                    string lotName = report.TryGetValue("LOT_NAME", out var ln) ? Convert.ToString(ln, CultureInfo.InvariantCulture) : "(none)";
                    // Only a double weight is used; any other type counts as 0 kg.
                    double weight = report.TryGetValue("WEIGHT", out var w) && w is double d ? d : 0;

                    bool any = false;
                    var hierarchy = assembly.GetHierarchicObjects();
                    while (hierarchy != null && hierarchy.MoveNext())
                    {
                        any = true;
                        string key = hierarchy.Current.GetType().Name + " id " + hierarchy.Current.Identifier.ID.ToString(CultureInfo.InvariantCulture)
                            + " " + Q(hierarchy.Current is HierarchicObject ho ? ho.Name : null)
                            + " (definition " + Q(hierarchy.Current is HierarchicObject ho2 ? Safe(() => ho2.Definition?.Name) : null) + ")";
                        // A missing key gives a default row with Numbers null, which the next
                        // lines start from.
                        byContainer.TryGetValue(key, out var row);
                        row.Count++;
                        // An assembly under several hierarchic objects adds its weight to each, so
                        // the per-object totals can add up to more than the model's weight.
                        row.Weight += weight;
                        (row.Numbers ??= new SortedSet<string>(StringComparer.Ordinal)).Add(number + "/" + lotName);
                        byContainer[key] = row;
                    }
                    if (any) withHierarchy++;
                }
                lines.Add($"  read {seen.ToString(CultureInfo.InvariantCulture)} assemblies in {clock.Elapsed.TotalSeconds:0.0} s; {withHierarchy.ToString(CultureInfo.InvariantCulture)} report at least one hierarchic object");
                foreach (var kv in byContainer)
                    lines.Add($"  {kv.Key}: {kv.Value.Count.ToString(CultureInfo.InvariantCulture)} assembly(ies), weight {kv.Value.Weight:0.0} kg, LOT_NUMBER/LOT_NAME seen: {string.Join(" | ", kv.Value.Numbers!)}");
                if (byContainer.Count == 0)
                    lines.Add("  NO assembly reports a hierarchic object: lots are not kept as hierarchic objects (or none was made).");
            });

            lines.Add(string.Empty);
            lines.Add("Look for: in 1 a definition named like the lots or of a lot type; in 2 one hierarchic object per lot you made, with that name; in 3 the");
            lines.Add("assemblies you put in a lot listed under that object, with a LOT_NUMBER/LOT_NAME that matches, and counts and weights equal to");
            lines.Add("obdedor_list_phases lots=true. If all three line up, lots can be created and assigned through HierarchicDefinition.Insert and");
            lines.Add("HierarchicObject.AddObjects; if nothing matches, Lotting is internal and only the report properties can be read.");
            return lines;
        });
    }

    private static int Count(IList? list) => list == null ? 0 : list.Count;

    private static void Step(List<string> lines, string title, Action body)
    {
        lines.Add(string.Empty);
        lines.Add(title);
        try { body(); }
        catch (Exception e) { lines.Add("  failed: " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Turns a failing property read into text in the line, so one bad property does not lose the
    /// rest of the line.
    /// </summary>
    private static string Safe(Func<string> read)
    {
        try { return read() ?? "(null)"; }
        catch (Exception e) { return "(" + e.GetType().Name + ": " + e.Message + ")"; }
    }

    private static string Safe(Func<int> read) => Safe(() => read().ToString(CultureInfo.InvariantCulture));

    private static string Q(string? s) => s == null ? "(null)" : "'" + s + "'";
}

/// <summary>The parts of a query as the key of its kept run: each part in invariant text.</summary>
internal sealed class QueryKey<T> : IEnumerable<string>
{
    private readonly T[] _parts;

    public QueryKey(params T[] parts) => _parts = parts;

    public IEnumerator<string> GetEnumerator() =>
        _parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture) ?? string.Empty).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
