/*
 * Reads a scope of the structural model, builds a graph of its members and joints, and answers
 * descriptions and graph queries from that graph. Read runs inside GlobalPlane.Run: it takes
 * parts, joints and levels through DesignLearnOperations.Read, then the grid lines. ReadAndBuild
 * wraps Read with StructureGraphCache, so a repeat request with the same key reuses the built
 * graph, and a complete whole-model build also stores a storey classification. Describe,
 * DescribeModel, Graph and GraphForParts fetch their graph from that cache or through
 * ReadAndBuild, then narrate or query it. Progress is split: the read reports up to 80%, the build
 * 80 to 99%, and Describe and Graph report 100.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using MdModel = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// The composed structure operations callable from the model thread only.
/// </summary>
internal static class StructureOperations
{
    /// <summary>Describe sections, for the scope diagnostics.</summary>
    public static readonly string[] Sections = new string[] { "members", "plates", "bolts", "welds", "components", "levels", "joints" };

    /// <summary>Reads a scope off the structure through the canonical read: the parts,
    /// joints and levels, then the grid lines.</summary>
    public static StructureRead Read(MdModel model, StructureRequest request, ILogger logger) =>
        GlobalPlane.Run(model, delegate
        {
            // Times the whole delegate, including the grid read. Its total minus the grid time is
            // the read time passed to ReadPhases.
            Stopwatch sw = Stopwatch.StartNew();
            (string identity, _) = DesignLearnOperations.Identity(model);

            // The read's own 0–100 progress is scaled into 0–80 with integer arithmetic. For
            // example, 50 reports 40 and 99 reports 79, which leaves 80–99 for the graph build.
            // Component attributes are not read, but component children are.
            LearnReadOptions options = new LearnReadOptions(
                Sections,
                request.Scope,
                MaxParts: request.MaxParts,
                Budget: TimeSpan.FromSeconds(request.TimeBudgetSeconds),
                ReadComponentAttributes: false,
                ReadComponentChildren: true,
                Progress: (percent, text) => ToolProgress.Percent(percent * 80 / 100, "reading the structure: " + text),
                Joints: new JointScanOptions(request.Settings.JointsPerGroup, request.Settings.JointsMax));
            // Set only when an unscoped read finds nothing. A scoped read that finds nothing is
            // not caught here, so its LearnScopeEmptyException reaches the caller.
            bool empty = false;
            DesignLearnOperations.ReadResult read;
            try
            {
                read = DesignLearnOperations.Read(model, options, logger);
            }
            catch (LearnScopeEmptyException) when (!request.Scope.IsScoped)
            {
                // A fresh model: describing it and asking its quality are still answers, on an
                // empty structure, so the caller decides whether to build.
                empty = true;
                // Stands in for a real result over a new LearnInput, so the code below still finds
                // a result object when there are no parts.
                read = new DesignLearnOperations.ReadResult(new LearnInput());
            }

            // The components entry is the last line of the read's "components" notes, or null when
            // there is none.
            logger.LogInformation(
                "Structure read of {Scope}: {Parts} parts, sections {Sections}; joint scan steps {Joints}; {Components}",
                request.Scope.Describe(),
                read.Input.Parts.Count,
                string.Join(", ", read.Seconds.Select(s => s.Key + " " + s.Value.ToString("0.00", CultureInfo.InvariantCulture) + " s")),
                string.Join(", ", (read.Input.JointScan?.Seconds ?? new Dictionary<string, double>()).Select(s => s.Key + " " + s.Value.ToString("0.00", CultureInfo.InvariantCulture) + " s")),
                read.Input.Notes.TryGetValue("components", out List<string>? components) ? components.LastOrDefault() : null);

            // The grid is timed on its own so ReadPhases can report it apart from the read
            // sections.
            Stopwatch gridWatch = Stopwatch.StartNew();
            List<GridLineInfo> grid = new List<GridLineInfo>();
            // ArgumentException and WorkPlaneRestoreException pass through the filter below and
            // fail the read. Any other failure leaves the grid list empty and adds a note.
            try
            {
                // Only the first item of the returned tuple, the line planes, is used. Each plane
                // is copied field by field into a GridLineInfo.
                List<GridOperations.GridLinePlane> lines = GridOperations.GetGridIndex(model).Item1;
                grid.AddRange(lines.Select(l => new GridLineInfo
                {
                    Label = l.Label,
                    Nx = l.Nx,
                    Ny = l.Ny,
                    D = l.D,
                    Grid = l.Grid
                }));
            }
            catch (Exception ex) when (ex is not ArgumentException and not WorkPlaneRestoreException)
            {
                // Places fall back to millimetres; the reading still answers.
                read.Notes.Add("The grid lines could not be read (" + ex.GetType().Name + ": " + ex.Message + "); places are given in mm.");
            }

            double gridSeconds = gridWatch.Elapsed.TotalSeconds;
            // Truncated is set when the budget cut a section or when any part was skipped. ToList
            // copies Skipped and Notes, so the notes added below go into the result's lists and
            // not into read's lists.
            StructureRead result = new StructureRead
            {
                Input = read.Input,
                GridLines = grid,
                Model = DesignLearnOperations.StripDb1(identity),
                ScopeText = request.Scope.Describe(),
                Truncated = read.TruncatedSection != null || read.Skipped.Count > 0,
                Skipped = read.Skipped.ToList(),
                Notes = read.Notes.ToList(),
                Empty = empty
            };
            if (read.TruncatedSection != null)
            {
                // Names the section the budget cut. The parts read before the cut stay in the
                // result.
                result.Notes.Add("The time budget of " + request.TimeBudgetSeconds + " s ran out while reading " + read.TruncatedSection + "; what was read is described.");
            }

            // A graph restricted to the scope does not describe the joints at its edge.
            if (request.Scope.IsScoped)
            {
                // This note is added for every scoped read, even when the scope's parts were all
                // read in time.
                result.Notes.Add(
                    "Only the parts of " + result.ScopeText + " were read: joints to parts outside it are not described (a free end with " +
                    "a part beyond it, up to " + 200 + " checked, is said to continue outside). Omit the scope for the joints at its edge.");
            }

            // The total is rounded to two decimals, while ReadPhases gets unrounded figures. For
            // example, 3.5 s in all with 0.4 s of grid gives a read time of 3.1 s.
            result.Seconds = Math.Round(sw.Elapsed.TotalSeconds, 2);
            ReadPhases(result.Phases, read, sw.Elapsed.TotalSeconds - gridSeconds, gridSeconds);
            return result;
        });

    /// <summary>The read's own stopwatches: each reading section, then the joint scan's
    /// steps and the search's sub-phases, remainders named.</summary>
    private static void ReadPhases(PhaseClock into, DesignLearnOperations.ReadResult read, double readSeconds, double gridSeconds)
    {
        // Phases go in this order: read sections, then joint scan steps, then search sub-phases,
        // then the two remainders.
        foreach (KeyValuePair<string, double> section in read.Seconds)
        {
            into.Add("read " + section.Key, section.Value);
        }

        JointScan? scan = read.Input.JointScan;
        if (scan != null)
        {
            foreach (KeyValuePair<string, double> step in scan.Seconds)
            {
                into.Add("joint scan " + step.Key, step.Value);
            }

            foreach (KeyValuePair<string, double> inside in scan.SearchPhases.Phases)
            {
                into.Add("joint search " + inside.Key, inside.Value);
            }
        }

        // "read other" is read time that no section accounts for, clamped at zero. For example,
        // 3.1 s read with sections summing to 2.8 s gives 0.3 s. Joint scan steps are not
        // subtracted here.
        into.Add("read other", Math.Max(0, readSeconds - read.Seconds.Values.Sum()));
        into.Add("grid lines", gridSeconds);
    }

    /// <summary>Whether phase timings are added to the answer.</summary>
    public static bool ReportTimings { get; set; }

    /// <summary>The graph build's own stopwatches, named, plus the narration the answering
    /// path added.</summary>
    private static Dictionary<string, double> Timings(Built built, double? narrativeSeconds)
    {
        // Ordinal keys, so names that differ only in case stay apart. A later phase with the same
        // name overwrites an earlier one.
        Dictionary<string, double> timings = new Dictionary<string, double>(StringComparer.Ordinal);
        double first = 0;
        foreach (KeyValuePair<string, double> phase in built.Read.Phases.Phases)
        {
            timings[phase.Key] = phase.Value;
            if (!phase.Key.StartsWith("joint scan ", StringComparison.Ordinal) &&
                !phase.Key.StartsWith("joint search ", StringComparison.Ordinal))
            {
                first += phase.Value; // The joint scan's steps are in "read".
            }
        }

        foreach (KeyValuePair<string, double> phase in built.Graph.BuildPhases.Phases)
        {
            // The "build " prefix keeps build phase names apart from read phase names in the same
            // dictionary. Every build phase counts toward the total.
            timings["build " + phase.Key] = phase.Value;
            first += phase.Value;
        }

        // Graph passes null here, so its timings have no narrative entry.
        if (narrativeSeconds is double narrative)
        {
            timings["narrative"] = Math.Round(narrative, 2);
            first += narrative;
        }

        // Only total and narrative are rounded; the other phases keep their recorded values.
        timings["total"] = Math.Round(first, 2);
        return timings;
    }

    /// <summary>
    /// Logs the same names and values that Timings would put in an answer. The callers skip it when
    /// the graph came from the cache.
    /// </summary>
    private static void LogPhases(ILogger logger, Built built, double? narrativeSeconds)
    {
        logger.LogInformation(
            "Structure graph phases of {Scope}: {Phases}.",
            built.Read.ScopeText,
            PhaseClock.Text(Timings(built, narrativeSeconds)));
    }

    /// <remarks>Read plus graph build; the result is cached under the request's key, so a
    /// later call with the same key reuses it.</remarks>
    private static (Built Built, TimeSpan? Cached) ReadAndBuild(MdModel model, StructureRequest request, ILogger logger)
    {
        // The key is null for a selection, so a selection is never looked up or stored. Refresh
        // skips only the lookup; a fresh complete build is still stored under the key.
        string? key = CacheKey(model, request);
        if (!request.Refresh && key != null && StructureGraphCache.TryGet(key, out Built cached, out TimeSpan age))
        {
            return (cached, age);
        }

        // Both values are captured before Read. The token is handed to both cache stores, and
        // changesAtStart becomes Built.HandChanges, which callers pass to the role cache as
        // stampAtStart.
        long token = StructureGraphCache.Writes;
        long changesAtStart = ModelChangeWatcher.StructureChanges;
        StructureRead read = Read(model, request, logger);
        // Radial grids are read outside GlobalPlane.Run and go to the grid locator in both the
        // empty and the built case.
        List<RadialGridInfo> radials = GridOperations.ReadRadialInfos(model);
        if (read.Empty)
        {
            // An empty read builds no graph; Graph keeps its default empty StructureGraph. Nothing
            // is cached, and callers check read.Empty before using Graph.
            return (new Built { Read = read, Grid = new GridLocator(read.GridLines, read.Input.Levels, radials), HandChanges = changesAtStart }, null);
        }

        Stopwatch graphWatch = Stopwatch.StartNew();
        // The scoped flag comes from the request's scope, so scoped and whole-model builds get
        // different options.
        StructureBuildOptions options = Options(request.Settings, request.Scope.IsScoped);
        // Analysis ends are read only when the setting is on. ReadAnalysisEnds may still return
        // null, which leaves AnalysisEnds as the options default.
        if (AnalysisEndReader.IsOn(request.Settings.AnalysisReleases))
        {
            options.AnalysisEnds = ReadAnalysisEnds(request.Settings.AnalysisReleases, read);
        }

        // The build reports the last 19% of the progress.
        options.Progress = (percent, text) => ToolProgress.Percent(80 + percent * 19 / 100, "building the structure graph: " + text);
        (StructureGraph graph, GridLocator grid) built;
        // The scoped build runs inside GlobalPlane.Run because its OutsideScope callback queries
        // the model during the build. The whole-model build sets no callback and runs outside it.
        if (request.Scope.IsScoped)
        {
            // A scoped build may ask the model what lies beyond a free end of the scope.
            OutsideScopeProbe probe = new OutsideScopeProbe(model, read.Input.Parts.Select(p => p.Id));
            // The probe is built from the ids of the parts that were read, and the build calls it
            // through OutsideScope.
            options.OutsideScope = probe.Probe;
            built = GlobalPlane.Run(model, delegate
            {
                return StructureNarration.BuildGraph(read.Input, read.GridLines, options, radials);
            });
        }
        else
        {
            built = StructureNarration.BuildGraph(read.Input, read.GridLines, options, radials);
        }

        // At this point read.Seconds still holds only the read time; it is extended with the build
        // time two lines below.
        logger.LogInformation(
            "Structure graph of {Scope} built in {Seconds} s (read {Read} s).",
            read.ScopeText, graphWatch.Elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture), read.Seconds.ToString("0.00", CultureInfo.InvariantCulture));
        // Progress stops at 99 here; the answering method reports the final 100.
        ToolProgress.Percent(99, "structure graph built: " + built.graph.Members.Count().ToString(CultureInfo.InvariantCulture) + " members, " + built.graph.Edges.Count.ToString(CultureInfo.InvariantCulture) + " joints");
        // Seconds becomes read time plus build time, for example 3.5 + 1.2 = 4.7. Describe and
        // Graph report this figure for a fresh build.
        read.Seconds = Math.Round(read.Seconds + graphWatch.Elapsed.TotalSeconds, 2);

        Built result = new Built { Read = read, Graph = built.graph, Grid = built.grid, HandChanges = changesAtStart };
        // A truncated graph is never stored, so the next call with the same key reads again
        // instead of reusing a partial graph.
        if (key != null && !read.Truncated)
        {
            StructureGraphCache.Store(key, result, token);
        }

        // A complete whole-model read also keeps the storey classification for the
        // location breakdown suggestion.
        if (request.Scope.Kind == "wholeModel" && !read.Truncated)
        {
            // A classification failure is only logged at debug level; the call still returns the
            // built graph.
            try
            {
                var members = StoreyClassifier.FromGraph(built.graph.Members);
                StoreyResult classification = StoreyClassifier.Classify(members, built.grid.Levels, built.grid.PlaceOf);
                // Stored under StoreyModelKey with the same write token that was captured before
                // the read.
                StoreySuggestionCache.Store(StoreyModelKey(model), classification, token);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Storeys for the location breakdown suggestion not kept.");
            }
        }

        // A null age tells the caller the graph was built in this call, not taken from the cache.
        return (result, null);
    }

    /// <summary>The key the storey classification of a whole model is stored under.</summary>
    internal static string StoreyModelKey(MdModel model)
    {
        (string identity, string mark) = DesignLearnOperations.Identity(model);
        // The same mark and identity open every CacheKey, in the same order.
        return mark + "|" + identity;
    }

    /// <summary>The cache key of a scoped graph read: the model, the scope, and what shapes
    /// the read. Null for a selection.</summary>
    private static string? CacheKey(MdModel model, StructureRequest request)
    {
        // Covers only the scope kinds named below; any other kind, the whole model included, gets
        // an empty selection part.
        LearnScope scope = request.Scope;
        if (scope.Kind == "selection")
        {
            // What the user has selected changes between calls, so it is not cached.
            return null;
        }

        (string identity, string mark) = DesignLearnOperations.Identity(model);
        // GUIDs are trimmed, upper-cased and sorted ordinally, so [" b", "A"] and ["a", "B"] both
        // give "A,B". Phase numbers are sorted numerically, so 3,1 gives "1,3".
        string select = scope.Kind switch
        {
            "guids" => string.Join(",", scope.GuidList.Select(g => g.Trim().ToUpperInvariant()).OrderBy(g => g, StringComparer.Ordinal)),
            "phases" => string.Join(",", scope.PhaseNumbers.OrderBy(p => p).Select(p => p.ToString(CultureInfo.InvariantCulture))),
            "filter" => scope.FilterName ?? string.Empty,
            "gridBox" => scope.Box.Describe(),
            _ => string.Empty
        };
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The key joins its parts with '|'. It includes MaxParts, both joint settings and the
        // analysis setting, but not TimeBudgetSeconds or Refresh, so requests that differ only in
        // those share one entry.
        return string.Join(
            "|",
            mark,
            identity,
            scope.Kind,
            select,
            request.MaxParts.ToString(inv),
            request.Settings.JointsPerGroup.ToString(inv),
            request.Settings.JointsMax.ToString(inv),
            AnalysisEndReader.IsOn(request.Settings.AnalysisReleases) ? "ar:" + request.Settings.AnalysisReleases.Trim() : "ar:off");
    }

    /// <summary>
    /// The note's wording depends on whether ModelChangeWatcher is active.
    /// </summary>
    private static string CachedNote(TimeSpan age) =>
        StructureGraphCache.ReusedNote(age, ModelChangeWatcher.Active);

    /// <summary>Describes the structure in plain words through the canonical scoped read:
    /// the narration of the scope's graph.</summary>
    public static DescribeStructureResultDto Describe(MdModel model, StructureRequest request, ILogger logger, int maxChars = 40000)
    {
        // This stopwatch covers the whole call. Its time is reported only when the graph came from
        // the cache.
        Stopwatch sw = Stopwatch.StartNew();
        (Built built, TimeSpan? cached) = ReadAndBuild(model, request, logger);
        StructureRead read = built.Read;
        // A model with no parts still succeeds, with zero parts, no truncation, no skipped list
        // and no timings.
        if (read.Empty)
        {
            logger.LogInformation("obdedor_describe_structure ({Scope}): the model has no parts yet.", read.ScopeText);
            StructureDescription empty = StructureNarration.EmptyModel(read.GridLines, read.Input.Levels, read.Model, read.ScopeText);
            return new DescribeStructureResultDto(
                true,
                empty.Text + " Read-only; nothing was changed.",
                read.Model,
                read.ScopeText,
                0,
                read.Seconds,
                false,
                null,
                empty.Text,
                empty.Structure,
                read.Notes,
                null);
        }

        // Times only the narration; the read and build times are already in read.Seconds.
        Stopwatch narrateWatch = Stopwatch.StartNew();
        StructureDescription described = StructureNarration.Describe(
            built.Graph,
            built.Grid,
            read.Input,
            read.Model,
            read.ScopeText,
            read.Truncated,
            request.Scope.IsScoped);
        double narrateSeconds = narrateWatch.Elapsed.TotalSeconds;
        // Phases are logged only for a fresh build, so a cached reuse does not log the old build's
        // timings again.
        if (cached == null)
        {
            LogPhases(logger, built, narrateSeconds);
        }

        // A fresh build reports read plus build time, without narration. A cached graph reports
        // this call's elapsed time instead.
        double seconds = cached == null ? read.Seconds : Math.Round(sw.Elapsed.TotalSeconds, 2);

        // The members' roles are remembered for later calls.
        StructureRoleCache.Remember(read.Model, described.Graph.KnownRoles(), stampAtStart: built.HandChanges);

        StructureFacts facts = described.Structure;
        // The cached-graph note comes first, then the read's notes, then the facts' notes.
        // Duplicates are removed ordinally and the list is cut to 30; the shortening note below
        // can make it 31.
        List<string> notes = (cached == null
            ? Array.Empty<string>()
            : new[] { CachedNote(cached.Value) })
            .Concat(read.Notes)
            .Concat(facts.Notes)
            .Distinct(StringComparer.Ordinal)
            .Take(30)
            .ToList();
        // The third argument is the text length, plus four characters for each note, plus 1000.
        // For example, text of 5000 with notes of 100 and 60 gives 6168. A non-null return means
        // the facts were shortened.
        string? shortened = StructureFactsFit.Fit(facts, maxChars, described.Text.Length + notes.Sum(n => n.Length + 4) + 1000);
        if (shortened != null)
        {
            notes.Add(shortened);
        }

        // The same log line is written for fresh and cached graphs; only the trailing marker
        // differs.
        logger.LogInformation(
            "obdedor_describe_structure ({Scope}) -> {Members} members, {Joints} joints ({Analysed} analysed), {Unfinished} unfinished, {Seconds} s{Cached}.",
            read.ScopeText, facts.Counts.Members, facts.JointsFound, facts.JointsAnalysed, facts.UnfinishedCount, seconds, cached == null ? string.Empty : " (cached graph)");

        // The summary reports part and member counts, joint counts, unfinished items and the
        // elapsed seconds. It flags truncation and shortening and says the call changed nothing.
        string text = "Described " + read.ScopeText + " of '" + read.Model + "' from " + read.Input.Parts.Count + " part(s) in " +
                      seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s" +
                      (cached == null
                          ? string.Empty
                          : " (graph reused from " + Math.Round(cached.Value.TotalSeconds).ToString("0", CultureInfo.InvariantCulture) + " s ago, see notes)") +
                      ": " + facts.Counts.Members + " members, " + facts.JointsFound + " joints " +
                      "(" + facts.JointsAnalysed + " analysed in full), " + facts.UnfinishedCount + " item(s) that look unfinished." +
                      (read.Truncated ? " INCOMPLETE: the time budget ran out (see notes)." : string.Empty) +
                      (shortened == null ? string.Empty : " The facts were shortened to stay under maxChars " + maxChars.ToString(CultureInfo.InvariantCulture) + " (see the last note).") +
                      " Read-only; nothing was changed. Ask what carries a member or what bears on it with obdedor_get_structure_graph.";

        ToolProgress.Percent(100, "structure described");
        // Timings, including the narration time, are attached only when ReportTimings is set.
        return new DescribeStructureResultDto(
            true,
            text,
            read.Model,
            read.ScopeText,
            read.Input.Parts.Count,
            seconds,
            read.Truncated,
            read.Skipped.Count > 0 ? read.Skipped : null,
            described.Text,
            facts,
            notes,
            ReportTimings ? Timings(built, narrateSeconds) : null);
    }

    /// <summary>The whole model's structure described: the whole-model read at the settings'
    /// budget (a cached graph is reused).</summary>
    public static StructureDescription DescribeModel(MdModel model, LearnSettings settings, ILogger logger)
    {
        (Built built, TimeSpan? cached) = ReadAndBuild(model, new StructureRequest(LearnScope.Whole, settings.MaxParts, settings.TimeBudgetSeconds, settings, false), logger);
        // The request uses the whole-model scope with the settings' MaxParts and budget and no
        // refresh. Because the key ignores the budget, a cached whole-model graph built at another
        // budget is reused.
        StructureRead read = built.Read;
        // An empty model gets the empty-model narration, and no roles are remembered.
        if (read.Empty)
        {
            return StructureNarration.EmptyModel(read.GridLines, read.Input.Levels, read.Model, read.ScopeText);
        }

        Stopwatch narrate = Stopwatch.StartNew();
        StructureDescription described = StructureNarration.Describe(built.Graph, built.Grid, read.Input, read.Model, read.ScopeText, read.Truncated, false);
        // As in Describe, phases are logged only when the graph was built in this call.
        if (cached == null)
        {
            LogPhases(logger, built, narrate.Elapsed.TotalSeconds);
        }

        StructureRoleCache.Remember(read.Model, described.Graph.KnownRoles(), stampAtStart: built.HandChanges);
        return described;
    }

    /// <summary>The structure graph that places a drawing's parts: the whole model's cached
    /// graph when it is available, else a read of just those parts.</summary>
    internal static (StructureGraph Graph, GridLocator Grid, string Note) GraphForParts(
        MdModel model, IReadOnlyCollection<int> partIds, LearnSettings settings, ILogger logger, int timeBudgetSeconds)
    {
        // A cached whole-model graph locates the parts exactly; otherwise only the drawing's
        // parts are read, within the caller's budget (below).
        LearnScope drawingScope = LearnScope.Whole;
        // This request is used only to form the whole-model cache key; it is never read. The
        // lookup calls TryGet directly, so a missing whole-model graph does not start a
        // whole-model read.
        StructureRequest cacheKey = new StructureRequest(drawingScope, settings.MaxParts, settings.TimeBudgetSeconds, settings, Refresh: false);
        string? key = CacheKey(model, cacheKey);
        if (key != null && StructureGraphCache.TryGet(key, out Built cached, out TimeSpan age))
        {
            return (cached.Graph, cached.Grid, "the whole model's structure graph built " + Math.Round(age.TotalSeconds).ToString("0", CultureInfo.InvariantCulture) + " s ago (" + ReusedForCaller() + ")");
        }

        // Ids are de-duplicated and sorted, then passed as the GUID scope. For example, [12, 5,
        // 12] becomes ["5", "12"].
        List<string> guids = partIds
            .Distinct()
            .OrderBy(i => i)
            .Select(i => i.ToString(CultureInfo.InvariantCulture))
            .ToList();
        // The budget is the smaller of the settings' budget and the caller's, but at least one
        // second. For example, 60 and 0 give 1.
        StructureRequest request = new StructureRequest(
            LearnScope.OfGuids(guids),
            settings.MaxParts,
            Math.Max(1, Math.Min(settings.TimeBudgetSeconds, timeBudgetSeconds)),
            settings,
            Refresh: false);
        (Built built, TimeSpan? builtCached) = ReadAndBuild(model, request, logger);
        // The note says whether the parts' read was reused and whether it was truncated.
        string note = "a structure read of the drawing's " + guids.Count.ToString(CultureInfo.InvariantCulture) + " part(s)" +
                      (builtCached == null ? string.Empty : " made " + Math.Round(builtCached.Value.TotalSeconds).ToString("0", CultureInfo.InvariantCulture) + " s ago (" + ReusedForCaller() + ")") +
                      (built.Read.Truncated ? " (INCOMPLETE: the time budget ran out, so places may be missing)" : string.Empty);
        return (built.Graph, built.Grid, note);
    }

    /// <summary>
    /// The caveat wording depends on whether ModelChangeWatcher is active.
    /// </summary>
    private static string ReusedForCaller() =>
        ModelChangeWatcher.Active
            ? "no change committed in Tekla since"
            : "a hand edit in Tekla since is not seen: obdedor_describe_structure refresh=true rereads";

    /// <summary>Graph queries over the scope's reading: what carries a member, what bears on
    /// it, what connects two.</summary>
    public static StructureGraphResultDto Graph(MdModel model, StructureRequest request, StructureGraphQueryRequest query, ILogger logger)
    {
        // This stopwatch's time is reported only when the graph came from the cache.
        Stopwatch sw = Stopwatch.StartNew();
        (Built built, TimeSpan? cached) = ReadAndBuild(model, request, logger);
        StructureRead read = built.Read;
        // An empty model still succeeds, with an empty graph document and zero counts.
        if (read.Empty)
        {
            logger.LogInformation("obdedor_get_structure_graph {Mode} ({Scope}): the model has no parts yet.", query.Mode, read.ScopeText);
            return new StructureGraphResultDto(
                true,
                query.Mode,
                "The model has no parts yet. There is no graph to query. Read-only; nothing was changed.",
                read.Model,
                read.ScopeText,
                0,
                0,
                0,
                read.Seconds,
                false,
                null,
                null,
                new JsonGraphDto(true, "tekla-structure", read.Model + ": " + read.ScopeText, new Dictionary<string, JsonGraphNodeDto>(), Array.Empty<JsonGraphEdgeDto>()),
                read.Notes,
                null,
                null);
        }

        StructureGraph graph = built.Graph;
        // A local helper that resolves an identifier against the graph. It throws
        // ArgumentException naming the argument that failed, so a bad identifier fails the whole
        // query.
        StructureNode Require(string? identifier, string name)
        {
            StructureNode? node = StructureGraphQuery.Find(graph, identifier);
            if (node == null)
            {
                throw new ArgumentException(name + " '" + identifier + "' is not a member or a joint's detail part in " + read.ScopeText + " (it may be outside the scope, a part that is not a member, a concrete part (left out of the steel graph), or a plate no analysed joint holds). Use a member's GUID or ID, or widen the scope.");
            }

            return node;
        }

        // As in Describe, a fresh build reports read plus build time, and a cached graph reports
        // this call's elapsed time.
        double seconds = cached == null ? read.Seconds : Math.Round(sw.Elapsed.TotalSeconds, 2);
        if (cached == null)
        {
            LogPhases(logger, built, null);
        }

        // Roles are remembered before the query runs, so even a query that throws on an unknown
        // identifier has recorded them.
        StructureRoleCache.Remember(read.Model, graph.KnownRoles(), stampAtStart: built.HandChanges);
        GraphQueryResult result;
        // Each case calls Require only for the identifiers its mode uses. Any other mode, or none,
        // lists the whole graph paged by Offset and Limit.
        switch (query.Mode)
        {
            case "neighbours":
                result = StructureGraphQuery.Neighbours(graph, Require(query.Member, "member"), query.Depth, query.IncludeDetails);
                break;
            case "path":
                result = StructureGraphQuery.Path(graph, Require(query.From, "from"), Require(query.To, "to"));
                break;
            case "supports":
                result = StructureGraphQuery.Supports(graph, Require(query.Member, "member"));
                break;
            case "affectedBy":
                result = StructureGraphQuery.AffectedBy(graph, Require(query.Member, "member"));
                break;
            default:
                result = StructureGraphQuery.All(graph, query.IncludeDetails, query.Offset, query.Limit);
                break;
        }

        (Dictionary<string, JsonGraphNodeDto> nodes, List<JsonGraphEdgeDto> edges, List<string> fitNotes, string? fitSummary) = StructureGraphFit.Fit(graph, result, query);
        // Unlike Describe, no cached-graph note is added; the reuse is stated in the text instead.
        List<string> notes = read.Notes
            .Concat(graph.Notes)
            .Concat(result.Notes)
            .Distinct(StringComparer.Ordinal)
            .Take(30)
            .ToList();
        // Logs the node and edge counts after fitting next to the counts the query produced.
        logger.LogInformation(
            "obdedor_get_structure_graph {Mode} ({Scope}) -> {Nodes} of {AllNodes} nodes, {Edges} of {AllEdges} edges, {Seconds} s{Cached}.",
            result.Mode, read.ScopeText, nodes.Count, result.NodeIds.Count, edges.Count, result.Edges.Count, seconds, cached == null ? string.Empty : " (cached graph)");
        // The bearsOn explanation is added only when a fitted edge has that relation.
        string text = result.Summary +
                      (cached == null
                          ? " Read " + read.Input.Parts.Count + " part(s) of " + read.ScopeText + " in " + read.Seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s."
                          : " Graph of " + read.Input.Parts.Count + " part(s) of " + read.ScopeText + " reused from " + Math.Round(cached.Value.TotalSeconds).ToString("0", CultureInfo.InvariantCulture) + " s ago (" + StructureGraphCache.ReusedCaveat(ModelChangeWatcher.Active) + ").") +
                      (read.Truncated ? " INCOMPLETE: the time budget ran out (see notes)." : string.Empty) +
                      (fitSummary == null ? string.Empty : " " + fitSummary) +
                      (edges.Any(e => e.Relation == "bearsOn") ? " bearsOn: the source bears on the target." : string.Empty);
        // The graph document's label combines the model and the scope text.
        JsonGraphDto model2 = new JsonGraphDto(
            true,
            "tekla-structure",
            read.Model + ": " + read.ScopeText,
            nodes,
            edges);
        ToolProgress.Percent(100, "structure graph answered");
        // Totals prefer the counts the query set; otherwise they count the query's nodes and
        // edges.
        return new StructureGraphResultDto(
            true,
            result.Mode,
            text,
            read.Model,
            read.ScopeText,
            read.Input.Parts.Count,
            result.TotalNodes ?? result.NodeIds.Count,
            result.TotalEdges ?? result.Edges.Count,
            seconds,
            read.Truncated,
            fitNotes.Count > 0 ? fitNotes : null,
            result.ReachesFoundation,
            model2,
            notes,
            result.Offset,
            result.NextOffset);
    }

    /// <summary>The model's analysis ends for the graph build: those of the joint scan's
    /// members; null when there are none.</summary>
    private static AnalysisEnds? ReadAnalysisEnds(string setting, StructureRead read)
    {
        // Member ids come only from the joint scan and are de-duplicated. With no scan the list is
        // empty and the method returns null.
        List<int> memberIds = read.Input.JointScan?.Members.Select(m => m.Id).Distinct().ToList() ?? new List<int>();
        // AnalysisEndReader.Read receives read.Notes, so any notes it adds join the read's notes
        // in later answers.
        return memberIds.Count == 0 ? null : AnalysisEndReader.Read(setting, memberIds, read.Notes);
    }

    /// <summary>
    /// One read-and-build outcome, as stored in the cache. For an empty model Graph stays its
    /// default empty graph.
    /// </summary>
    private sealed class Built
    {
        public StructureRead Read { get; init; } = new StructureRead();
        public StructureGraph Graph { get; init; } = new StructureGraph();
        public GridLocator? Grid { get; init; }
        /// <summary>
        /// The structure change count captured before the read began, passed to the role cache as
        /// stampAtStart.
        /// </summary>
        public long HandChanges { get; init; }
    }

    /// <remarks>The joint step's options and whether the build is scoped.</remarks>
    private static StructureBuildOptions Options(LearnSettings settings, bool scoped) => new StructureBuildOptions
    {
        JointsPerGroup = settings.JointsPerGroup,
        JointsMax = settings.JointsMax,
        Scoped = scoped
    };
}
