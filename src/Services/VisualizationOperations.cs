/*
 * Validates parameters for a visualization tool and then applies temporary, view-only effects to
 * Tekla model objects: color, transparency, show-only isolation, clearing, view redraw,
 * zoom-to-fit and 3D text labels. Targets are either explicit guids or the live selection,
 * resolved by ResolveTargets. ExpandChildren widens each target to welds, reinforcements,
 * secondaries and sub-assemblies. Color and visibility both run through ApplyTimeBoxed, which
 * resolves guids one at a time inside a resumable BulkBatch and hands Tekla chunks of expanded
 * objects, with a per-batch VisualJob carrying dedupe sets across chunks. Zoom and labels compute
 * geometry inside GlobalPlane.Run. The Validate* helpers throw ArgumentException without touching
 * Tekla.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using UIColor = Tekla.Structures.Model.UI.Color;

namespace TeklaMcpServer.Services;

/// <summary>
/// Visual-only object visualization (obdedor_visualize_objects): transient coloring, transparency,
/// isolation, view redraw, view zoom and 3D labels. None of this modifies the model database:
/// temporary colors and visibility are reverted with action=clear or a redraw of the affected
/// view(s), labels with a redraw.
/// </summary>
public static class VisualizationOperations
{
    /// <summary>
    /// Caps both the explicit guid list, via NormalizeOptionalGuids, and the live selection in
    /// ResolveTargets. The selection check runs after each add, so the 50,001st selected object
    /// throws.
    /// </summary>
    public const int MaxObjectsPerCall = 50_000;
    /// <summary>
    /// Only this many NotFound guids (ApplyTimeBoxed) or label failure reasons (DrawLabels) are
    /// listed in a result. Beyond it they are only counted, and DrawLabels sets its truncated flag.
    /// </summary>
    public const int MaxFailuresListed = 50;

    /// <summary>Cap on the number of DISTINCT objects targeted after expanding assemblies
    /// (with includeChildren=true, or into parts for a zoom), so one huge assembly tree cannot
    /// stall Tekla.</summary>
    public const int MaxExpandedTargets = 100_000;

    /// <summary>
    /// The root assembly is depth 0, so levels 0 through 20 have their main part and secondaries
    /// collected. Sub-assemblies of a depth-20 assembly are never pushed.
    /// </summary>
    public const int MaxAssemblyDepth = 20;

    /// <summary>
    /// Objects are handed to Tekla in chunks of at most this many per call.
    /// </summary>
    private const int ApplyChunk = 2_000;

    /// <summary>
    /// ValidateChoice returns these exact lowercase spellings, and ToTransparency's switch matches
    /// them case-sensitively. A mode must therefore pass ValidateVisibilityMode before it reaches
    /// SetObjectsVisibility.
    /// </summary>
    private static readonly string[] VisibilityModes =
        ["hidden", "transparent", "semitransparent", "semivisible", "visible"];
    /// <summary>
    /// RedrawViews compares scope to the exact string "active" and treats any other value as
    /// "visible". It therefore depends on the canonical spelling that ValidateRedrawScope returns.
    /// </summary>
    private static readonly string[] RedrawScopes = ["active", "visible"];
    /// <summary>
    /// ResolveLabelText switches case-sensitively on these spellings, including camel-case
    /// "reportProperty". ValidateLabelKind maps input such as "REPORTPROPERTY" back to the spelling
    /// stored here.
    /// </summary>
    private static readonly string[] LabelKinds =
        ["name", "profile", "material", "class", "finish", "position", "weight", "phase", "guid", "reportProperty"];

    /// <summary>Report properties read for an object's center of gravity as a label anchor
    /// point.</summary>
    private static readonly ArrayList CogPropertyNames = new() { "COG_X", "COG_Y", "COG_Z" };

    /// <summary>
    /// Validates one RGB color component; anything outside 0..255 is rejected instead of being
    /// silently clamped.
    /// </summary>
    public static void ValidateColorComponent(int value, string name)
    {
        // Both bounds are inclusive: 0 and 255 pass and 256 throws. Callers divide by 255.0, so
        // 255 becomes 1.0 in the Tekla color.
        if (value < 0 || value > 255)
            throw new ArgumentException($"{name} must be between 0 and 255 (got {value}).");
    }

    /// <summary>
    /// Normalizes an optional guid list, capped at MaxObjectsPerCall. A &lt;c&gt;null&lt;/c&gt; result
    /// means &quot;use the current Tekla selection&quot; (see ResolveTargets).
    /// </summary>
    public static List<string>? NormalizeOptionalGuids(IReadOnlyList<string>? guids)
        => ModelEditValidation.NormalizeGuidsOrSelection(guids, MaxObjectsPerCall);

    /// <summary>
    /// Unlike the redraw scope, there is no default here. Null or blank trims to an empty string,
    /// which matches nothing and throws.
    /// </summary>
    public static string ValidateVisibilityMode(string? mode) => ValidateChoice(mode, VisibilityModes, nameof(mode));

    /// <summary>Defaults to &quot;active&quot; when the param is omitted; rejects anything else up
    /// front (before touching Tekla) so a typo fails loudly instead of silently scoping a redraw to
    /// &quot;visible&quot; views.</summary>
    public static string ValidateRedrawScope(string? scope)
        => string.IsNullOrWhiteSpace(scope) ? "active" : ValidateChoice(scope, RedrawScopes, nameof(scope));

    /// <summary>
    /// Null or blank throws with the list of allowed kinds; no default kind is chosen.
    /// </summary>
    public static string ValidateLabelKind(string? label) => ValidateChoice(label, LabelKinds, nameof(label));

    /// <summary>
    /// Returns the trimmed name, or null when it is blank. The kind comparison ignores case, so
    /// this works whether or not ValidateLabelKind has already run. For kinds other than
    /// reportProperty, a supplied name is kept and echoed in the label result but never read.
    /// </summary>
    public static string? ValidateReportPropertyName(string? labelKind, string? reportPropertyName)
    {
        // Whitespace-only input becomes null, so "  " for reportProperty fails the required check
        // below.
        var trimmed = string.IsNullOrWhiteSpace(reportPropertyName) ? null : reportPropertyName.Trim();
        if (string.Equals(labelKind, "reportProperty", StringComparison.OrdinalIgnoreCase) && trimmed is null)
            throw new ArgumentException("reportPropertyName is required when label is 'reportProperty'.");
        return trimmed;
    }

    /// <summary>
    /// Trims the input and compares it to each allowed value ignoring case, then returns the
    /// allowed array's spelling rather than the caller's text. For example, " Hidden " returns
    /// "hidden". The error message echoes the original, untrimmed value.
    /// </summary>
    private static string ValidateChoice(string? value, string[] allowed, string name)
    {
        var normalized = (value ?? string.Empty).Trim();
        foreach (var item in allowed)
            if (string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)) return item;
        throw new ArgumentException($"Invalid {name} '{value}'. Allowed values: {string.Join(", ", allowed)}.");
    }

    /// <summary>
    /// The given guids resolved against the live model (via ModelEditOperations.Resolve), or --
    /// when the caller passed nothing -- the current Tekla selection, enumerated with a cap check.
    /// </summary>
    private sealed class ResolvedTargets
    {
        /// <summary>
        /// On the guid path this is the number of guids passed in; on the selection path it equals
        /// the number of selected objects.
        /// </summary>
        public int Requested;
        public readonly List<ModelObject> Objects = new();
        /// <summary>
        /// Guids that ModelEditOperations.Resolve could not map to a live object, kept in input
        /// order.
        /// </summary>
        public readonly List<string> NotFound = new();
    }

    /// <summary>
    /// Selection path: enumerates Tekla's current selection and throws when it exceeds the cap or
    /// is empty. Guid path: resolves each guid and records misses in NotFound. It throws only when
    /// nothing at all resolves, so a partly resolved list still returns. ShowOnlyObjects,
    /// ZoomToObjects and DrawLabels call it directly; ApplyTimeBoxed uses only its selection path.
    /// </summary>
    private static ResolvedTargets ResolveTargets(Model model, List<string>? normalizedGuids)
    {
        var result = new ResolvedTargets();
        if (normalizedGuids is null)
        {
            var selector = new Tekla.Structures.Model.UI.ModelObjectSelector();
            var enumerator = selector.GetSelectedObjects();
            while (enumerator.MoveNext())
            {
                result.Objects.Add(enumerator.Current);
                // The count is checked after adding, so exactly MaxObjectsPerCall selected objects
                // are accepted and one more throws.
                if (result.Objects.Count > MaxObjectsPerCall)
                    throw new ArgumentException(
                        $"The current selection has more than {MaxObjectsPerCall} objects; pass guids explicitly or narrow the selection.");
            }
            // Selected objects are already live objects, so requested and resolved counts are the
            // same here.
            result.Requested = result.Objects.Count;
            if (result.Objects.Count == 0)
                throw new ArgumentException(
                    "No guids were given and nothing is currently selected in the model; select objects in Tekla or pass guids explicitly.");
            return result;
        }

        result.Requested = normalizedGuids.Count;
        foreach (var guid in normalizedGuids)
        {
            // The out value from Resolve is discarded; only null versus an object matters here.
            var obj = ModelEditOperations.Resolve(model, guid, out _);
            if (obj is null)
                result.NotFound.Add(guid);
            else
                result.Objects.Add(obj);
        }

        // Reached only when every guid missed; partial misses are reported through NotFound
        // instead of thrown.
        if (result.Objects.Count == 0)
            throw new ArgumentException(
                $"None of the {result.Requested} given GUID(s) resolved to a model object.");
        return result;
    }

    /// <summary>
    /// Turns resolved objects into the list of objects a transient color/transparency change is
    /// actually applied to: each object itself, plus (only when <paramref name="includeChildren"/>)
    /// for a part its welds and reinforcement bars, and for an assembly its secondaries and
    /// sub-assemblies (recursively, depth-capped, cycle-guarded). An assembly always contributes its
    /// main part. The optional shared &lt;c&gt;seen&lt;/c&gt;/&lt;c&gt;visited&lt;/c&gt; sets carry
    /// deduplication and the MaxExpandedTargets cap across chunk boundaries.
    /// </summary>
    private static List<ModelObject> ExpandChildren(IEnumerable<ModelObject> objects, bool includeChildren,
        HashSet<Guid>? seenAcross = null, HashSet<Guid>? visitedAcross = null)
    {
        // When ApplyTimeBoxed passes VisualJob.Seen, dedupe and the MaxExpandedTargets count span
        // every chunk of the batch. An object reached from two different targets is then applied
        // only once.
        var seen = seenAcross ?? new HashSet<Guid>();
        var added = new List<ModelObject>();
        // A shared visited set also means an assembly expanded for an earlier target is skipped
        // entirely when a later target reaches it again.
        var visitedAssemblies = visitedAcross ?? new HashSet<Guid>();

        // Duplicates return before the cap check, so only new guids count. 100,000 distinct
        // objects fit, and the 100,001st throws, aborting the whole expansion.
        void Add(ModelObject obj)
        {
            var guid = obj.Identifier.GUID;
            if (seen.Contains(guid)) return;
            if (seen.Count >= MaxExpandedTargets)
                throw new ArgumentException(
                    $"Expanding the given target(s) with includeChildren=true produced more than {MaxExpandedTargets} objects; " +
                    "pass fewer/narrower targets or set includeChildren=false.");
            seen.Add(guid);
            added.Add(obj);
        }

        // The part itself is always added. Its welds and reinforcements are added only with
        // includeChildren, and are themselves not expanded any further.
        void AddPartSubTree(Part part)
        {
            Add(part);
            if (!includeChildren) return;
            var welds = part.GetWelds();
            while (welds.MoveNext()) Add(welds.Current);
            var rebars = part.GetReinforcements();
            while (rebars.MoveNext()) Add(rebars.Current);
        }

        // A Part member gets its own welds and rebars; any other member type is added as it is.
        void AddMember(ModelObject member)
        {
            if (member is Part part) AddPartSubTree(part);
            else Add(member);
        }

        // Walks the assembly tree iteratively with an explicit stack of (assembly, depth),
        // avoiding recursion on deep trees.
        void ExpandAssembly(Assembly rootAssembly)
        {
            var stack = new Stack<(Assembly Assembly, int Depth)>();
            stack.Push((rootAssembly, 0));

            while (stack.Count > 0)
            {
                var (assembly, depth) = stack.Pop();
                // HashSet.Add returns false for an assembly already handled. This guards cycles
                // and shared sub-assemblies, and also an assembly pushed twice before it was
                // popped, since the push-time check sees only finished assemblies.
                if (!visitedAssemblies.Add(assembly.Identifier.GUID)) continue;

                // The main part is added even without includeChildren. Note that the assembly
                // object itself is never added, so an assembly target without children affects
                // only its main part.
                var main = assembly.GetMainPart();
                if (main is not null)
                    AddMember(main);

                if (!includeChildren) continue;

                // GetSecondaries yields untyped items, cast to ModelObject here; secondary parts
                // then get their welds and rebars via AddMember.
                foreach (var secondaryObj in assembly.GetSecondaries())
                    AddMember((ModelObject)secondaryObj);

                // At the depth cap this assembly's own members are kept, but its sub-assemblies
                // are not pushed.
                if (depth >= MaxAssemblyDepth) continue;
                foreach (var child in assembly.GetSubAssemblies())
                {
                    if (child is not Assembly subAssembly) continue;
                    // Skipping already visited children avoids pushing them, though the pop-time
                    // check above still catches duplicates.
                    if (visitedAssemblies.Contains(subAssembly.Identifier.GUID)) continue;
                    stack.Push((subAssembly, depth + 1));
                }
            }
        }

        // Assemblies and parts are expanded; any other object type, such as a weld or bolt group
        // targeted directly, is added as it is.
        foreach (var obj in objects)
        {
            if (obj is Assembly assembly)
                ExpandAssembly(assembly);
            else if (obj is Part part)
                AddPartSubTree(part);
            else
                Add(obj);
        }

        // Returns only objects new to this call; objects already in a shared seen set are left
        // out.
        return added;
    }

    /// <summary>
    /// Shared backbone of the guid-taking visual actions (color, visibility): walks the given guids
    /// (or the current selection, frozen to sorted guid keys), resolves each one, expands it per
    /// <paramref name="includeChildren"/>, hands the expanded objects to <paramref name="apply"/> in
    /// chunks of <see cref="ApplyChunk"/> and runs as a resumable BulkBatch. A Tekla failure or
    /// exception inside <paramref name="apply"/> is folded into the outcome instead of thrown;
    /// <paramref name="call"/> names the Tekla API in those messages.
    /// </summary>
    private static VisualOutcome ApplyTimeBoxed(Model model, List<string>? normalizedGuids,
        bool includeChildren, string action, string setting,
        Func<List<ModelObject>, bool> apply, string call)
    {
        // The explicit list, or (when null) the live Tekla selection frozen to guid keys in a
        // stable order (the numeric id when an object has no GUID).
        List<string> guids;
        // A non-null dictionary marks the selection path: objects come from this frozen snapshot
        // rather than being re-resolved by guid.
        Dictionary<string, ModelObject>? selected = null;
        if (normalizedGuids is null)
        {
            // Throws when the selection is empty or over MaxObjectsPerCall, before any batch
            // starts.
            var resolved = ResolveTargets(model, null);
            selected = new Dictionary<string, ModelObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var obj in resolved.Objects)
            {
                // The key is the GUID in "D" form, or the numeric ID when the GUID is empty. Two
                // objects with the same key collapse into one entry, and the later one wins.
                var key = obj.Identifier.GUID != Guid.Empty
                    ? obj.Identifier.GUID.ToString("D")
                    : obj.Identifier.ID.ToString(CultureInfo.InvariantCulture);
                selected[key] = obj;
            }
            // Sorting gives the batch a deterministic guid order that does not depend on the order
            // in which the selection was enumerated.
            guids = selected.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }
        else
        {
            guids = normalizedGuids;
        }

        string? modelKey;
        // Failure to compute a model key does not abort the action; the batch is started with a
        // null key instead.
        try { modelKey = ModelKey.Of(model); }
        catch (Exception) { modelKey = null; }

        // The setting string, for example "255,0,0" or "hidden", and the children/own flag are
        // passed with the guid list. A different color or includeChildren value therefore gives
        // Begin a different settings array.
        var batch = BulkBatch.Begin("obdedor_visualize_objects:" + action, modelKey, guids,
            [setting, includeChildren ? "children" : "own"]);
        // The job holds the resolved count, NotFound list and the Seen/Visited sets fed into
        // ExpandChildren, so dedupe and the expansion cap cover every chunk of the run.
        var job = batch.Extra(() => new VisualJob());

        var pending = new List<ModelObject>();
        // affected and failed count expanded objects, not guids. One assembly guid can add
        // hundreds to either.
        int affected = 0, failed = 0;
        string? error = null;

        // The whole chunk succeeds or fails together: a false return or an exception adds all of
        // pending to failed. Only the first error message is kept, because of ??=.
        void Flush()
        {
            if (pending.Count == 0) return;
            try
            {
                if (apply(pending)) affected += pending.Count;
                else { failed += pending.Count; error ??= $"Tekla rejected the change for {pending.Count} object(s) ({call} returned false)."; }
            }
            catch (Exception ex) { failed += pending.Count; error ??= call + " threw: " + ex.Message; }
            // Pending is cleared even after a failure, so a rejected chunk is not retried with the
            // next one.
            pending.Clear();
        }

        // i is declared outside the loop because its final value, the stop index or guids.Count,
        // tells Finish how far this run got.
        int i = batch.Start;
        for (; i < guids.Count; i++)
        {
            // On a stop, i stays at the first unprocessed index; pending is still flushed after
            // the loop.
            if (batch.ShouldStop(i, "targets")) break;
            ModelObject? obj = null;
            // Selection path: look up the frozen snapshot. Guid path: resolve live, one guid at a
            // time.
            if (selected is not null)
                selected.TryGetValue(guids[i], out obj);
            else
                obj = ModelEditOperations.Resolve(model, guids[i], out _);
            if (obj is null) job.NotFound.Add(guids[i]);
            else
            {
                job.Resolved++;
                // One target can expand to many objects, so pending can exceed ApplyChunk before a
                // flush. For example, 1,990 pending plus a 50-object assembly gives one chunk of
                // 2,040.
                pending.AddRange(ExpandChildren([obj], includeChildren, job.Seen, job.Visited));
                if (pending.Count >= ApplyChunk) Flush();
            }
        }
        // Flushes the remainder, including a partial chunk left when ShouldStop broke out of the
        // loop.
        Flush();

        // Throws only for explicit guids, and only after the loop has reached the end with nothing
        // resolved. A stopped batch or the selection path never throws here.
        if (normalizedGuids is not null && i >= guids.Count && job.Resolved == 0)
            throw new ArgumentException(
                $"None of the {guids.Count} given GUID(s) resolved to a model object.");

        var dto = batch.Finish(i, affected, failed, "target(s)", false);
        // Requested is the guid count, Resolved the guids found, and Targets the distinct expanded
        // objects. NotFound is trimmed to MaxFailuresListed, and Success means no chunk failed.
        return new VisualOutcome(guids.Count, job.Resolved, job.Seen.Count, affected,
            job.NotFound.Take(MaxFailuresListed).ToList(), failed == 0, error, dto);
    }

    /// <summary>
    /// Per-batch scratch state created through batch.Extra; its sets are the ones passed to
    /// ExpandChildren as seenAcross and visitedAcross.
    /// </summary>
    private sealed class VisualJob
    {
        public int Resolved { get; set; }
        public HashSet<Guid> Seen { get; } = new();
        public HashSet<Guid> Visited { get; } = new();
        public List<string> NotFound { get; } = new();
    }

    /// <summary>
    /// Internal result shared by ColorObjects and SetObjectsVisibility, which each turn it into
    /// their own DTO and message.
    /// </summary>
    private sealed record VisualOutcome(int Requested, int Resolved, int Targets, int Affected,
        List<string> NotFound, bool Success, string? Error, BulkBatchDto Batch);

    /// <summary>
    /// Applies a temporary per-object color.
    /// </summary>
    public static VisualizationColorResultDto ColorObjects(Model model, List<string>? normalizedGuids,
        int red, int green, int blue, bool includeChildren, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Maps 0..255 components to Tekla's 0..1 scale, for example (255, 128, 0) becomes (1.0,
        // about 0.502, 0.0).
        var color = new UIColor(red / 255.0, green / 255.0, blue / 255.0);
        var outcome = ApplyTimeBoxed(model, normalizedGuids, includeChildren, "color",
            $"{red},{green},{blue}",
            chunk => ModelObjectVisualization.SetTemporaryState(chunk, color),
            "SetTemporaryState");
        // Zero targets is checked first, so a run that expanded nothing reports that message even
        // when Success is true.
        var message = outcome.Targets == 0
            ? "No objects to color after resolving targets."
            : !outcome.Success
                ? outcome.Error ?? "Tekla rejected the color change (SetTemporaryState returned false)."
                : $"Colored {outcome.Affected} object(s) (rgb {red},{green},{blue}). Temporary only -- cleared by obdedor_visualize_objects action=clear or redraw.";
        logger.LogInformation(
            "obdedor_visualize_objects(action=color) -> requested={Requested} resolved={Resolved} targets={Targets} success={Success}.",
            outcome.Requested, outcome.Resolved, outcome.Targets, outcome.Success);
        // The pattern is not { Complete: false } is true for a null or complete batch. The batch's
        // message is appended only while the batch is still incomplete.
        return new VisualizationColorResultDto(outcome.Requested, outcome.Resolved, outcome.Targets,
            outcome.Affected, outcome.NotFound, outcome.Success,
            message + (outcome.Batch is not { Complete: false } ? "" : " " + outcome.Batch.Message), includeChildren, red, green, blue)
        { Batch = outcome.Batch };
    }

    /// <summary>
    /// Applies a temporary per-object transparency.
    /// </summary>
    public static VisualizationVisibilityResultDto SetObjectsVisibility(Model model, List<string>? normalizedGuids,
        string mode, bool includeChildren, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Converting before ApplyTimeBoxed means an invalid mode throws before any batch starts or
        // any Tekla call is made.
        var transparency = ToTransparency(mode);
        var outcome = ApplyTimeBoxed(model, normalizedGuids, includeChildren, "visibility",
            mode, chunk => ModelObjectVisualization.SetTransparency(chunk, transparency), "SetTransparency");
        var message = outcome.Targets == 0
            ? "No objects to update after resolving targets."
            : !outcome.Success
                ? outcome.Error ?? "Tekla rejected the visibility change (SetTransparency returned false)."
                : $"Set {outcome.Affected} object(s) to '{mode}'. Temporary only -- cleared by obdedor_visualize_objects action=clear or redraw.";
        logger.LogInformation(
            "obdedor_visualize_objects(action=visibility)({Mode}) -> requested={Requested} resolved={Resolved} targets={Targets} success={Success}.",
            mode, outcome.Requested, outcome.Resolved, outcome.Targets, outcome.Success);
        return new VisualizationVisibilityResultDto(outcome.Requested, outcome.Resolved, outcome.Targets,
            outcome.Affected, outcome.NotFound, outcome.Success,
            message + (outcome.Batch is not { Complete: false } ? "" : " " + outcome.Batch.Message), includeChildren, mode)
        { Batch = outcome.Batch };
    }

    /// <summary>
    /// Matches only the exact lowercase strings that ValidateVisibilityMode returns; any other
    /// spelling throws.
    /// </summary>
    private static TemporaryTransparency ToTransparency(string mode) => mode switch
    {
        "hidden" => TemporaryTransparency.HIDDEN,
        "transparent" => TemporaryTransparency.TRANSPARENT,
        "semitransparent" => TemporaryTransparency.SEMITRANSPARENT,
        "semivisible" => TemporaryTransparency.SEMIVISIBLE,
        "visible" => TemporaryTransparency.VISIBLE,
        _ => throw new ArgumentException($"Invalid mode '{mode}'. Allowed values: {string.Join(", ", VisibilityModes)}.")
    };

    /// <summary>
    /// Hides every object (SetTransparencyForAll HIDDEN), then re-shows just the given targets
    /// (expanded the same way as color/visibility, ALWAYS including children). Fully
    /// visual/temporary; a redraw (or action=clear) restores everything.
    /// <para>
    /// Rollback on partial failure: if hiding everything throws, or succeeds but revealing the
    /// targets then throws or returns false, this tries ClearAllTemporaryStates() once and reports
    /// it -- a half-hidden model view is worse than a fully-restored one. Tekla-side failures,
    /// including the rollback, are folded into the returned DTO rather than thrown.
    /// </para>
    /// </summary>
    public static VisualizationShowOnlyResultDto ShowOnlyObjects(Model model, List<string>? normalizedGuids,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // Throws when nothing resolves. Partly resolved guid lists carry on, and their misses are
        // reported in NotFound.
        var resolved = ResolveTargets(model, normalizedGuids);
        // Children are always included, so a target's welds, rebars, secondaries and
        // sub-assemblies stay visible too. No shared sets are passed, so dedupe covers only this
        // call.
        var targets = ExpandChildren(resolved.Objects, includeChildren: true);
        var success = false;
        string message;
        // Possible even with resolved objects, for example an assembly whose GetMainPart returns
        // null and that has nothing else to add.
        if (targets.Count == 0)
        {
            message = "No objects to show after resolving targets.";
        }
        else
        {
            bool hiddenAll;
            Exception? hideThrow = null;
            // Hides every object in one call. The return value and any exception decide which of
            // the three branches below runs.
            try { hiddenAll = ModelObjectVisualization.SetTransparencyForAll(TemporaryTransparency.HIDDEN); }
            catch (Exception ex) { hiddenAll = false; hideThrow = ex; }

            if (hideThrow is not null)
            {
                // Hiding threw after possibly hiding an unknown subset -- roll back fully.
                var restored = TryClearAllTemporaryStates(logger);
                message = DescribeRollback(
                    "SetTransparencyForAll(HIDDEN) threw: " + hideThrow.Message
                        + ", possibly after hiding some or all objects",
                    restored);
                logger.LogWarning(hideThrow,
                    "obdedor_visualize_objects(action=showOnly): SetTransparencyForAll(HIDDEN) threw; restored={Restored}.", restored);
            }
            else if (!hiddenAll)
            {
                // No rollback is attempted here; the reported outcome is that nothing was hidden.
                message = "SetTransparencyForAll(HIDDEN) returned false; nothing was hidden, so targets were not isolated.";
            }
            else
            {
                bool revealedTargets;
                Exception? revealThrow = null;
                // All targets are revealed in one call, unchunked, unlike the color and visibility
                // actions.
                try { revealedTargets = ModelObjectVisualization.SetTransparency(targets, TemporaryTransparency.VISIBLE); }
                catch (Exception ex) { revealedTargets = false; revealThrow = ex; }

                // Success is set only when both hiding and revealing succeed.
                if (revealedTargets)
                {
                    success = true;
                    message = $"Hid all objects, then made {targets.Count} object(s) visible. Temporary only -- cleared by obdedor_visualize_objects action=clear or redraw.";
                }
                else
                {
                    // Everything is hidden now and the targets couldn't be revealed: restore rather
                    // than leaving a half-hidden model behind.
                    var restored = TryClearAllTemporaryStates(logger);
                    // The message distinguishes a false return from a thrown exception, so the
                    // reported reason is specific.
                    var revealOutcome = revealThrow is null
                        ? "SetTransparency(targets, VISIBLE) returned false"
                        : "SetTransparency(targets, VISIBLE) threw: " + revealThrow.Message;
                    message = DescribeRollback(revealOutcome + " after hiding all objects", restored);
                    // revealThrow is null when SetTransparency returned false, so the warning is
                    // then logged without an exception.
                    logger.LogWarning(revealThrow,
                        "obdedor_visualize_objects(action=showOnly): {VisibleOutcome}; restored={Restored}.", revealOutcome, restored);
                }
            }
        }

        logger.LogInformation(
            "obdedor_visualize_objects(action=showOnly) -> requested={Requested} resolved={Resolved} targets={Targets} success={Success}.",
            resolved.Requested, resolved.Objects.Count, targets.Count, success);

        // Affected is the target count on success and 0 otherwise. NotFound here is the full list,
        // not trimmed to MaxFailuresListed.
        return new VisualizationShowOnlyResultDto(resolved.Requested, resolved.Objects.Count, targets.Count,
            success ? targets.Count : 0, resolved.NotFound, success, message);
    }

    /// <summary>
    /// Turns a throwing rollback into false plus a warning, so ShowOnlyObjects can report instead
    /// of throwing. The log text names showOnly because that action is its caller here.
    /// </summary>
    private static bool TryClearAllTemporaryStates(Microsoft.Extensions.Logging.ILogger logger)
    {
        try { return ModelObjectVisualization.ClearAllTemporaryStates(); }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "obdedor_visualize_objects(action=showOnly): ClearAllTemporaryStates threw while rolling back.");
            return false;
        }
    }

    /// <summary>
    /// Appends the rollback result to the failure text; restored=false warns that the view may
    /// remain fully hidden.
    /// </summary>
    private static string DescribeRollback(string outcome, bool restored) => restored
        ? outcome + "; the view was restored (ClearAllTemporaryStates)."
        : outcome + "; ClearAllTemporaryStates also failed -- the view may still be all-hidden.";

    /// <summary>
    /// Clears every temporary color/visibility state Tekla is currently drawing. Reports failure
    /// rather than throwing.
    /// </summary>
    public static VisualizationClearResultDto ClearTemporaryVisuals(Model model, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Clears every temporary color and transparency state Tekla holds, not just those set
        // through this class.
        bool success;
        string message;
        try
        {
            success = ModelObjectVisualization.ClearAllTemporaryStates();
            message = success ? "Cleared all temporary colors and transparency states." : "ClearAllTemporaryStates returned false.";
        }
        catch (Exception ex)
        {
            success = false;
            message = "ClearAllTemporaryStates threw: " + ex.Message;
        }
        logger.LogInformation("obdedor_visualize_objects(clear) -> success={Success}.", success);
        return new VisualizationClearResultDto(success, message);
    }

    /// <summary>
    /// Redraws the active model view or every visible model view.
    /// </summary>
    public static VisualizationRedrawResultDto RedrawViews(Model model, string scope, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Only the exact string "active" selects the active view; any other scope enumerates all
        // visible views.
        var views = new List<View>();
        if (scope == "active")
        {
            var active = ViewHandler.GetActiveView();
            // With no active view, the list stays empty and the result reports 0 of 0 views
            // without error.
            if (active is not null) views.Add(active);
        }
        else
        {
            var enumerator = ViewHandler.GetVisibleViews();
            while (enumerator.MoveNext()) views.Add(enumerator.Current);
        }

        var redrawn = 0;
        var redrawnNames = new List<string>();
        foreach (var view in views)
        {
            try
            {
                // A view whose redraw returns false is simply not counted. An exception is logged,
                // and the loop moves on to the next view.
                if (ViewHandler.RedrawView(view))
                {
                    redrawn++;
                    redrawnNames.Add(view.Name);
                }
            }
            catch (Exception ex) { logger.LogWarning(ex, "obdedor_visualize_objects(redraw): RedrawView threw for view '{ViewName}'.", view.Name); }
        }

        logger.LogInformation("obdedor_visualize_objects(redraw)({Scope}) -> {Redrawn}/{Total} view(s) redrawn.", scope, redrawn, views.Count);
        return new VisualizationRedrawResultDto(scope, views.Count, redrawn, redrawnNames);
    }

    /// <summary>
    /// Zooms a named (or the active) model view to the bounding box of the given/selected objects.
    /// Assemblies are expanded to their parts; the box is built from the parts' solids in global
    /// coordinates. The target view's camera is read before and after the zoom so the result can
    /// report whether it actually moved.
    /// </summary>
    public static VisualizationZoomResultDto ZoomToObjects(Model model, List<string>? normalizedGuids,
        string? viewName, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Resolved first so that an unknown view name throws before any objects are resolved or
        // solids are read.
        var target = ZoomTarget(viewName);
        // The view active before the zoom is recorded and passed to ZoomCheck.Note alongside the
        // target view's name.
        var initialView = ActiveViewName();
        var resolved = ResolveTargets(model, normalizedGuids);
        CameraState? before = null;
        CameraState? after = null;

        var (parts, skippedNonPartMembers) = ExpandToPartsForGeometry(resolved.Objects);
        Point? min = null;
        Point? max = null;
        int withGeometry = 0;
        int skipped = 0;
        bool zoomed = false;

        // Runs inside GlobalPlane.Run so solid extents and the bounding box share one coordinate
        // system.
        WithGlobalTransformationPlane(model, () =>
        {
            foreach (var part in parts)
            {
                Solid? solid;
                // A part whose GetSolid throws is treated like one with no solid and counted as
                // skipped.
                try { solid = part.GetSolid(); }
                catch { solid = null; }
                if (solid is null) { skipped++; continue; }
                var solidMin = solid.MinimumPoint;
                var solidMax = solid.MaximumPoint;
                // The first solid seeds the box; later ones widen it per axis. For example, a box
                // (0,0,0)-(100,50,10) plus a solid (-20,10,5)-(80,60,30) gives
                // (-20,0,5)-(100,60,30).
                if (min is null || max is null)
                {
                    min = new Point(solidMin.X, solidMin.Y, solidMin.Z);
                    max = new Point(solidMax.X, solidMax.Y, solidMax.Z);
                }
                else
                {
                    min = new Point(Math.Min(min.X, solidMin.X), Math.Min(min.Y, solidMin.Y), Math.Min(min.Z, solidMin.Z));
                    max = new Point(Math.Max(max.X, solidMax.X), Math.Max(max.Y, solidMax.Y), Math.Max(max.Z, solidMax.Z));
                }
                withGeometry++;
            }

            if (min is not null && max is not null)
            {
                // ReadCamera returns null for a null target, so when no view could be chosen both
                // snapshots stay null.
                before = ReadCamera(target);
                // A null target uses the overload that takes no view; otherwise the chosen view is
                // zoomed explicitly.
                zoomed = target is null
                    ? ViewHandler.ZoomToBoundingBox(new AABB(min, max))
                    : ViewHandler.ZoomToBoundingBox(target, new AABB(min, max));
                after = ReadCamera(target);
            }
        });

        // Thrown after the plane block has finished, when no part produced a solid; no zoom was
        // attempted.
        if (min is null || max is null)
            throw new ArgumentException(
                $"None of the {resolved.Objects.Count} resolved object(s) have solid geometry to zoom to " +
                $"(skipped {skipped} part(s) without geometry, {skippedNonPartMembers} non-part object(s) -- assembly members " +
                "and/or directly-targeted welds, reinforcements or bolt groups).");

        logger.LogInformation(
            "obdedor_visualize_objects(action=zoom) -> requested={Requested} resolved={Resolved} withGeometry={WithGeometry} skipped={Skipped} skippedNonPartMembers={SkippedNonPartMembers} zoomed={Zoomed}.",
            resolved.Requested, resolved.Objects.Count, withGeometry, skipped, skippedNonPartMembers, zoomed);

        // The camera snapshots from before and after the zoom are compared; the warning below
        // fires only when the comparison reports false.
        var movedCamera = ZoomCheck.Moved(before, after);
        var targetName = target?.Name?.Trim();
        if (movedCamera == false)
            logger.LogWarning(
                "obdedor_visualize_objects(action=zoom): ZoomToBoundingBox returned {Zoomed} but the camera of '{View}' read back unchanged ({Camera}).",
                zoomed, targetName, after is null ? "?" : ZoomCheck.Describe(after));

        return new VisualizationZoomResultDto(resolved.Requested, resolved.Objects.Count, withGeometry, skipped,
            skippedNonPartMembers, resolved.NotFound, zoomed, targetName, movedCamera, initialView,
            ZoomCheck.Note(zoomed, movedCamera, targetName, initialView));
    }

    /// <summary>
    /// Returns null instead of throwing when the active view cannot be read.
    /// </summary>
    private static string? ActiveViewName()
    {
        try { return ViewHandler.GetActiveView()?.Name?.Trim(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Snapshots location, direction, up vector and zoom factor. Returns null for a null view, a
    /// failed Select, any missing vector or any exception.
    /// </summary>
    private static CameraState? ReadCamera(View? view)
    {
        if (view is null) return null;
        try
        {
            var camera = new ViewCamera { View = view };
            if (!camera.Select()) return null;
            var location = camera.Location;
            var direction = camera.DirectionVector;
            var up = camera.UpVector;
            return location is null || direction is null || up is null
                ? null
                : new CameraState(location.X, location.Y, location.Z,
                    direction.X, direction.Y, direction.Z,
                    up.X, up.Y, up.Z, camera.ZoomFactor);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The view to zoom: the visible view with the given name (exact match first, then
    /// case-insensitive), or -- without a name -- the active view, falling back to the only visible
    /// view. Returns null when there's no name and no single candidate.
    /// </summary>
    private static View? ZoomTarget(string? viewName)
    {
        // Collects visible views and drops null entries before either lookup below.
        var views = new List<View>();
        var enumerator = ViewHandler.GetVisibleViews();
        while (enumerator.MoveNext())
        {
            var view = enumerator.Current;
            if (view is not null) views.Add(view);
        }

        // Without a name: the active view, else the sole visible view, else null. A null here
        // makes ZoomToObjects call the zoom with no view.
        if (viewName is null)
        {
            var active = ViewHandler.GetActiveView();
            if (active is null)
            {
                if (views.Count != 1) return null;
                active = views[0];
            }
            return active;
        }

        // View names are trimmed, but viewName is not. An exact ordinal match wins over a
        // case-insensitive one, so with views "3D" and "3d", "3D" picks "3D"; with only "3D", "3d"
        // still finds it.
        var match = views.FirstOrDefault(v => string.Equals(v.Name?.Trim(), viewName, StringComparison.Ordinal))
            ?? views.FirstOrDefault(v => string.Equals(v.Name?.Trim(), viewName, StringComparison.OrdinalIgnoreCase));
        // The error lists every open view name to help the caller retry with a valid name.
        if (match is null)
            throw new ArgumentException(
                $"No open model view is named '{viewName}'. Open views: " +
                (views.Count == 0 ? "none" : string.Join(", ", views.Select(v => "'" + v.Name?.Trim() + "'"))) + ".");
        return match;
    }

    /// <summary>
    /// Expands targets to the distinct parts whose solids make up the zoom box: parts as they are,
    /// assemblies to their main part, secondaries and sub-assemblies (depth-capped,
    /// cycle-guarded). Anything else is counted as a skipped non-part member.
    /// </summary>
    private static (List<Part> Parts, int SkippedNonPartMembers) ExpandToPartsForGeometry(IEnumerable<ModelObject> objects)
    {
        // Unlike ExpandChildren, secondaries and sub-assemblies are always included and welds and
        // rebars never are. Non-part objects are counted, not added.
        var seen = new Dictionary<Guid, Part>();
        var visitedAssemblies = new HashSet<Guid>();
        var skippedNonPartMembers = 0;

        void AddPart(Part part)
        {
            var guid = part.Identifier.GUID;
            if (seen.ContainsKey(guid)) return;
            // Same cap as ExpandChildren: duplicates return first, and the 100,001st distinct part
            // throws.
            if (seen.Count >= MaxExpandedTargets)
                throw new ArgumentException(
                    $"Expanding the given target(s) to parts produced more than {MaxExpandedTargets} objects; pass fewer/narrower targets.");
            seen.Add(guid, part);
        }

        // Non-part members, such as assembly members that are not parts, only raise the skipped
        // count.
        void AddMember(ModelObject member)
        {
            if (member is Part part) AddPart(part);
            else skippedNonPartMembers++;
        }

        void ExpandAssembly(Assembly rootAssembly)
        {
            var stack = new Stack<(Assembly Assembly, int Depth)>();
            stack.Push((rootAssembly, 0));

            while (stack.Count > 0)
            {
                var (assembly, depth) = stack.Pop();
                // Same cycle and duplicate guard as in ExpandChildren, scoped to this one call.
                if (!visitedAssemblies.Add(assembly.Identifier.GUID)) continue;

                var main = assembly.GetMainPart();
                if (main is not null)
                    AddMember(main);

                foreach (var secondaryObj in assembly.GetSecondaries())
                    AddMember((ModelObject)secondaryObj);

                // At the depth cap the members of this level are kept, but deeper sub-assemblies
                // are not pushed.
                if (depth >= MaxAssemblyDepth) continue;
                foreach (var child in assembly.GetSubAssemblies())
                {
                    if (child is not Assembly subAssembly) continue;
                    if (visitedAssemblies.Contains(subAssembly.Identifier.GUID)) continue;
                    stack.Push((subAssembly, depth + 1));
                }
            }
        }

        // Directly targeted non-part, non-assembly objects are counted as skipped non-part
        // members.
        foreach (var obj in objects)
        {
            if (obj is Assembly assembly)
                ExpandAssembly(assembly);
            else if (obj is Part part)
                AddPart(part);
            else
                skippedNonPartMembers++;
        }

        // Returns the distinct parts and the skipped count, which feeds the no-geometry error
        // message and the zoom result.
        return (seen.Values.ToList(), skippedNonPartMembers);
    }

    /// <summary>
    /// Adapts a void action to the Func&lt;bool&gt; that GlobalPlane.Run takes; the returned true
    /// is discarded.
    /// </summary>
    private static void WithGlobalTransformationPlane(Model model, Action action)
    {
        GlobalPlane.Run(model, () =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// Draws a temporary 3D text label at each given/selected object (its center of gravity, or
    /// the center of its solid). Labels disappear on the next redraw of the view.
    /// </summary>
    public static VisualizationLabelResultDto DrawLabels(Model model, List<string>? normalizedGuids,
        string labelKind, string? reportPropertyName, int red, int green, int blue,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // Throws when nothing resolves; misses on a partly resolved list go into NotFound.
        var resolved = ResolveTargets(model, normalizedGuids);
        // Same 0..255 to 0..1 scaling as ColorObjects.
        var color = new UIColor(red / 255.0, green / 255.0, blue / 255.0);
        var drawer = new GraphicsDrawer();
        int drawn = 0, skipped = 0;
        var failures = new List<VisualizationLabelFailureDto>();
        var truncated = false;

        // Every skip is counted. The first MaxFailuresListed reasons are kept, and any later one
        // sets truncated.
        void Skip(string guid, string reason)
        {
            skipped++;
            if (failures.Count < MaxFailuresListed)
                failures.Add(new VisualizationLabelFailureDto(guid, reason));
            else
                truncated = true;
        }

        // Label positions come from report properties and solids read inside GlobalPlane.Run, the
        // same as the zoom box.
        WithGlobalTransformationPlane(model, () =>
        {
            foreach (var obj in resolved.Objects)
            {
                string guid;
                // A guid that cannot be read becomes "?" so the failure entry can still be
                // recorded.
                try { guid = obj.Identifier.GUID.ToString(); }
                catch { guid = "?"; }

                try
                {
                    // A label kind that does not apply to this object type comes back as an error
                    // and is recorded as a skip, not an exception.
                    var (text, error) = ResolveLabelText(obj, labelKind, reportPropertyName);
                    if (error is not null)
                    {
                        Skip(guid, error);
                        continue;
                    }

                    var position = GetLabelPosition(obj);
                    if (position is null)
                    {
                        Skip(guid, "Could not determine a draw position (COG_X/COG_Y/COG_Z report properties unavailable and no solid geometry).");
                        continue;
                    }

                    // A false return from DrawText is recorded as a skip with its own reason.
                    if (drawer.DrawText(position, text, color)) drawn++;
                    else Skip(guid, "GraphicsDrawer.DrawText returned false.");
                }
                catch (Exception ex)
                {
                    // An exception affects only this object: it is logged, recorded as a skip, and
                    // the loop continues.
                    logger.LogWarning(ex, "obdedor_visualize_objects(label): label failed for guid={Guid}.", guid);
                    Skip(guid, "threw: " + ex.Message);
                }
            }
        });

        logger.LogInformation(
            "obdedor_visualize_objects(label)({Label}) -> requested={Requested} resolved={Resolved} drawn={Drawn} skipped={Skipped}.",
            labelKind, resolved.Requested, resolved.Objects.Count, drawn, skipped);
        // Counts cover resolved objects only. Guids that did not resolve appear in NotFound, not
        // in skipped.
        return new VisualizationLabelResultDto(resolved.Requested, resolved.Objects.Count, drawn, skipped,
            resolved.NotFound, failures, truncated, labelKind, reportPropertyName, red, green, blue,
            "Labels are temporary graphics: redrawing a view (including obdedor_visualize_objects action=redraw) removes them. Separately, redrawing a view or action=clear removes temporary object colors and visibility changes (but action=clear alone does not remove labels).");
    }

    /// <summary>
    /// The label text for one object, or an error explaining why this label kind doesn't apply.
    /// </summary>
    private static (string? Text, string? Error) ResolveLabelText(ModelObject obj, string? labelKind, string? reportPropertyName)
    {
        // The runtime class name is used only in the not-applicable error messages.
        var typeName = obj.GetType().Name;
        // The switch is case-sensitive, so labelKind must be the canonical spelling from
        // ValidateLabelKind; anything else reaches the default branch.
        switch (labelKind)
        {
            case "name":
                if (obj is Part namedPart) return (namedPart.Name, null);
                if (obj is Assembly namedAssembly) return (namedAssembly.Name, null);
                return (null, $"'name' is not applicable to {typeName} objects.");

            case "profile":
                // A null profile yields the text "(none)" rather than an error.
                if (obj is Part profilePart) return (profilePart.Profile?.ProfileString ?? "(none)", null);
                return (null, $"'profile' is only applicable to parts, not {typeName} objects.");

            case "material":
                if (obj is Part materialPart) return (materialPart.Material?.MaterialString ?? "(none)", null);
                return (null, $"'material' is only applicable to parts, not {typeName} objects.");

            case "class":
                if (obj is Part classPart) return (classPart.Class, null);
                return (null, $"'class' is only applicable to parts, not {typeName} objects.");

            case "finish":
                if (obj is Part finishPart) return (finishPart.Finish, null);
                return (null, $"'finish' is only applicable to parts, not {typeName} objects.");

            case "position":
            {
                // Assembly is tested before Part, choosing ASSEMBLY_POS or PART_POS. Other types
                // get an error.
                var property = obj is Assembly ? "ASSEMBLY_POS" : obj is Part ? "PART_POS" : null;
                if (property is null)
                    return (null, $"'position' is only applicable to parts and assemblies, not {typeName} objects.");
                var position = string.Empty;
                // A read that succeeds but returns an empty string is still treated as a failure.
                if (obj.GetReportProperty(property, ref position) && !string.IsNullOrEmpty(position))
                    return (position, null);
                return (null, $"Could not read {property} for this object.");
            }

            case "weight":
            {
                var weight = 0d;
                // Formatted with at most one decimal in invariant culture, for example 1234.56
                // becomes "1234.6 kg".
                if (obj.GetReportProperty("WEIGHT", ref weight))
                    return (weight.ToString("0.#", CultureInfo.InvariantCulture) + " kg", null);
                return (null, "Could not read the WEIGHT report property for this object.");
            }

            case "phase":
                // The label is the phase number only.
                if (obj.GetPhase(out Phase phase))
                    return (phase.PhaseNumber.ToString(CultureInfo.InvariantCulture), null);
                return (null, "Could not read the phase for this object.");

            case "guid":
                return (obj.Identifier.GUID.ToString(), null);

            case "reportProperty":
            {
                // Reads as string, then double, then int, returning the first that succeeds. An
                // empty string falls through, so a numeric property can still show as "12.5" via
                // the double read.
                var name = reportPropertyName;
                var text = string.Empty;
                if (obj.GetReportProperty(name, ref text) && !string.IsNullOrEmpty(text))
                    return (text, null);
                var number = 0d;
                if (obj.GetReportProperty(name, ref number))
                    return (number.ToString(CultureInfo.InvariantCulture), null);
                var integer = 0;
                if (obj.GetReportProperty(name, ref integer))
                    return (integer.ToString(CultureInfo.InvariantCulture), null);
                return (null, $"Report property '{name}' could not be read on this object (tried string, double, int).");
            }

            default:
                // Reached for any kind not spelled exactly as a case label.
                return (null, $"Unknown label kind '{labelKind}'.");
        }
    }

    /// <summary>
    /// Where to draw an object's label: its center of gravity (COG_X/COG_Y/COG_Z), else the center
    /// of the part's (or the assembly main part's) solid; null when neither is available.
    /// </summary>
    private static Point? GetLabelPosition(ModelObject obj)
    {
        // All three COG values must come back as doubles; otherwise the code falls back to the
        // solid center.
        var values = new Hashtable();
        if (obj.GetDoubleReportProperties(CogPropertyNames, ref values)
            && values["COG_X"] is double x
            && values["COG_Y"] is double y
            && values["COG_Z"] is double z)
            return new Point(x, y, z);

        // An assembly without usable COG values falls back to its main part's solid.
        var part = obj as Part;
        if (part is null && obj is Assembly assembly && assembly.GetMainPart() is Part mainPart)
            part = mainPart;
        if (part is null) return null;

        try
        {
            var solid = part.GetSolid();
            if (solid is null) return null;
            var solidMin = solid.MinimumPoint;
            var solidMax = solid.MaximumPoint;
            // Center of the solid's bounding box, for example min (0,0,0) and max (200,100,50)
            // gives (100,50,25).
            return new Point((solidMin.X + solidMax.X) / 2, (solidMin.Y + solidMax.Y) / 2, (solidMin.Z + solidMax.Z) / 2);
        }
        catch
        {
            // Any exception while reading the solid means no position, and the caller records the
            // object as skipped.
            return null;
        }
    }
}
