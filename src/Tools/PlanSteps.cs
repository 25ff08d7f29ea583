/*
 * Decides which tools and actions may be steps of a multi-step plan, reads and checks the raw
 * steps, and resolves the $step.ids and $step.result.path references between them. Validate turns
 * the step objects into PlanStep records, merges the per-tool defaults and checks that every
 * reference points at an earlier id. At run time, Resolve and Lookup swap references for values
 * from earlier steps' ids and answers, and ForInvocation adds the reserved dryRun, commit and
 * confirm switches. DryRunMode, the baseline builders and the approval checks record what the dry
 * run behind the plan's question saw, and they refuse a real step whose arguments, selection or
 * targets no longer match. Classify, FromException and the digest helpers turn each answer into a
 * status and a short message, while Ids and CreatedByStep work out which objects creating steps
 * made, so a trial or a rollback can delete them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModelContextProtocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Licensing;
namespace TeklaMcpServer.Tools;

/// <summary>What may be a step of obdedor_run_plan, how a step's arguments refer to earlier answers, and how the plan's dry run, question and step results are judged.</summary>
internal static class PlanSteps
{
    /// <summary>The most steps one plan may hold.</summary>
    public const int MaxSteps = 100;

    /// <summary>The longest id a step may have.</summary>
    public const int MaxIdLength = 40;
    /// <summary>The tool that runs a saved custom tool by name.</summary>
    public const string RunSavedToolName = "obdedor_run_saved_tool";

    /// <summary>This tool's own name.</summary>
    private const string PlanToolName = "obdedor_run_plan";

    /// <summary>Covering token: the parameter holding the tool's own dry-run switch.</summary>
    public const string CoverDryRun = "dryRun";
    /// <summary>Covering token: the targets come from what earlier steps make.</summary>
    public const string CoverReferences = "references";
    /// <summary>Covering token: the arguments name what the step acts on.</summary>
    public const string CoverArguments = "arguments";
    /// <summary>Covering token: the tool asks its own confirmation for what it acts on.</summary>
    public const string CoverOwnConfirm = "ownConfirm";
    /// <summary>Covering token: the objects the tool acts on are the ones selected at run time.</summary>
    public const string CoverSelection = "selection";

    /// <summary>The parameters every plan step gets from the plan, never from its own arguments. A step that names any of them is refused.</summary>
    public static readonly IReadOnlyList<string> ReservedArguments = ["dryRun", "commit", "confirm", "commitMessage"];

    /// <summary>The tools a step may not be, each with the reason given to the caller.</summary>
    public static readonly IReadOnlyDictionary<string, string> ExcludedTools = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["obdedor_run_plan"]               = "a plan cannot run a plan",
        ["obdedor_call_tool"]              = "give the target tool as the step's tool instead (a plan already runs any tool, loaded or not, through its own handler)",
        ["obdedor_pick_point_in_model"]    = "a pick waits for a click in Tekla, and a plan holds the Tekla gate for its whole run, so every other call would wait for that click too",
        ["obdedor_pick_point_in_drawing"]  = "a pick waits for a click in Tekla, and a plan holds the Tekla gate for its whole run, so every other call would wait for that click too",
        ["obdedor_run_numbering"]          = "numbering changes marks model-wide and needs the user's yes of its own (a plan asks one question for its steps, never one inside a step)",
        ["obdedor_commit_changes"]         = "the plan commits once at the end (commit=true); a commit between steps would leave half a plan committed when a later step stops it",
        ["obdedor_run_macro"]              = "a macro keeps running in Tekla after the call returns, so the next step would meet it",
        ["obdedor_tool_groups"]            = "it changes the tool list, not the model",
        ["obdedor_connection_plugin"]      = "it writes plug-in definitions and files, its preview and test run in a separate host process and its catalog writes reach Tekla catalogs; call it directly",
        ["obdedor_bind_instance"]          = "it restarts the server bound to another Tekla instance while the plan still holds the gate, so the later steps would not reach the instance the plan meant; call it directly",
    };

    /// <summary>Single actions (case-insensitive) that are excluded even though the rest of the tool may be a plan step.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ExcludedActions =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["obdedor_custom_component"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["define"] = "it drives Tekla's wizard through a macro",
            },
        };

    /// <summary>Whole tool groups that are not steps of a model plan.</summary>
    public static readonly IReadOnlyCollection<string> ExcludedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "drawings", "drawingedit" };

    /// <summary>Writing tools a trial may run because they only select objects or draw temporary graphics.</summary>
    public static readonly IReadOnlyCollection<string> TrialViewTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "obdedor_select_objects", "obdedor_select_assemblies_or_main_parts", "obdedor_select_by_filter_name", "obdedor_filter_objects",
        "obdedor_advanced_filter", "obdedor_visualize_objects", "obdedor_draw_temporary_geometry",
    };

    /// <summary>Tools that create objects; what they create can be deleted again by a trial or a rollback.</summary>
    public static readonly IReadOnlyCollection<string> CreatingTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "obdedor_create_parts", "obdedor_create_bolt_group", "obdedor_create_weld", "obdedor_create_grid", "obdedor_insert_component", "obdedor_copy_objects",
        "obdedor_add_fitting", "obdedor_add_stiffeners", "obdedor_apply_connection", "obdedor_build_end_plate_connection", "obdedor_build_beam_to_beam_connection",
        "obdedor_build_fin_plate_connection", "obdedor_build_plate_connection", "obdedor_build_splice_connection", "obdedor_build_gusset_connection",
        "obdedor_build_base_plate_connection", "obdedor_build_cap_plate_connection", "obdedor_add_boolean_cut", "obdedor_add_surface_treatment",
    };

    /// <summary>Single actions of otherwise writing tools that only read; a step with one of them counts as read-only.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> ReadOnlyActions = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal)
    {
        ["obdedor_drawing_properties"]  = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "get" },
        ["obdedor_office_catalog"]      = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "list", "get", "revisions", "diff" },
        ["obdedor_location_breakdown"]  = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "get" },
    };

    /// <summary>The answer keys that name objects the step created, however deep in the answer they sit.</summary>
    private static readonly HashSet<string> CreatedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "boltGroupGuid", "boltGroupGuids", "fittingGuid", "fittingGuids", "booleanGuid", "booleanPartGuid", "cutterGuid",
        "knifePlateGuid", "plateGuid", "plateId", "plateIds", "newGuid", "newId", "componentGuid", "componentId", "instanceGuid", "instanceId", "weldGuid", "weldGuids",
        "newChildIds",
        "createdGuids", "createdIds",
    };

    /// <summary>Keys whose value describes objects but never names created ones, so they are not searched for ids.</summary>
    private static readonly HashSet<string> SkippedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "inputs", "catalog",
        "checks", "problems", "warnings", "notes", "skippedJoints",
        "skipped", "ambiguous", "ignored",
        "images",
        "argumentAliases",
        "points", "position",
        "previewGraphicIds", "graphicIds", "verification", "reference", "alsoDeleted", "viewsAdjusted",
    };

    /// <summary>Parameters whose value names the objects a tool acts on.</summary>
    public static readonly IReadOnlyCollection<string> TargetParameters = new HashSet<string>(StringComparer.Ordinal)
        { "guids", "guid", "ids", "parts", "partGuids", "targetGuids", "componentIdentifiers", "objects", "viewIds", "drawingHandles" };

    /// <summary>
    /// True only when the row has a property whose name matches key case-insensitively and whose
    /// value reads as a boolean true. A missing key, a nested object or array, or any value that is
    /// not a boolean true gives false; for a row {"Success": true}, RowFlag(row, "success") is
    /// true.
    /// </summary>
    internal static bool RowFlag(JsonObject row, string key)
    {
        // When no property matches, FirstOrDefault on the object yields a default pair whose Value
        // is null, so the as-cast gives null instead of throwing.
        var value = row.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
        return value != null
            && value.TryGetValue<bool>(out var flag) && flag;
    }

    /// <summary>Picks a literal string argument out of a step's arguments: absent or null is "nothing chosen" (true, null); anything that is not a literal text (or is a reference) returns false.</summary>
    internal static bool ReadStringArg(IReadOnlyDictionary<string, JsonElement> args, string key, out string? value)
    {
        // The out value is cleared first, so every false return leaves it null.
        value = null;
        // A missing or JSON-null argument counts as success with no value, which callers read as
        // nothing chosen rather than as an error.
        if (!args.TryGetValue(key, out var element) || element.ValueKind == JsonValueKind.Null) return true;
        // Numbers, booleans, arrays and objects are not literal texts and are refused.
        if (element.ValueKind != JsonValueKind.String)
            return false;
        var text = element.GetString();
        // A text that starts with $ after leading spaces is treated as a reference and refused;
        // the $$ escape also starts with $ and is refused here as well.
        if (text == null || text.TrimStart().StartsWith("$", StringComparison.Ordinal))
            return false;
        // A blank text is read as nothing chosen, so "  " gives (true, null); any other text is
        // trimmed, so " Main " gives "Main".
        value = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        return true;
    }

    /// <summary>The reason an action of the tool is excluded from plans, or null.</summary>
    public static string? ExcludedAction(string tool, IReadOnlyDictionary<string, JsonElement> args)
    {
        // Only a literal string action is looked up, trimmed, in the tool's case-insensitive
        // table; a tool without an entry, a missing action or a non-string action gives null.
        // Example: obdedor_custom_component with action " Define " matches define and returns its
        // reason.
        if (!ExcludedActions.TryGetValue(tool, out var actions)
            || !args.TryGetValue("action", out var action)
            || action.ValueKind != JsonValueKind.String
            || !actions.TryGetValue((action.GetString() ?? string.Empty).Trim(), out var reason))
            return null;
        return reason;
    }

    /// <summary>The ids a step created: for a boolean cut only the boolean parts of its successful, not rolled-back rows; for every other tool the ids as given.</summary>
    public static IReadOnlyList<string> CreationIds(string tool, IReadOnlyList<string> ids, JsonObject? result)
    {
        // For any tool other than the boolean cut, the ids found in the answer are returned
        // unchanged.
        if (tool != "obdedor_add_boolean_cut")
            return ids;
        // The results array is found by a case-insensitive key; a null answer, a missing key or a
        // value that is not an array all give an empty array, and so an empty list.
        var rows = (result != null
            ? result.FirstOrDefault(p => string.Equals(p.Key, "results", StringComparison.OrdinalIgnoreCase)).Value
            : null) as JsonArray ?? new JsonArray();
        // A row counts only when success is true and rolledBack is not true, and it gives its
        // booleanPartGuid text; rows without a non-blank one are dropped. Example: rows
        // [{success:true, booleanPartGuid:"A"}, {success:true, rolledBack:true,
        // booleanPartGuid:"B"}] give ["A"].
        return rows.OfType<JsonObject>()
            .Where(r => RowFlag(r, "success") && !RowFlag(r, "rolledBack"))
            .Select(r => r.FirstOrDefault(p => string.Equals(p.Key, "booleanPartGuid", StringComparison.OrdinalIgnoreCase)).Value)
            .Select(v => v is JsonValue value && value.TryGetValue<string>(out var text) ? text : null)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t!)
            .ToList();
    }

    /// <summary>The cutter parts that boolean-cut steps deleted, by the guid in their answer and the guid they were given.</summary>
    public static HashSet<string> DeletedCutters(IEnumerable<(string Tool, JsonObject? Result, IReadOnlyDictionary<string, JsonElement>? Args)> steps)
    {
        // Case-insensitive, so the same guid written in two cases is held once.
        var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tool, result, args) in steps)
        {
            // Only boolean-cut steps that have an answer are considered; every other step is
            // passed over.
            if (tool != "obdedor_add_boolean_cut" || result == null) continue;
            // Reads a top-level key of this step's answer, matching the name case-insensitively.
            JsonNode? Answer(string key) =>
                result.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
            // The step counts only when cutterDeleted is a boolean true; a missing, non-boolean or
            // false value skips it entirely, including its arguments.
            if (Answer("cutterDeleted") is not JsonValue flag || !flag.TryGetValue<bool>(out var cutterDeleted) || !cutterDeleted)
                continue;
            // The cutter guid reported in the answer is added when it is a non-blank text.
            if (Answer("cutterGuid") is JsonValue guid && guid.TryGetValue<string>(out var answered) && !string.IsNullOrWhiteSpace(answered))
                deleted.Add(answered);
            // The cutterGuid argument is added too whenever it is a non-empty string, as written,
            // even when that text is a step reference.
            if (args != null && args.TryGetValue("cutterGuid", out var given) && given.ValueKind == JsonValueKind.String)
            {
                var literal = given.GetString();
                if (literal != null && literal.Length > 0)
                    deleted.Add(literal);
            }
        }
        return deleted;
    }

    /// <summary>
    /// The one-argument form judges the tool as a step of a model plan.
    /// </summary>
    public static string? Excluded(PlanToolInfo tool) => Excluded(tool, false);

    /// <summary>
    /// The checks run in a fixed order: the general exclusion table first, then the drawing-plan
    /// table only for drawing plans, and the group ban only for model plans. A drawing plan can
    /// therefore use drawing-group tools unless one of the two tables lists them.
    /// </summary>
    public static string? Excluded(PlanToolInfo tool, bool drawingPlan)
    {
        if (ExcludedTools.TryGetValue(tool.Name, out var reason)) return reason;
        if (drawingPlan && DrawingPlanSteps.ExcludedTools.TryGetValue(tool.Name, out var drawingReason)) return drawingReason;
        if (!drawingPlan && ExcludedGroups.Contains(tool.Group))
            return "drawing tools (groups drawings and drawingedit) are not plan steps: they open, activate and save drawings, which the plan's one model commit does not cover and its stop or rollback cannot undo";
        return null;
    }

    /// <summary>Marks steps that run a saved custom tool as read-only when that saved tool does not write.</summary>
    public static List<PlanStep> ReadOnlySavedToolSteps(IReadOnlyList<PlanStep> plan, Func<string, string?, bool?> writesOf)
    {
        // A new list is built; the given plan and its records are left as they are, and changed
        // steps are copies.
        var plan2 = new List<PlanStep>(plan.Count);
        foreach (var step in plan)
        {
            // Every condition must hold: the step runs the saved-tool runner, is not yet
            // read-only, has a literal non-blank name, has a scope that is literal or absent, and
            // writesOf reports false. When writesOf answers null or true, the step stays a writing
            // step.
            if (step.Tool.Name == RunSavedToolName && !step.Tool.ReadOnly
                && ReadStringArg(step.Args, "name", out var savedName) && savedName != null
                && ReadStringArg(step.Args, "scope", out var savedScope)
                && writesOf(savedName, savedScope) == false)
            {
                // The with-expressions copy the step and its tool with ReadOnly set, leaving every
                // other field as it was.
                plan2.Add(step with { Tool = step.Tool with { ReadOnly = true } });
                continue;
            }
            plan2.Add(step);
        }
        return plan2;
    }

    /// <summary>Marks steps whose literal action is one of the <see cref="ReadOnlyActions"/> of their tool as read-only.</summary>
    public static List<PlanStep> ReadOnlyActionSteps(IReadOnlyList<PlanStep> plan)
    {
        // Like ReadOnlySavedToolSteps, this returns a new list and copies only the steps it
        // changes.
        var plan2 = new List<PlanStep>(plan.Count);
        foreach (var step in plan)
        {
            // Steps that are already read-only, or whose tool has no entry in ReadOnlyActions,
            // pass through untouched.
            if (!step.Tool.ReadOnly && ReadOnlyActions.TryGetValue(step.Tool.Name, out var readActions))
            {
                // Only a literal action counts; PlainAction gives null for a reference such as
                // $s1.result.action, so such a step stays a writing step.
                var action = PlainAction(step.Args);
                // The action sets are case-insensitive, so action LIST on obdedor_office_catalog
                // makes the step read-only.
                if (action != null && readActions.Contains(action))
                {
                    plan2.Add(step with { Tool = step.Tool with { ReadOnly = true } });
                    continue;
                }
            }
            plan2.Add(step);
        }
        return plan2;
    }

    /// <summary>The step's action argument when it is given as a literal text (not a reference), trimmed; otherwise null.</summary>
    public static string? PlainAction(IReadOnlyDictionary<string, JsonElement> args) =>
        args.TryGetValue("action", out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { } s && s.Trim().Length > 0 && !s.Trim().StartsWith("$", StringComparison.Ordinal) ? s.Trim() : null;

    /// <summary>The plan's trial mode undoes a plan only by deleting what it created: a writing step that cannot be undone that way is refused before anything runs.</summary>
    public static string? TrialProblem(IReadOnlyList<PlanStep> plan)
    {
        // Every problem is gathered before anything is returned, so the refusal names all
        // offending steps at once, up to eight of them in its text.
        var problems = new List<string>();
        // Only writing steps are judged, because read-only steps leave nothing to undo.
        foreach (var step in plan.Where(s => s.Writes))
        {
            // This comes before the creating-tools test because obdedor_apply_connection is a creating
            // tool, yet its answer cannot list everything it made.
            if (step.Tool.Name is "obdedor_apply_connection")
            {
                problems.Add($"step {step.Label}: its answer lists only the first joint's objects, so a trial could not delete what it made for the others; trial the builder or the saved plan on one joint instead");
                continue;
            }
            // A writing tool that neither creates objects nor only selects or draws temporary
            // graphics changes what already exists or writes elsewhere, and deleting created
            // objects cannot undo that.
            if (!CreatingTools.Contains(step.Tool.Name) && !TrialViewTools.Contains(step.Tool.Name))
            {
                problems.Add($"step {step.Label}: a trial undoes a plan only by deleting what it created, and {step.Tool.Name} changes what was there already (or writes outside the model), which would stay");
                continue;
            }
            // Even a creating tool is refused when some of its arguments make it delete objects;
            // the whole plan is passed so that earlier steps can be checked.
            var cut = TrialDestroyProblem(step, plan);
            if (cut != null)
                problems.Add($"step {step.Label}: {cut}");
        }
        // Example: ten problems give "mode=trial refused (10 step(s); nothing was done): "
        // followed by the first eight joined by "; " and then "; ...".
        return problems.Count == 0 ? null
            : "mode=trial refused (" + problems.Count.ToString(CultureInfo.InvariantCulture) + " step(s); nothing was done): "
              + string.Join("; ", problems.Take(8)) + (problems.Count > 8 ? "; ..." : string.Empty)
              + ". Check those with mode=dryRun, or run the plan with mode=run.";
    }

    /// <summary>Creating tools whose arguments can still delete what was there before: a boolean cut that deletes a cutter not made by an earlier step, and a grid that replaces the default grid.</summary>
    internal static string? TrialDestroyProblem(PlanStep step, IReadOnlyList<PlanStep> plan)
    {
        // MayBeTrue treats any present value other than false or null as possibly true, so a
        // reference text or a string such as "yes" also counts as deleting.
        bool MayBeTrue(IReadOnlyDictionary<string, JsonElement> args, string key) => args.TryGetValue(key, out var value)
            && value.ValueKind is not (JsonValueKind.False or JsonValueKind.Null or JsonValueKind.Undefined);
        // Deleting the cutter is allowed in a trial only when the cutter is something the trial
        // itself made.
        if (step.Tool.Name == "obdedor_add_boolean_cut" && MayBeTrue(step.Args, "deleteCutter"))
        {
            // The cutterGuid must be a well-formed reference to an earlier step whose tool creates
            // objects. A literal guid, a text that is no reference, a malformed reference, a
            // reference to a later step or to a non-creating step all give the refusal.
            if (!step.Args.TryGetValue("cutterGuid", out var cutter) || cutter.ValueKind != JsonValueKind.String
                || !TryParse(cutter.GetString(), out var reference, out _)
                || reference is null
                || !plan.Any(p => p.Index < step.Index && p.Id == reference.Step && CreatingTools.Contains(p.Tool.Name)))
                return "deleteCutter=true deletes the cutter part, which was in the model before the trial and which the trial cannot bring back; leave deleteCutter out in a trial (or make the cutter in an earlier step and give cutterGuid as its reference)";
            return null;
        }
        // replaceDefaultGrid is judged the same way: any value present other than false or null
        // refuses the step.
        if (step.Tool.Name == "obdedor_create_grid" && MayBeTrue(step.Args, "replaceDefaultGrid"))
            return "replaceDefaultGrid=true deletes the model's default grid, which the trial cannot bring back; leave replaceDefaultGrid out in a trial";
        return null;
    }

    /// <summary>Reads the steps of a plan into their typed form, checking only what needs no Tekla: the shape of each step, distinct and well-formed ids, references to earlier steps only, the defaults, and the reserved names. Every problem found is reported together.</summary>
    public static List<PlanStep> Validate(
        IReadOnlyList<PlanStepDto> steps, JsonElement? defaults,
        Func<string, (PlanToolInfo? Tool, string? Reason)> lookup) =>
        Validate(steps, defaults, lookup, drawingPlan: false);

    /// <summary>
    /// Every problem is collected rather than thrown at the first one, then thrown together as one
    /// ArgumentException, so no step runs unless all of them pass. An empty plan or one that is too
    /// long is refused at once.
    /// </summary>
    public static List<PlanStep> Validate(
        IReadOnlyList<PlanStepDto> steps, JsonElement? defaults,
        Func<string, (PlanToolInfo? Tool, string? Reason)> lookup, bool drawingPlan)
    {
        // A null or empty list throws before defaults or steps are read.
        if (steps == null || steps.Count == 0)
            throw new ArgumentException("steps is empty: give at least one {id, tool, args}.");
        // Example: 101 steps throw here with MaxSteps 100, before any step is read.
        if (steps.Count > MaxSteps)
            throw new ArgumentException($"{steps.Count} steps given; a plan takes at most {MaxSteps}. Nothing was run: split it into several plans.");

        var problems = new List<string>();
        // The defaults are read first, so their problems are listed before those of the steps.
        var defaultsByTool = ReadDefaults(defaults, problems);
        // Maps each accepted id to the index of the step that first took it. It is filled as the
        // steps are read, so the reference check of step i can only find steps up to i, and its
        // own entry is then refused by the at >= i test.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        var validated = new List<PlanStep>();
        // Names of every tool that lookup found, recorded before the exclusion check, used
        // afterwards to report defaults for tools that no step calls.
        var usedTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < steps.Count; i++)
        {
            // The location prefix for this step's messages, later extended with the step id.
            var where = $"steps[{i.ToString(CultureInfo.InvariantCulture)}]";
            var dto = steps[i];
            // A null entry is reported and skipped; it takes no id.
            if (dto == null)
            {
                problems.Add($"{where} is null.");
                continue;
            }
            // A missing id becomes s plus the one-based position, so the third step without an id
            // is s3; a given id is trimmed. An explicit id s3 on another step then collides with
            // it and is reported as a duplicate.
            var id = string.IsNullOrWhiteSpace(dto.Id) ? "s" + (i + 1).ToString(CultureInfo.InvariantCulture) : dto.Id.Trim();
            // An invalid or duplicate id is reported, but the step goes on being checked under
            // that id so its other problems are found too; only the first holder of an id is
            // recorded.
            if (!IsStepId(id))
                problems.Add($"{where}: id '{id}' must start with a letter or _ and hold only letters, digits, _ and - (at most {MaxIdLength}).");
            else if (ids.TryGetValue(id, out var firstAt))
                problems.Add($"{where}: id '{id}' is already the id of steps[{firstAt.ToString(CultureInfo.InvariantCulture)}]; ids must be unique.");
            else
                ids[id] = i;
            where = $"{where} ({id})";

            // Arguments are read before the tool lookup so that shape problems are reported even
            // when the tool is also wrong; a null result means the problem is already recorded.
            var args = ReadArgs(dto, where, problems, out var readNote);

            // A null tool name is treated as empty and refused just below.
            var toolName = (dto.Tool ?? string.Empty).Trim();
            if (toolName.Length == 0) { problems.Add($"{where}: tool is missing."); continue; }
            // The lookup supplies either the tool or a reason; its reason is used in the message
            // when given, otherwise a generic no-such-tool text.
            var (tool, reason) = lookup(toolName);
            if (tool == null) { problems.Add($"{where}: {reason ?? $"no tool named '{toolName}'."}"); continue; }
            usedTools.Add(tool.Name);
            // Excluded tools are reported with their reason, and the rest of the step is not
            // checked.
            var excluded = Excluded(tool, drawingPlan);
            if (excluded != null) { problems.Add($"{where}: {tool.Name} cannot be a plan step: {excluded}."); continue; }
            // Steps whose arguments could not be read stop here, after their tool problems were
            // reported.
            if (args == null) continue;

            // the defaults first; the step's own arguments override them.
            if (defaultsByTool.TryGetValue(tool.Name, out var tooldef))
                foreach (var pair in tooldef)
                    if (!args.ContainsKey(pair.Key))
                        args[pair.Key] = pair.Value;

            // The action check runs after defaults are merged, so an excluded action given only
            // through defaults is refused as well.
            var excludedAction = ExcludedAction(tool.Name, args);
            // The action key is known to exist and to be a string here, because ExcludedAction
            // found a reason only in that case.
            if (excludedAction != null) { problems.Add($"{where}: {tool.Name} action={args["action"].GetString()?.Trim()} cannot be a plan step: {excludedAction}."); continue; }
            // Reserved names are checked after the defaults merge, so a default that sets dryRun
            // or commit refuses every step of that tool.
            var reserved = ReservedArguments.Where(args.ContainsKey).ToList();
            if (reserved.Count > 0)
            {
                problems.Add($"{where}: {string.Join(", ", reserved)} {(reserved.Count == 1 ? "is" : "are")} set by the plan for every step (mode, commit, commitMessage and confirm of obdedor_run_plan); remove it from the step.");
                continue;
            }
            // Argument aliases are applied before references are parsed, and the alias step may
            // refuse the arguments outright.
            var aliasOutcome = ToolArgumentAliases.ApplyBeforeReferences(tool.Name, tool.InputSchema, args);
            if (aliasOutcome.Refusal != null)
            {
                problems.Add($"{where}: {aliasOutcome.Refusal}");
                continue;
            }
            // Only the argument names are checked against the schema here; the values, reference
            // texts included, are typed only at run time.
            var problem = ToolArgumentCheck.FindProblem(tool.Name, tool.InputSchema, args.Keys);
            if (problem != null) { problems.Add($"{where}: {problem}"); continue; }
            // A refusal text from the licence check stops the step; a null lets it through.
            var featureRefusal = Licence.FeatureRefusal(tool.Name);
            if (featureRefusal != null) { problems.Add($"{where}: {featureRefusal}"); continue; }
            // A refusal of this argument combination stops the step; a null lets it through.
            var combinationRefusal = TeklaConfiguration.Refusal(tool.Name, args, null);
            if (combinationRefusal != null) { problems.Add($"{where}: {combinationRefusal}"); continue; }

            // every reference must point at an EARLIER step.
            var referenced = new List<string>();
            // Every $ text at any depth of every argument is parsed; texts that are no reference
            // at all, such as "$1" or "$$x", are skipped.
            foreach (var pair in args)
                foreach (var text in ReferenceTexts(pair.Value))
                {
                    if (!TryParse(text, out var reference, out var error)) continue;
                    if (reference is null)
                    {
                        problems.Add($"{where}.args.{pair.Key}: {error}");
                        continue;
                    }
                    // Example: in a plan with steps s1 and s2, $s2.ids inside s2 (at equals i) and
                    // $s3.ids (no such id) are refused, while $s1.ids is accepted and listed once,
                    // in the order references are first met.
                    if (!ids.TryGetValue(reference.Step, out var at) || at >= i)
                        problems.Add($"{where}.args.{pair.Key}: '{text}' refers to step '{reference.Step}', which is not an EARLIER step of this plan (a step can only use the results of the steps before it).");
                    else if (!referenced.Contains(reference.Step))
                        referenced.Add(reference.Step);
                }

            // The note about args read from a text comes first, followed by the alias notes.
            IReadOnlyList<string> notes = readNote == null ? aliasOutcome.Notes : new[] { readNote }.Concat(aliasOutcome.Notes).ToList();
            // The index stored is the step's position in the given list, so it matches the
            // steps[i] labels used in the messages.
            validated.Add(new PlanStep(i, id, tool, args, notes, referenced));
        }

        // A defaults entry whose name matches no tool that lookup returned for a step, compared
        // case-insensitively, is an error.
        foreach (var name in defaultsByTool.Keys.Where(n => !usedTools.Contains(n)))
            problems.Add($"defaults names {name}, which no step calls.");

        if (problems.Count > 0)
        {
            // Only the first twelve problems are shown; fifteen problems end with " ... and 3
            // more.".
            var shown = problems.Take(12).ToList();
            throw new ArgumentException($"The plan was not run ({problems.Count.ToString(CultureInfo.InvariantCulture)} problem(s); nothing was done): "
                + string.Join(" ", shown)
                + (problems.Count > shown.Count ? $" ... and {(problems.Count - shown.Count).ToString(CultureInfo.InvariantCulture)} more." : string.Empty));
        }
        return validated;
    }

    /// <summary>An id starts with a letter or _ and holds only letters, digits, _ and -.</summary>
    private static bool IsStepId(string id) =>
        id.Length > 0 && id.Length <= MaxIdLength
        && (char.IsLetter(id[0]) || id[0] == '_')
        && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>A step's arguments from its args (or arguments) element: absent means none, an object is taken, a text holding one object is read as that object with a note, anything else is reported.</summary>
    private static Dictionary<string, JsonElement>? ReadArgs(PlanStepDto dto, string where, List<string> problems, out string? note)
    {
        // The note is set only when the arguments came from a text holding an object.
        note = null;
        // Starts from the args property; an arguments key found among the unknown keys may replace
        // it.
        var raw = dto.Args;
        // only `arguments` is accepted as an extra key, as the alias for `args`.
        if (dto.UnknownKeys is { Count: > 0 } unknownKeys)
        {
            // Any extra key other than arguments refuses the step; the comparison is exact, so
            // Arguments is unknown.
            var unknown = unknownKeys.Keys.Where(k => k != CoverArguments).ToList();
            if (unknown.Count > 0)
            {
                problems.Add($"{where}: unknown key(s) {string.Join(", ", unknown.Select(k => $"'{k}'"))}. A step takes id, tool and args.");
                return null;
            }
            // Giving both a non-null args and arguments is refused; an args set to JSON null lets
            // arguments stand.
            if (raw is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) })
            {
                problems.Add($"{where}: give args or arguments, not both.");
                return null;
            }
            // At this point every unknown key is arguments, so this lookup finds it.
            raw = unknownKeys[CoverArguments];
        }
        // Argument names are kept with ordinal comparison, so they are case-sensitive.
        var args = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Missing or null arguments give an empty dictionary, not an error, so a tool with no
        // required parameters can be a step without args.
        if (raw == null || raw.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return args;
        var value = raw.Value;
        // When ToolArgumentAliases reads the string as one JSON object, that object is used and a
        // note about it is attached to the step.
        if (value.ValueKind == JsonValueKind.String && ToolArgumentAliases.TryReadObjectString(value, out var embedded)) { value = embedded; note = ToolArgumentAliases.ObjectStringNote("args"); }
        if (value.ValueKind != JsonValueKind.Object)
        {
            problems.Add($"{where}: args must be a JSON object of the tool's parameter names to values, not {value.ValueKind}."
                + ToolArgumentAliases.NotAnObjectHint("args", value.ValueKind));
            return null;
        }
        // Each value is cloned so it stays valid after the JSON document the step came from is
        // disposed.
        foreach (var property in value.EnumerateObject()) args[property.Name] = property.Value.Clone();
        return args;
    }

    /// <summary>obdedor_run_plan's defaults argument: keys are tool names, values argument objects used on that tool's every step. References inside a default are an error.</summary>
    private static Dictionary<string, Dictionary<string, JsonElement>> ReadDefaults(JsonElement? defaults, List<string> problems)
    {
        // Tool names in defaults are matched case-insensitively.
        var byTool = new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.OrdinalIgnoreCase);
        // A null defaults becomes a default JsonElement, whose ValueKind is Undefined, so absent
        // and JSON null both mean no defaults.
        var value = defaults ?? default;
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return byTool;
        // A defaults value that is not an object is reported and read as no defaults, so the steps
        // are still checked.
        if (value.ValueKind != JsonValueKind.Object)
        {
            problems.Add("defaults must be an object of tool names to argument objects, e.g. {\"obdedor_create_weld\": {\"sizeAbove\": 6}}.");
            return byTool;
        }
        foreach (var toolDefault in value.EnumerateObject())
        {
            // Each tool's value must itself be an object; other entries are reported and skipped.
            if (toolDefault.Value.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"defaults.{toolDefault.Name} must be an object of argument names to values.");
                continue;
            }
            var entry = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var argument in toolDefault.Value.EnumerateObject())
            {
                // Any text that TryParse takes as a reference attempt, well-formed or not, is
                // refused inside a default; the value is still stored so the other checks run.
                if (ReferenceTexts(argument.Value).Any(t => TryParse(t, out _, out _)))
                    problems.Add($"defaults.{toolDefault.Name}.{argument.Name}: defaults cannot hold references to steps; put them in the step's args.");
                entry[argument.Name] = argument.Value.Clone();
            }
            // A later entry whose name differs only in case replaces the earlier one.
            byTool[toolDefault.Name] = entry;
        }
        return byTool;
    }

    /// <summary>Parses a reference ($step.ids, $step.ids[n] or $step.result.path) out of a text. Returns false when the text is no reference at all (it does not start with $ followed by a letter or _); a malformed reference returns true with a problem and a null reference.</summary>
    public static bool TryParse(string? text, out PlanReference? reference, out string? problem)
    {
        // Both outputs are cleared first, so a false return leaves no reference and no problem.
        reference = null;
        problem = null;
        // Not a reference: null, fewer than two characters, no leading $, or a second character
        // that is neither a letter nor _. So "$$x", "$1" and "$" are plain texts.
        if (text == null || text.Length < 2 || text[0] != '$' || (!char.IsLetter(text[1]) && text[1] != '_'))
            return false;
        var p = 1;
        // The step name may hold hyphens, like step ids; reading stops at the first other
        // character, normally the dot.
        var name = ReadName(text, ref p, true);
        // "$s1" alone, or "$s1ids" where the whole rest is read as the name, has no dot after the
        // name and is malformed: true with a problem.
        if (p >= text.Length || text[p] != '.')
        {
            problem = $"'{text}' is not a reference: use $<step>.ids, $<step>.ids[n] or $<step>.result.<path> (a literal text starting with $ is written $$).";
            return true;
        }
        p++;
        // Member and path names allow no hyphen.
        var member = ReadName(text, ref p, false);
        if (member == "ids")
        {
            int? index = null;
            // Anything after ids must be exactly one index in brackets.
            if (p < text.Length)
            {
                // [*] after ids, any text after the closing bracket, or an index that is not an
                // integer is malformed. Example: "$s1.ids[-1]" gives index -1, while "$s1.ids[*]",
                // "$s1.ids[0].x" and "$s1.ids.x" are refused.
                if (!TryReadIndex(text, ref p, out var i, out var all) || all || p != text.Length)
                {
                    problem = $"'{text}': after ids only an index [n] may follow (negative counts from the end); use $<step>.ids, $<step>.ids[n] or $<step>.result.<path> (a literal text starting with $ is written $$).";
                    return true;
                }
                index = i;
            }
            // An ids reference carries no path; a null index means the whole list.
            reference = new PlanReference(text, name, true, index, []);
            return true;
        }
        // Any member other than ids or result, such as "$s1.guids", is malformed.
        if (member != "result")
        {
            problem = $"'{text}': '{member}' is not ids or result; use $<step>.ids, $<step>.ids[n] or $<step>.result.<path> (a literal text starting with $ is written $$).";
            return true;
        }
        // segments: .name, [n] or [*]; no segment at all means the whole answer.
        var path = new List<PlanPathSegment>();
        // Example: "$s2.result.rows[*].guid" gives the segments rows, [*] and guid; "$s2.result"
        // gives an empty path, which means the whole answer.
        while (p < text.Length)
        {
            if (text[p] == '.')
            {
                p++;
                var segment = ReadName(text, ref p, false);
                // A trailing or doubled dot, as in "$s2.result." or "$s2.result..a", leaves an
                // empty name and is malformed.
                if (segment.Length == 0)
                {
                    problem = $"'{text}': a property name is missing after a '.' in the path.";
                    return true;
                }
                path.Add(new PlanPathSegment(segment, null, false));
                continue;
            }
            if (text[p] == '[')
            {
                // A bracket without a closing ], or with content that is neither * nor an integer,
                // is malformed.
                if (!TryReadIndex(text, ref p, out var index, out var all))
                {
                    problem = $"'{text}': an index is [n] (negative counts from the end) or [*] (every item).";
                    return true;
                }
                // [*] stores no index and sets All; [n] stores n, which may be negative.
                path.Add(new PlanPathSegment(null, all ? null : index, all));
                continue;
            }
            // Any other character, such as a space in "$s2.result.a b", ends the parse with a
            // problem.
            problem = $"'{text}': unexpected '{text[p]}' in the path; {$"use $<step>.ids, $<step>.ids[n] or $<step>.result.<path> (a literal text starting with $ is written $$)"}.";
            return true;
        }
        reference = new PlanReference(text, name, false, null, path);
        return true;
    }

    /// <summary>Step names and property names are words: letters, digits and _ (and - where allowed).</summary>
    private static string ReadName(string text, ref int position, bool allowHyphen)
    {
        // Returns an empty string when the character at position is not allowed, leaving position
        // where it was.
        var start = position;
        while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_' || (allowHyphen && text[position] == '-')))
            position++;
        return text.Substring(start, position - start);
    }

    /// <summary>
    /// Reads a bracketed index at position and moves position past the closing bracket even when
    /// the content is not a number, so callers treat false as malformed. The content is trimmed: "[
    /// 2 ]" gives 2, "[-1]" gives -1, "[+1]" gives 1, "[*]" sets all, and "[]" fails.
    /// </summary>
    private static bool TryReadIndex(string text, ref int position, out int index, out bool all)
    {
        index = 0; all = false;
        // Without an opening bracket, false is returned and position is left unchanged.
        if (position >= text.Length || text[position] != '[') return false;
        var close = text.IndexOf(']', position);
        // Without a closing bracket, false is returned and position is left unchanged.
        if (close < 0) return false;
        var inside = text.Substring(position + 1, close - position - 1).Trim();
        position = close + 1;
        if (inside == "*") { all = true; return true; }
        return int.TryParse(inside, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out index);
    }

    /// <summary>Every text in a JSON value that starts with $ (any depth of arrays and objects).</summary>
    public static IEnumerable<string> ReferenceTexts(JsonElement value)
    {
        // Walks the value recursively and lazily; numbers, booleans and null yield nothing.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // A lone "$" is skipped; escapes such as "$$x" are yielded, and callers filter
                // them out through TryParse.
                if (value.GetString() is { Length: > 1 } text && text[0] == '$')
                    yield return text;
                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                    foreach (var nested in ReferenceTexts(item))
                        yield return nested;
                break;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                    foreach (var nested in ReferenceTexts(property.Value))
                        yield return nested;
                break;
        }
    }

    /// <summary>Looks one reference up in a step's result (its ids or its answer). A missing value returns a problem and no node; a found node is returned as a fresh clone.</summary>
    public static (JsonNode? Node, string? Problem) Lookup(PlanReference reference, IReadOnlyList<string>? ids, JsonNode? result)
    {
        // An ids reference reads the step's id list; any other reference walks the step's answer.
        if (reference.Ids)
        {
            // An ids reference needs at least one id; an empty or null list is a problem even for
            // the whole-list form.
            if (ids == null || ids.Count == 0)
                return (null, $"'{reference.Text}' gives nothing: step '{reference.Step}' returned no ids.");
            if (reference.Index is { } wanted)
            {
                // Negative indexes count from the end: with three ids, [-1] is the third and [-3]
                // the first; [3] or [-4] is out of range and gives a problem that names the count.
                var at = wanted < 0 ? ids.Count + wanted : wanted;
                return at >= 0 && at < ids.Count
                    ? (JsonValue.Create(ids[at]), null)
                    : (null, $"'{reference.Text}' gives nothing: step '{reference.Step}' returned {ids.Count.ToString(CultureInfo.InvariantCulture)} id(s).");
            }
            // The whole list becomes a JSON array of strings.
            return (new JsonArray(ids.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray()), null);
        }
        // walk: property names or array indexes, [*] expands the current level to all its entries.
        var current = new List<JsonNode?> { result };
        var expanded = false;
        foreach (var segment in reference.Path)
        {
            var next = new List<JsonNode?>();
            foreach (var node in current)
            {
                // A name segment matches only objects, through Property's
                // exact-then-case-insensitive lookup; arrays and plain values are dropped.
                if (segment.Name != null)
                {
                    if (node is not JsonObject o) continue;
                    var property = Property(o, segment.Name);
                    // A missing property and a JSON null property both drop the candidate.
                    if (property != null) next.Add(property);
                }
                else if (node is JsonArray array)
                {
                    // [*] adds every item of the array; an index segment on an object or value
                    // drops the candidate.
                    if (segment.All)
                        next.AddRange(array);
                    else if (segment.Index is { } wanted)
                    {
                        // Example: [-1] on an array of four items picks item 3; an index outside
                        // the array drops the candidate.
                        var index = wanted < 0 ? array.Count + wanted : wanted;
                        if (index >= 0 && index < array.Count)
                            next.Add(array[index]);
                    }
                }
            }
            // Once any [*] has been seen, the result stays an array, even when later segments
            // narrow it to one value.
            expanded |= segment.All;
            // Null items, such as JSON nulls spread by [*], are removed before the next segment.
            current = next.Where(n => n != null).ToList();
        }
        // [*] always yields an array of the found values.
        if (expanded)
        {
            // Each found node is deep-cloned, because a JsonNode can have only one parent and the
            // found nodes still belong to the step's answer.
            var collected = current.Select(n => n!.DeepClone()).ToArray();
            return collected.Length == 0
                ? (null, $"'{reference.Text}' gives nothing in step '{reference.Step}''s result.")
                : (new JsonArray(collected), null);
        }
        // Without [*], only the first candidate counts. Null, an empty array or a blank string
        // mean nothing was found: $s1.result.guid on {"guid": ""} is a problem, while {"count": 0}
        // gives 0.
        var found = current.FirstOrDefault();
        return found == null || (found is JsonArray arr && arr.Count == 0) || (found is JsonValue v && v.TryGetValue<string>(out var s) && string.IsNullOrWhiteSpace(s))
            ? (null, $"'{reference.Text}' gives nothing in step '{reference.Step}''s result (missing, null or empty).")
            : (found.DeepClone(), null);
    }

    /// <summary>A property of an object by its exact name, otherwise by a case-insensitive match.</summary>
    private static JsonNode? Property(JsonObject obj, string name) =>
        obj.TryGetPropertyValue(name, out var exact) ? exact : obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Resolves every reference in a step's arguments into literal values; a top-level reference is fitted to the parameter's schema type.</summary>
    public static Dictionary<string, JsonElement> Resolve(PlanStep step, Func<PlanReference, (JsonNode? Node, string? Problem)> get, List<string> problems)
    {
        // Keys stay ordinal, matching the step's argument dictionary.
        var resolved = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Every argument is transformed in full; problems are appended to the caller's list
        // instead of thrown, so one call reports every unresolved reference.
        foreach (var pair in step.Args)
        {
            var node = Transform(pair.Value, get, problems, pair.Key);
            // Only an argument that is a reference as a whole is fitted to its parameter's schema
            // type; references inside arrays or objects keep the shape Transform gave them.
            if (pair.Value.ValueKind == JsonValueKind.String && TryParse(pair.Value.GetString(), out var reference, out _) && reference != null)
                node = FitParameter(node, step.Tool.Parameter(pair.Key), pair.Key, problems);
            // Each node is turned back into a JsonElement; an unresolved reference becomes JSON
            // null.
            resolved[pair.Key] = ToElement(node);
        }
        return resolved;
    }

    /// <summary>
    /// Rebuilds the value as nodes, swapping each reference text for what get returns; where is the
    /// argument path used in the problem messages.
    /// </summary>
    private static JsonNode? Transform(JsonElement value, Func<PlanReference, (JsonNode? Node, string? Problem)> get, List<string> problems, string where)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
            {
                // A null string is treated as empty, which is no reference and stays as written.
                var text = value.GetString() ?? string.Empty;
                // $$ is the escape for a literal text starting with $.
                if (text.StartsWith("$$", StringComparison.Ordinal))
                    return JsonValue.Create(text.Substring(1));
                // Texts that are no reference stay as written, for example "$1", "$" or "abc".
                if (!TryParse(text, out var reference, out var problem))
                    return JsonValue.Create(text);
                // A malformed reference is recorded as a problem and gives null.
                if (reference == null)
                {
                    problems.Add(where + ": " + problem);
                    return null;
                }
                // The get function decides where values come from; a problem it returns is
                // recorded, and the node it returns is used as it is.
                var (node, missing) = get(reference);
                if (missing != null)
                    problems.Add(where + ": " + missing);
                return node;
            }
            case JsonValueKind.Array:
            {
                var array = new JsonArray();
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    // The item path, such as guids[2], is used in problems from this item.
                    var at = where + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
                    index++;
                    // Whether the item is a reference is decided before transforming, so an array
                    // written literally inside the step is nested, not spread.
                    var isReference = item.ValueKind == JsonValueKind.String && TryParse(item.GetString(), out var reference, out _) && reference != null;
                    var node = Transform(item, get, problems, at);
                    // a reference inside an array that gives an array is spread into it.
                    if (isReference && node is JsonArray spread)
                    {
                        // Example: ["$s1.ids", "X"] with s1 ids A and B becomes ["A", "B", "X"];
                        // each entry is cloned because it belongs to the looked-up array.
                        foreach (var entry in spread.ToList())
                            array.Add(entry?.DeepClone());
                        continue;
                    }
                    array.Add(node);
                }
                return array;
            }
            case JsonValueKind.Object:
            {
                // Objects are rebuilt property by property, extending the path with each property
                // name.
                var obj = new JsonObject();
                foreach (var property in value.EnumerateObject())
                    obj[property.Name] = Transform(property.Value, get, problems, where + "." + property.Name);
                return obj;
            }
            default:
                // Numbers, booleans and null are copied by re-parsing their raw text; a JSON null
                // gives a null node.
                return JsonNode.Parse(value.GetRawText());
        }
    }

    /// <summary>Fits a referenced value to its parameter: a one-item array for a single text, a single value wrapped for an array.</summary>
    private static JsonNode? FitParameter(JsonNode? node, JsonElement? schema, string name, List<string> problems)
    {
        // An empty set, from a missing schema or type, leaves the value as it is.
        var types = SchemaTypes(schema);
        // A parameter typed string and not array takes the single value of a one-item array: guid
        // "$s1.ids" with one id becomes that id's text, and with two ids it is a problem that asks
        // for [n].
        if (node is JsonArray array && types.Contains("string") && !types.Contains("array"))
        {
            if (array.Count == 1)
                return array[0]?.DeepClone();
            problems.Add(name + ": the reference gives " + array.Count.ToString(CultureInfo.InvariantCulture) + " values, but " + name + " takes one; use [n] to pick one.");
            return null;
        }
        // A parameter typed array and not string gets a single value wrapped: guids "$s1.ids[0]"
        // becomes ["A"]. Schemas that list both types, or neither, leave the value unchanged.
        if (node != null && node is not JsonArray && types.Contains("array") && !types.Contains("string"))
            return new JsonArray(node.DeepClone());
        return node;
    }

    /// <summary>
    /// Reads the schema's type as one string or an array of strings; other entries in a type array
    /// are ignored.
    /// </summary>
    private static HashSet<string> SchemaTypes(JsonElement? schema)
    {
        var types = new HashSet<string>(StringComparer.Ordinal);
        if (schema is { ValueKind: JsonValueKind.Object } s && s.TryGetProperty("type", out var type))
        {
            if (type.ValueKind == JsonValueKind.String)
                types.Add(type.GetString() ?? string.Empty);
            else if (type.ValueKind == JsonValueKind.Array)
                foreach (var t in type.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String))
                    types.Add(t.GetString() ?? string.Empty);
        }
        return types;
    }

    /// <summary>
    /// A JsonElement must belong to a document, so the node is written as text and parsed; the
    /// clone outlives the disposed document.
    /// </summary>
    private static JsonElement ToElement(JsonNode? node)
    {
        // A null node becomes JSON null.
        using var document = JsonDocument.Parse(node == null ? "null" : node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>How the plan's dry run treats a step: skipped when a step it needs failed, checked by schema only when it needs ids a dry run does not create or has no dry run, run when it only reads, otherwise its own dry run.</summary>
    public static (string RunAs, string? Note) DryRunMode(PlanStep step, IReadOnlyDictionary<string, string> statusById)
    {
        // Dependencies are checked in order, and the first one that is not ok decides the mode.
        foreach (var dependency in step.DependsOn)
        {
            // A dependency with no status yet counts as not-run.
            var status = statusById.TryGetValue(dependency, out var known) ? known : "not-run";
            // Example: with s1 ok and s2 failed, the step is skipped with a note naming s2; with a
            // skipped dependency the note adds "too".
            if (status is "refused" or "failed" or "skipped")
                return ("skipped", "step '" + dependency + "' it needs " + status + (status == "skipped" ? " too" : string.Empty) + ".");
            // Any other status, such as dry-run or not-run, means the dependency made nothing
            // real, so the ids this step needs are unknown.
            if (status != "ok")
                return ("schema-only", "checked by schema only: it needs ids from step '" + dependency + "', which a dry run does not create.");
        }
        // Read-only steps really run in a dry run, because they change nothing.
        if (step.Tool.ReadOnly)
            return ("run", null);
        // A writing tool without a dryRun parameter cannot be tried, so only its arguments were
        // checked against the schema.
        if (!step.Tool.Has(CoverDryRun))
            return ("schema-only", "checked by schema only: " + step.Tool.Name + " has no dry run.");
        return ("dry-run", null);
    }

    /// <summary>
    /// Only a writing step that is really run counts as a model write.
    /// </summary>
    public static bool CountsAsWrite(PlanStep step, string runAs) => step.Writes && runAs == "run";

    /// <summary>
    /// Steps of a drawing plan never count as model writes here.
    /// </summary>
    public static bool CountsAsWrite(PlanStep step, string runAs, bool drawingPlan) => !drawingPlan && CountsAsWrite(step, runAs);

    /// <summary>Whether the plan reports progress for this call: the plan itself, or obdedor_call_tool running the plan.</summary>
    public static bool OwnsProgress(string? callTool, string? callTarget, string? contextTool)
    {
        // The call's tool takes precedence over the context tool; with neither, the plan owns the
        // progress.
        var tool = callTool ?? contextTool;
        if (tool == null || tool == PlanToolName)
            return true;
        // Through obdedor_call_tool, a missing target is taken as this plan, while any other
        // target leaves the progress to someone else.
        return tool == "obdedor_call_tool" && (callTarget == null || callTarget == PlanToolName);
    }

    /// <summary>The resolved arguments plus the reserved ones the plan sets: the dry-run switch, commit=false, and confirm=true for a confirmed real run.</summary>
    public static Dictionary<string, JsonElement> ForInvocation(PlanStep step, Dictionary<string, JsonElement> resolved, bool dryRun, bool confirmed)
    {
        // A copy, so the resolved arguments passed in are not changed.
        var args = new Dictionary<string, JsonElement>(resolved, StringComparer.Ordinal);
        // dryRun is set only on writing tools that take it, so read-only steps never get the
        // switch.
        if (step.Tool.Has(CoverDryRun) && !step.Tool.ReadOnly)
            args[CoverDryRun] = Bool(dryRun);
        // commit is forced to false on every tool that has it, in every mode, because the plan
        // commits once at the end.
        if (step.Tool.Has("commit"))
            args["commit"] = Bool(false);
        // confirm=true is added only in a real run the user confirmed, and never to read-only
        // steps; in a dry run or an unconfirmed run confirm is left out, so tools that require it
        // refuse.
        if (step.Tool.Has("confirm") && !dryRun && confirmed && !step.Tool.ReadOnly)
            args["confirm"] = Bool(true);
        return args;
    }

    /// <summary>
    /// Builds a standalone JSON boolean element in the same way as ToElement.
    /// </summary>
    private static JsonElement Bool(bool value)
    {
        using var document = JsonDocument.Parse(value ? "true" : "false");
        return document.RootElement.Clone();
    }

    /// <summary>A step's status (ok, refused or failed) and message from its answer; failed items in the answer's summary make it failed.</summary>
    public static (string Status, string? Message) Classify(bool isError, string? text, JsonObject? result)
    {
        // ActivityOutcome.Classify gives the base outcome and message; every outcome other than ok
        // or refused is reported as failed.
        var (outcome, message, _, _) = ActivityOutcome.Classify(isError, text, null);
        var status = outcome switch
        {
            "ok" => "ok",
            "refused" => "refused",
            _ => "failed",
        };
        // An ok answer whose summary has a positive failed count is downgraded: summary
        // {requested: 10, failed: 3} gives failed with "3 of 10 item(s) failed. " before the
        // message.
        if (status == "ok" && result != null
            && Property(result, "summary") is JsonObject summary
            && Property(summary, "failed") is JsonValue failedValue && failedValue.TryGetValue<int>(out var failed) && failed > 0)
        {
            status = "failed";
            int? requested = Property(summary, "requested") is JsonValue requestedValue && requestedValue.TryGetValue<int>(out var asked) ? asked : null;
            message = failed.ToString(CultureInfo.InvariantCulture)
                + (requested.HasValue ? " of " + requested.Value.ToString(CultureInfo.InvariantCulture) : string.Empty)
                + " item(s) failed. " + message;
        }
        // a message that is the raw answer is replaced by the answer's own message or status.
        if (message != null && message.TrimStart().StartsWith("{", StringComparison.Ordinal) && result != null)
        {
            // The answer's message is tried first, then its summary status, and an ok step with
            // neither gets done; a failed step with neither keeps the raw text.
            if (Property(result, "message") is JsonValue messageValue && messageValue.TryGetValue<string>(out var answer))
                message = answer;
            else if (Property(result, "summary") is JsonObject summaryObject
                && Property(summaryObject, "status") is JsonValue statusValue && statusValue.TryGetValue<string>(out var statusText))
                message = statusText;
            else if (status == "ok")
                message = "done";
        }
        // The message is cut at sentence ends to at most 1500 characters.
        return (status, CutSentences(message, 1500));
    }

    /// <summary>A short answer for a failed step whose answer is too long: its message, a small summary, and its failed items grouped by message.</summary>
    public static JsonObject? FailedItemsDigest(JsonObject result, int originalChars, int maxItems = 20)
    {
        // Only arrays directly under the answer's top level are searched for failed items; deeper
        // arrays are not.
        var failed = new List<JsonObject>();
        foreach (var pair in result)
            if (pair.Value is JsonArray array)
                foreach (var entry in array)
                    if (entry is JsonObject item && ItemFailed(item))
                        failed.Add(item);
        // Null means no failed item was found, so there is no digest to give.
        if (failed.Count == 0)
            return null;
        var digest = new JsonObject();
        // The answer's message is kept, cut by sentences to 600 characters.
        if (Property(result, "message") is JsonValue message)
            digest["message"] = CutSentences(message.ToString(), 600);
        // The summary is kept only when its JSON text is at most 1000 characters.
        if (Property(result, "summary") is JsonObject summary && summary.ToJsonString().Length <= 1000)
            digest["summary"] = summary.DeepClone();
        digest["failedCount"] = failed.Count;
        var items = new JsonArray();
        // At most maxItems failed items are listed, each flattened by PlainItem.
        foreach (var item in failed.Take(maxItems))
            items.Add(PlainItem(item));
        digest["failed"] = items;
        var messages = new JsonArray();
        // Failed items are grouped by exact message text, most frequent first, with at most ten
        // groups, each giving its count and one example item name.
        foreach (var group in failed.GroupBy(ItemMessage, StringComparer.Ordinal).OrderByDescending(g => g.Count()).Take(10))
        {
            var entry = new JsonObject { ["message"] = Cut(group.Key, 400), ["count"] = group.Count() };
            var example = ItemName(group.First());
            if (example != null)
                entry["example"] = example;
            messages.Add(entry);
        }
        digest["failedMessages"] = messages;
        // Example: 45 failed items with maxItems 20 say "(20 of 45 listed)".
        digest["note"] = string.Format(CultureInfo.InvariantCulture,
            "The step answer had {0} characters, too long for a failed step; only its failed items are kept here ({1} of {2} listed). verbose=true gives the whole answer.",
            originalChars, Math.Min(maxItems, failed.Count), failed.Count);
        return digest;
    }

    private static bool ItemFailed(JsonObject item)
    {
        // A boolean success decides first; otherwise a status of failed, refused or error in any
        // case marks the item; an item with neither does not count as failed.
        if (Property(item, "success") is JsonValue success && success.TryGetValue<bool>(out var ok))
            return !ok;
        if (Property(item, "status") is JsonValue status && status.TryGetValue<string>(out var text))
        {
            var word = text.Trim().ToLowerInvariant();
            return word is "failed" or "refused" or "error";
        }
        return false;
    }

    private static string ItemMessage(JsonObject item)
    {
        // The first non-blank of message, error and reason is used, trimmed, so items with the
        // same text group together.
        foreach (var key in new[] { "message", "error", "reason" })
            if (Property(item, key) is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
                return text.Trim();
        return "(no message)";
    }

    private static string? ItemName(JsonObject item)
    {
        // The first of these keys that holds a plain value with non-empty text names the example,
        // so a guid is preferred over an index.
        foreach (var key in new[] { "guid", "id", "identifier", "input", "name", "index" })
            if (Property(item, key) is JsonValue value)
            {
                var text = value.ToString();
                if (text != null && text.Length > 0)
                    return text;
            }
        return null;
    }

    private static JsonObject PlainItem(JsonObject item)
    {
        // Keeps only the item's plain values, dropping nested objects and arrays, and cuts texts
        // to 400 characters.
        var plain = new JsonObject();
        foreach (var pair in item)
            if (pair.Value is JsonValue value)
                plain[pair.Key] = value.TryGetValue<string>(out var text) ? JsonValue.Create(Cut(text, 400)) : value.DeepClone();
        return plain;
    }

    /// <summary>A step's status and message from an exception: an MCP error is classified like an error answer (refused when it wraps an argument error), anything else fails with its innermost message.</summary>
    public static (string Status, string? Message) FromException(Exception exception)
    {
        // Looks for the first McpException along the InnerException chain, starting with the
        // exception itself.
        McpException? mcp = null;
        for (var current = exception; current != null; current = current.InnerException)
            if (current is McpException found)
            {
                mcp = found;
                break;
            }
        if (mcp != null)
        {
            // An McpException that directly wraps an ArgumentException is reported as refused,
            // whatever Classify says.
            var refused = mcp.InnerException is ArgumentException;
            // The exception message is classified as an error answer without a parsed result.
            var (status, message) = Classify(true, mcp.Message, null);
            return (refused ? "refused" : status, message ?? mcp.Message);
        }
        // For any other exception, the innermost one's message is used.
        var innermost = exception;
        while (innermost.InnerException != null)
            innermost = innermost.InnerException;
        // An assembly load failure is described by TeklaRuntimeDiagnostics instead of the
        // innermost message; either text is cut to 1500 characters.
        return ("failed", Cut(TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(exception) ? TeklaRuntimeDiagnostics.Describe(exception) : innermost.Message, 1500));
    }

    /// <summary>The first few warnings and problems of an answer, or null when there are none.</summary>
    public static IReadOnlyList<string>? Warnings(JsonObject? result, int max = 5)
    {
        // A null answer gives null, the same as an answer with no warnings.
        if (result == null)
            return null;
        var warnings = new List<string>();
        // warnings is read before problems; each entry is a text, or an object whose message or
        // problem text is taken.
        foreach (var key in new[] { "warnings", "problems" })
        {
            if (Property(result, key) is not JsonArray entries) continue;
            foreach (var entry in entries)
            {
                string? text = entry switch
                {
                    JsonValue value => value.TryGetValue<string>(out var plain) ? plain : null,
                    JsonObject obj => (Property(obj, "message") ?? Property(obj, "problem")) is JsonValue message && message.TryGetValue<string>(out var said) ? said : null,
                    _ => null,
                };
                // Entries past max are read but not added, and each text is cut to 300 characters;
                // seven warnings with max 5 keep the first five.
                if (!string.IsNullOrWhiteSpace(text) && warnings.Count < max)
                    warnings.Add(Cut(text, 300)!);
            }
        }
        return warnings.Count == 0 ? null : warnings;
    }

    /// <summary>A step message without the tool's own "not committed" hints, since the plan commits once at the end.</summary>
    public static string? WithoutCommitHint(string? text)
    {
        // A text without "NOT committed", matched exactly, is returned unchanged.
        if (text == null || text.IndexOf("NOT committed", StringComparison.Ordinal) < 0)
            return text;
        // Removes the full "Changes applied but NOT committed" sentence together with an optional
        // following "Call obdedor_commit_changes" sentence.
        var cleaned = Regex.Replace(text, @"\s*Changes applied but NOT committed[^.]*\.(?:\s*Call obdedor_commit_changes[^.]*\.)?", string.Empty);
        // Then removes shorter "NOT committed yet" forms, together with a leading ; or ,: one
        // followed by a parenthesis, one with a colon clause up to a full stop and an optional
        // call sentence, or the rest up to a full stop or semicolon.
        cleaned = Regex.Replace(cleaned, @"[;,]?\s*NOT committed yet(?:\s*\([^)]*\)|:[^.]*\.(?:\s*Call obdedor_commit_changes[^.]*\.)?|[^.;]*)", string.Empty);
        // Any call sentence still left is removed last.
        cleaned = Regex.Replace(cleaned, @"\s*Call obdedor_commit_changes[^.]*\.", string.Empty);
        // Tidies the spaces and doubled full stops left by the removals; "Moved 3 parts. Changes
        // applied but NOT committed." becomes "Moved 3 parts.".
        cleaned = cleaned.Replace(" ;", ";").Replace(" .", ".").Replace("..", ".").Trim();
        // When nothing is left, "Changes applied." is returned.
        return cleaned.Length > 0 ? cleaned : "Changes applied.";
    }

    /// <summary>
    /// Cuts to max characters and appends "...", so the result can be three characters longer than
    /// max.
    /// </summary>
    public static string? Cut(string? text, int max)
    {
        if (text == null)
            return null;
        return text.Length > max ? text.Substring(0, max) + "..." : text;
    }

    /// <summary>A text cut to whole sentences within max characters, with the number of characters left out.</summary>
    public static string? CutSentences(string? text, int max)
    {
        // A null text, or one within max characters, is returned unchanged.
        if (text == null || text.Length <= max)
            return text;
        // Splits after ., ! or ? followed by whitespace, so the punctuation stays with its
        // sentence.
        var sentences = Regex.Split(text.Trim(), @"(?<=[.!?])\s+");
        var kept = new StringBuilder();
        foreach (var sentence in sentences)
        {
            // Sentences are added while the total, counting one joining space, stays within max;
            // the first one that does not fit ends the loop, even if later ones are shorter.
            if ((kept.Length == 0 ? sentence.Length : kept.Length + 1 + sentence.Length) > max)
                break;
            if (kept.Length > 0)
                kept.Append(' ');
            kept.Append(sentence);
        }
        // When even the first sentence is too long, the text is cut at max, back to the last space
        // when that lies past half of max, trailing separators are dropped and "..." is added.
        if (kept.Length == 0)
        {
            var head = text.Substring(0, max);
            var space = head.LastIndexOf(' ');
            kept.Append((space > max / 2 ? head.Substring(0, space) : head).TrimEnd(' ', ',', ';', ':'));
            kept.Append("...");
        }
        // The count left out is the text's length minus what was kept, the "..." included; a
        // 2000-character text kept to 1480 ends with " [520 character(s) left out]".
        return kept.ToString() + string.Format(CultureInfo.InvariantCulture, " [{0} character(s) left out]", text.Length - kept.Length);
    }

    /// <summary>A step's message without the plan's stop prefix, cut to max characters.</summary>
    public static string StepText(string? message, string? stopped, int max)
    {
        // A null message is treated as empty.
        var text = message ?? string.Empty;
        // When the message starts with the plan's stop text, that prefix and the spaces after it
        // are dropped: stop text "Plan stopped:" and message "Plan stopped: bad id" give "bad id".
        if (!string.IsNullOrEmpty(stopped) && text.StartsWith(stopped, StringComparison.Ordinal))
            text = text.Substring(stopped!.Length).TrimStart();
        // An empty remainder points the reader to the step's own entry.
        if (text.Length == 0)
            return "see its entry in steps.";
        return CutSentences(text, max) ?? string.Empty;
    }

    /// <summary>The distinct object ids an answer names: the guid or id of each listed item and the values of the created-object keys.</summary>
    public static List<string> Ids(JsonNode? result)
    {
        // Walk collects ids in document order, duplicates included.
        var found = new List<string>();
        // The answer root is treated as an item, so its own guid or id counts too.
        Walk(result, true, found);
        // The case-insensitive set keeps the first spelling of each id: "abc" then "ABC" gives
        // only "abc".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return found.Where(seen.Add).ToList();
    }

    private static void Walk(JsonNode? node, bool item, List<string> found)
    {
        // Anything that is not an object is ignored; a failed or already-deleted entry is left out
        // with everything under it.
        if (node is not JsonObject obj || IsLeftOut(obj))
            return;
        // Only list entries and the answer root are items; an object under a plain key is not, so
        // its own guid or id is not taken, only its created keys and lists.
        if (item)
        {
            var identity = Identity(obj, "guid", "id");
            if (identity != null)
                found.Add(identity);
        }
        foreach (var pair in obj)
        {
            // A created key is read wherever it sits, as a single value or an array of values.
            if (CreatedKeys.Contains(pair.Key))
            {
                // an id key is read only when no guid key beside it names the same objects.
                if (!IsGuidKey(pair.Key) && HasGuidTwin(obj, pair.Key))
                    continue;
                // A single value is wrapped so both forms are read alike; objects inside the array
                // give no text.
                IEnumerable<JsonNode?> values = pair.Value is JsonArray array ? array : new[] { pair.Value };
                foreach (var value in values)
                {
                    var text = Text(value);
                    if (text != null)
                        found.Add(text);
                }
            }
            else if (!SkippedKeys.Contains(pair.Key))
            {
                // Arrays under other keys are walked with each entry as an item: results
                // [{guid:"A"}, {guid:"B"}] adds A and B.
                if (pair.Value is JsonArray entries)
                {
                    foreach (var entry in entries)
                        Walk(entry, true, found);
                }
                else if (pair.Value is JsonObject)
                {
                    // A nested object under another key is searched, but is not an item itself.
                    Walk(pair.Value, false, found);
                }
            }
        }
    }

    /// <summary>An entry that failed or names an object already deleted.</summary>
    private static bool IsLeftOut(JsonObject obj)
    {
        // A boolean success of false leaves the entry out; a missing or non-boolean success does
        // not.
        if (Property(obj, "success") is JsonValue success && success.TryGetValue<bool>(out var ok) && !ok)
            return true;
        return Property(obj, "alreadyDeleted") is JsonValue deleted && deleted.TryGetValue<bool>(out var gone) && gone;
    }

    /// <summary>
    /// The guid wins over the id; the guid must be a non-blank text, while the id may be a text or
    /// a whole number.
    /// </summary>
    private static string? Identity(JsonObject obj, string guidKey, string idKey)
    {
        // A guid text is trimmed.
        if (Property(obj, guidKey) is JsonValue guid && guid.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
            return text.Trim();
        var id = Property(obj, idKey);
        // An id that is a number becomes its text: {id: 42} gives "42".
        return id == null ? null : Text(id);
    }

    /// <summary>
    /// Finds the guid key that belongs to an id key and reports whether it names anything.
    /// </summary>
    private static bool HasGuidTwin(JsonObject obj, string idKey)
    {
        // The plural form is tested first, so newChildIds is read as a plural key.
        var plural = idKey.EndsWith("Ids", StringComparison.Ordinal);
        // Replaces the Id or Ids ending: plateIds gives plateGuids, newId gives newGuid,
        // newChildIds gives newChildGuids.
        var guidKey = idKey.Substring(0, idKey.Length - (plural ? 3 : 2)) + (plural ? "Guids" : "Guid");
        var twin = Property(obj, guidKey);
        if (twin == null)
            return false;
        // The twin counts only when it is a non-empty array or a non-blank text or whole number.
        return (twin is JsonArray array && array.Count > 0) || Text(twin) != null;
    }

    private static bool IsGuidKey(string key) =>
        key.EndsWith("Guid", StringComparison.Ordinal) || key.EndsWith("Guids", StringComparison.Ordinal);

    /// <summary>
    /// Turns a plain value into an id text; objects and arrays give null.
    /// </summary>
    private static string? Text(JsonNode? value)
    {
        if (value is not JsonValue v)
            return null;
        // Texts are trimmed and blank ones give null.
        if (v.TryGetValue<string>(out var text))
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // Whole numbers become invariant text; fractional numbers and booleans give null.
        if (v.TryGetValue<long>(out var number))
            return number.ToString(CultureInfo.InvariantCulture);
        if (v.TryGetValue<int>(out var small))
            return small.ToString(CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>All ids the steps that ran created, in order.</summary>
    public static List<string> RollbackCandidates(IEnumerable<(string Tool, IReadOnlyList<string> Ids, IReadOnlyDictionary<string, JsonElement>? Args)> ran) =>
        CreatedByStep(ran).SelectMany(c => c).ToList();

    /// <summary>Per step that ran, the ids a creating tool made: ids that appeared neither in any step's arguments nor in an earlier step's ids.</summary>
    public static List<List<string>> CreatedByStep(IEnumerable<(string Tool, IReadOnlyList<string> Ids, IReadOnlyDictionary<string, JsonElement>? Args)> ran)
    {
        // Holds every text and number seen in any argument so far and every id returned by any
        // earlier step; an id found there was not made by the current step.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byStep = new List<List<string>>();
        // Makes sure each id is credited to at most one step.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tool, ids, args) in ran)
        {
            // The current step's own arguments are added before its ids are judged, so an id it
            // was given, such as the part it copies from, is not counted as created.
            if (args != null)
                foreach (var value in args.Values)
                    CollectStrings(value, existing);
            // Example: step 1 creates A and B; step 2 copies with guids [A] and returns A and C;
            // step 2 is credited only C. Non-creating steps always get an empty list.
            byStep.Add(CreatingTools.Contains(tool)
                ? ids.Where(id => !existing.Contains(id) && seen.Add(id)).ToList()
                : new List<string>());
            // Ids of every step, creating or not, are added, so a later creating step cannot claim
            // them.
            existing.UnionWith(ids);
        }
        return byStep;
    }

    /// <summary>
    /// Collects every non-empty text, trimmed, and every number at any depth of the value.
    /// </summary>
    private static void CollectStrings(JsonElement value, HashSet<string> into)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                var text = value.GetString();
                if (text != null && text.Length > 0)
                    into.Add(text.Trim());
                break;
            case JsonValueKind.Number:
                // Numbers are kept as their raw JSON text, so 42 matches an id text "42" only when
                // both are written the same way.
                into.Add(value.GetRawText());
                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                    CollectStrings(item, into);
                break;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                    CollectStrings(property.Value, into);
                break;
        }
    }

    /// <summary>A step's arguments without the reserved ones, in a canonical text (sorted keys, sorted text arrays) for comparison.</summary>
    public static string TargetArgsText(IReadOnlyDictionary<string, JsonElement> args)
    {
        // Reserved arguments are dropped and the keys sorted ordinally, so arguments that differ
        // only in order or in dryRun, commit, confirm or commitMessage give the same text.
        var canonical = new JsonObject();
        foreach (var pair in args.Where(p => !ReservedArguments.Contains(p.Key)).OrderBy(p => p.Key, StringComparer.Ordinal))
            canonical[pair.Key] = Canonical(pair.Value);
        return canonical.ToJsonString();
    }

    /// <summary>
    /// Builds the comparison form of one value, sorting object keys at every depth.
    /// </summary>
    private static JsonNode? Canonical(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var obj = new JsonObject();
                foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                    obj[property.Name] = Canonical(property.Value);
                return obj;
            }
            case JsonValueKind.Array:
            {
                var items = value.EnumerateArray().ToList();
                var array = new JsonArray();
                // Arrays holding only texts are trimmed and sorted case-insensitively, so
                // ["b","A"] and ["A","b"] compare equal; other arrays keep their order.
                if (items.Count > 0 && items.All(i => i.ValueKind == JsonValueKind.String))
                {
                    foreach (var text in items.Select(i => (i.GetString() ?? string.Empty).Trim()).OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                        array.Add(JsonValue.Create(text));
                    return array;
                }
                foreach (var item in items)
                    array.Add(Canonical(item));
                return array;
            }
            // Undefined and null both become a JSON null.
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return null;
            default:
                // Numbers and booleans are copied by re-parsing their raw text, so their written
                // form is kept.
                return JsonNode.Parse(value.GetRawText());
        }
    }

    /// <summary>Whether the step acts on the model selection: a parameter left out whose description says the selection is used when it is omitted.</summary>
    public static bool UsesSelection(PlanToolInfo tool, IReadOnlyDictionary<string, JsonElement> args)
    {
        // A schema without a properties object gives false.
        if (tool.InputSchema.ValueKind != JsonValueKind.Object
            || !tool.InputSchema.TryGetProperty("properties", out var properties)
            || properties.ValueKind != JsonValueKind.Object)
            return false;
        foreach (var property in properties.EnumerateObject())
        {
            // Only parameters left out, or given as null, are looked at; a given value means the
            // tool is told what to act on.
            if (args.TryGetValue(property.Name, out var given) && given.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                continue;
            if (property.Value.ValueKind == JsonValueKind.Object
                && property.Value.TryGetProperty("description", out var description) && description.ValueKind == JsonValueKind.String)
            {
                var text = description.GetString();
                // A description holding both "selection" and "omit", in any case, is read as
                // acting on the selection when left out, for example "Part guids; omit to use the
                // current selection.".
                if (text != null && text.IndexOf(CoverSelection, StringComparison.OrdinalIgnoreCase) >= 0
                    && text.IndexOf("omit", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }
        return false;
    }

    /// <summary>The ids of an answer, upper-cased, distinct and sorted, as one text.</summary>
    public static string IdsFingerprint(JsonNode? result) =>
        string.Join(",", Ids(result).Select(i => i.ToUpperInvariant()).Distinct(StringComparer.Ordinal).OrderBy(i => i, StringComparer.Ordinal));

    /// <summary>The number of objects an answer acts on: its summary's requested count, otherwise the number of ids it names.</summary>
    public static int TargetCount(JsonObject? result)
    {
        // The summary's requested count wins when it is an integer; {summary: {requested: 5}}
        // gives 5 whatever ids are listed.
        if (result != null && Property(result, "summary") is JsonObject summary
            && Property(summary, "requested") is JsonValue requested && requested.TryGetValue<int>(out var count))
            return count;
        // Otherwise the count is the number of distinct ids the answer names.
        return Ids(result).Count;
    }

    /// <summary>What a step's dry run showed, for comparing with the real run.</summary>
    public static ApprovedStep DryRunBaseline(PlanStep step, IReadOnlyDictionary<string, JsonElement> invoked, JsonObject? result, bool drawingPlan)
    {
        // Records what the dry run acted on: the arguments actually sent, whether they use the
        // selection, and the count and id fingerprint of its answer.
        var selection = drawingPlan ? DrawingPlanSteps.UsesSelection(step.Tool, invoked) : UsesSelection(step.Tool, invoked);
        // The baseline starts with the default cover, the step's own dry run.
        var baseline = new ApprovedStep(TargetArgsText(invoked), selection, TargetCount(result), IdsFingerprint(result));
        // Model steps, and drawing steps not using the selection, keep that cover; a drawing step
        // on the selection is covered by its own confirmation when destructive and by the
        // selection otherwise.
        if (!(drawingPlan && selection))
            return baseline;
        return baseline with
        {
            Cover = step.Tool.Destructive ? CoverOwnConfirm : CoverSelection,
            Why = "it acts on the drawing selection at the time it runs",
        };
    }

    /// <summary>The step's arguments with only the references to the given steps resolved; every other reference stays as its text.</summary>
    public static Dictionary<string, JsonElement> ExpressionArgs(PlanStep step, IReadOnlyCollection<string> resolvedSteps, Func<PlanReference, (JsonNode? Node, string? Problem)> get)
    {
        // References to steps outside resolvedSteps are put back as their own text, so they
        // compare as expressions; the problems are collected and not returned.
        var problems = new List<string>();
        // The casts give the lambda one tuple type for both branches.
        return Resolve(step, r => resolvedSteps.Contains(r.Step) ? get(r) : ((JsonNode?)JsonValue.Create(r.Text), (string?)null), problems);
    }

    /// <summary>The canonical text of <see cref="ExpressionArgs"/>.</summary>
    public static string ExpressionArgsText(
        PlanStep step, IReadOnlyCollection<string> resolvedSteps,
        Func<PlanReference, (JsonNode? Node, string? Problem)> get) =>
        TargetArgsText(ExpressionArgs(step, resolvedSteps, get));

    /// <summary>The number of objects a step's target parameters name by literal id (numbers and non-empty texts that are no references).</summary>
    public static int ExplicitTargetCount(PlanToolInfo tool, IReadOnlyDictionary<string, JsonElement> args)
    {
        // Example: guids ["A", "$s1.ids", "", 7] counts 2, the text A and the number 7; booleans,
        // objects and blank texts are not counted.
        var count = 0;
        foreach (var pair in args)
        {
            // Parameters that do not name targets are skipped.
            if (!IsTargetParameter(tool, pair.Key)) continue;
            // A single value is counted like a one-item array.
            IEnumerable<JsonElement> items = pair.Value.ValueKind == JsonValueKind.Array
                ? (IEnumerable<JsonElement>)pair.Value.EnumerateArray()
                : new[] { pair.Value };
            foreach (var item in items)
            {
                if (item.ValueKind != JsonValueKind.Number)
                {
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var text = item.GetString();
                    // Reference texts, well-formed or malformed, are not literal ids.
                    if (text == null || text.Trim().Length == 0 || TryParse(text, out _, out _)) continue;
                }
                count++;
            }
        }
        return count;
    }

    private static bool IsTargetParameter(PlanToolInfo tool, string name)
    {
        // A parameter counts as a target when it is in TargetParameters, or when its description
        // mentions selection or selected together with omit.
        if (TargetParameters.Contains(name)) return true;
        var schema = tool.Parameter(name);
        return schema is { ValueKind: JsonValueKind.Object } s
            && s.TryGetProperty("description", out var description) && description.ValueKind == JsonValueKind.String
            && description.GetString() is { } text
            && (text.IndexOf(CoverSelection, StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("selected", StringComparison.OrdinalIgnoreCase) >= 0)
            && text.IndexOf("omit", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>The baseline of a step the dry run could check by schema only: its arguments as written, and what covers them.</summary>
    public static ApprovedStep SchemaOnlyBaseline(PlanStep step, IReadOnlyList<PlanStep> plan, IReadOnlyDictionary<string, string> statusById,
        Func<PlanReference, (JsonNode? Node, string? Problem)> get, bool drawingPlan)
    {
        // Dependencies with status ok are resolved, and their values are known.
        var resolved = step.DependsOn.Where(d => statusById.TryGetValue(d, out var status) && status == "ok").ToList();
        // Made dependencies did not run for real and are writing steps, so their values are what
        // the plan will make.
        var made = step.DependsOn.Where(d => !resolved.Contains(d) && plan.FirstOrDefault(p => p.Id == d) is { Writes: true }).ToList();
        // Unknown dependencies are the rest: read-only steps, or ids not found in the plan,
        // without an ok status.
        var unknown = step.DependsOn.Where(d => !resolved.Contains(d) && !made.Contains(d)).ToList();
        // Only references to resolved steps are filled in; the rest stay as expressions for the
        // as-written comparison at run time.
        var args = ExpressionArgs(step, resolved, get);
        // Selection use is judged on the arguments as written, before any reference is resolved.
        var selection = drawingPlan ? DrawingPlanSteps.UsesSelection(step.Tool, step.Args) : ModelSelectionUse(step.Tool, step.Args);
        // The fingerprint stays empty because there is no answer; the count is only the literal
        // ids in target parameters.
        var baseline = new ApprovedStep(TargetArgsText(args), selection, ExplicitTargetCount(step.Tool, args), string.Empty)
        {
            AsWritten = true,
            Made = made,
            Resolved = resolved,
        };
        var selectionOf = drawingPlan ? "drawing" : "Tekla";
        // A destructive step on the selection, or one whose targets come from unknown steps,
        // cannot have its targets named in the question, so it is marked as needing its own
        // confirmation.
        if (step.Tool.Destructive && (selection || unknown.Count > 0))
            return baseline with
            {
                Cover = CoverOwnConfirm,
                Why = selection
                    ? "it acts on the " + selectionOf + " selection at the time it runs"
                    : "its targets come from step(s) " + string.Join(", ", unknown) + ", which the dry run could not run, so they are known only when it runs",
            };
        // A non-destructive step on the selection is covered by the selection and is not compared
        // later.
        if (selection)
            return baseline with { Cover = CoverSelection, Why = "it acts on the " + selectionOf + " selection at the time it runs" };
        // Otherwise the arguments cover the step: by references when some target comes from a
        // writing step, and by its literal arguments when none does.
        return baseline with { Cover = made.Count > 0 ? CoverReferences : CoverArguments };
    }

    /// <summary>Whether a model step acts on the selection; the export tool decides by its kind, guids and scope.</summary>
    public static bool ModelSelectionUse(PlanToolInfo tool, IReadOnlyDictionary<string, JsonElement> args)
    {
        // A literal argument text, trimmed; null when missing or not a string.
        string? ArgText(string name) =>
            args.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() : null;
        // True when the argument is present and not null.
        bool Given(string name) =>
            args.TryGetValue(name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

        // Every tool other than the export tool is judged by its parameter descriptions.
        if (tool.Name != "obdedor_export")
            return UsesSelection(tool, args);
        var kind = ArgText("kind");
        // With no literal kind, or a reference for kind, the export uses the selection only when
        // guids is not given.
        if (kind == null || kind.StartsWith("$", StringComparison.Ordinal))
            return !Given("guids");
        // plateDxf uses the selection unless guids is given or wholeModel is literally true.
        if (string.Equals(kind, "plateDxf", StringComparison.OrdinalIgnoreCase))
            return !Given("guids") && (!args.TryGetValue("wholeModel", out var wholeModel) || wholeModel.ValueKind != JsonValueKind.True);
        var scope = ArgText("scope");
        // Other kinds use the selection only when scope is given and is a text starting with
        // "selected", a reference, or a value that is not a text; a missing scope does not use it.
        return Given("scope")
            && (scope == null || scope.StartsWith("selected", StringComparison.OrdinalIgnoreCase) || scope.StartsWith("$", StringComparison.Ordinal));
    }

    /// <summary>What the user's yes covers for a step, as said in the plan's answer.</summary>
    public static string CoverNote(ApprovedStep baseline, bool drawingPlan)
    {
        // The note follows the cover chosen by the baseline builders.
        switch (baseline.Cover)
        {
            case CoverReferences:
                // Example: Made [s1, s2] and Count 3 give "as written: its targets come from
                // step(s) s1, s2 (what the plan makes) and 3 object(s) given by id; the references
                // must stay the same.".
                return "as written: its targets come from step(s) " + string.Join(", ", baseline.Made) + " (what the plan makes)"
                    + (baseline.Count > 0 ? string.Format(CultureInfo.InvariantCulture, " and {0} object(s) given by id", baseline.Count) : string.Empty)
                    + "; the references must stay the same.";
            case CoverArguments:
                return baseline.Count > 0
                    ? string.Format(CultureInfo.InvariantCulture, "as written: the {0} object(s) its arguments give by id.", baseline.Count)
                    : "as written: what its arguments name.";
            case CoverOwnConfirm:
                // The step's Why is put into the text, followed by what the user can do instead.
                return "NOT covered: " + baseline.Why + ". It runs without confirm=true, so a confirmation of its own, which cannot be asked inside a plan, refuses it and stops the plan. Give its objects as explicit ids (or references to earlier steps), or run it outside the plan.";
            case CoverSelection:
                // A selection-covered step's Why opens the note.
                return baseline.Why + "; it does not change or delete what is there, so it is not compared.";
            default:
                // The default is the dry-run cover, which compares the real run with what the dry
                // run showed.
                if (drawingPlan)
                    return "as its dry run shows: arguments, and the objects it names again when the real run has opened the drawing.";
                return baseline.Selection
                    ? "as its dry run shows: arguments, and the Tekla selection again just before it runs."
                    : "as its dry run shows: its arguments.";
        }
    }

    /// <summary>
    /// Compares the exact canonical texts, so any difference, even a value from a read step used in
    /// a reference, refuses the step.
    /// </summary>
    public static string? AsWrittenProblem(ApprovedStep approved, string argsNow)
    {
        if (!string.Equals(argsNow, approved.Args, StringComparison.Ordinal))
            return "its arguments are not the ones the dry run behind the question checked (as written, references to earlier steps compared as expressions; a read step it uses gave other values). The user's yes was for those, so this step was not run. Run the plan again to be asked about what it acts on now.";
        return null;
    }

    public static string? RecheckProblem(ApprovedStep approved, string status, string fingerprintNow, int countNow)
    {
        // Only steps covered by their own dry run, not checked as written and not acting on the
        // selection, are rechecked.
        if (approved.Cover != CoverDryRun || approved.AsWritten || approved.Selection)
            return null;
        // Any status other than dry-run on the recheck refuses the step and names that status.
        if (status != "dry-run")
            return "its dry run, run again right after the plan opened the drawing, " + status + ", so the drawing is not what the dry run behind the question saw. The user's yes was for what the dry run showed, so this step was not run and the plan stops (the drawing is closed without saving). Run the plan again to be asked about the drawing as it is now.";
        // Both the id fingerprint and the object count must match: 4 objects then and 5 now
        // refuses.
        if (!string.Equals(fingerprintNow, approved.Fingerprint, StringComparison.Ordinal) || countNow != approved.Count)
            return string.Format(CultureInfo.InvariantCulture,
                    "the drawing changed since the dry run behind the question: run again right after the plan opened the drawing, its dry run acts on {0} object(s) now, {1} then.",
                    countNow, approved.Count)
                + " The user's yes was for what the dry run showed, so this step was not run and the plan stops (the drawing is closed without saving). Run the plan again to be asked about the drawing as it is now.";
        return null;
    }

    /// <summary>
    /// The refusal text names the step and why its targets were not covered, then appends the
    /// tool's own message.
    /// </summary>
    public static string OwnConfirmRefusal(PlanStep step, ApprovedStep approved, string? toolMessage) =>
        "step " + step.Label + " is not covered by the yes to the plan: " + approved.Why
        + ", so it ran without confirm=true, and the confirmation of its own it then needs cannot be asked inside a plan. Give its objects as explicit ids (or references to earlier steps) so the plan question can name them, or run this step on its own outside the plan. Its refusal: "
        + (toolMessage ?? "(no message)");

    /// <summary>
    /// The resolved arguments must match first; only then is the selection fingerprint compared.
    /// </summary>
    public static string? ApprovalProblem(ApprovedStep approved, IReadOnlyDictionary<string, JsonElement> args, string? fingerprintNow, int? countNow)
    {
        // The canonical text of the arguments now is compared with the approved one.
        if (!string.Equals(TargetArgsText(args), approved.Args, StringComparison.Ordinal))
            return "its arguments resolved to something else than in the dry run behind the question (a reference to an earlier step's answer gave other values). The user's yes was for what the dry run showed, so this step was not run. Run the plan again to be asked about what it acts on now (give the objects as ids, not the Tekla selection, to keep them fixed).";
        // A null fingerprint skips the selection comparison; a null countNow is shown as 0 in the
        // message.
        if (fingerprintNow != null && !string.Equals(fingerprintNow, approved.Fingerprint, StringComparison.Ordinal))
            return string.Format(CultureInfo.InvariantCulture,
                    "it acts on the Tekla selection, which changed since the dry run behind the question ({0} object(s) then, {1} now).",
                    approved.Count, countNow.GetValueOrDefault())
                + " The user's yes was for what the dry run showed, so this step was not run. Run the plan again to be asked about what it acts on now (give the objects as ids, not the Tekla selection, to keep them fixed).";
        return null;
    }

    /// <summary>
    /// Without baselines the question has no acts-on part.
    /// </summary>
    public static string Question(IReadOnlyList<PlanStep> steps, int ranAsDryRun, int schemaOnly, bool commit, string? firstPlanned) =>
        Question(steps, ranAsDryRun, schemaOnly, commit, firstPlanned, null);

    /// <summary>
    /// The core question is followed by the targets of the destructive steps.
    /// </summary>
    public static string Question(IReadOnlyList<PlanStep> steps, int ranAsDryRun, int schemaOnly, bool commit, string? firstPlanned,
        IReadOnlyDictionary<string, ApprovedStep>? approved) =>
        QuestionCore(steps, ranAsDryRun, schemaOnly, commit, firstPlanned) + ActsOn(steps, approved);

    /// <summary>What the plan's destructive steps act on, and which of them the user's yes does not cover.</summary>
    public static string ActsOn(IReadOnlyList<PlanStep> steps, IReadOnlyDictionary<string, ApprovedStep>? approved)
    {
        // Without baselines there is nothing to list.
        if (approved == null)
            return string.Empty;
        var actsOn = new List<string>();
        var notCovered = new List<string>();
        // Only destructive writing steps that have a baseline are listed.
        foreach (var step in steps.Where(s => s.Writes && s.Tool.Destructive && approved.ContainsKey(s.Id)))
        {
            var baseline = approved[step.Id];
            // A selection cover adds nothing, and an arguments cover adds a line only when some
            // objects are given by id.
            switch (baseline.Cover)
            {
                case CoverOwnConfirm:
                    notCovered.Add(step.Label);
                    break;
                case CoverReferences:
                    // Example: "s4 what step(s) s1, s2 make and 2 object(s) given by id".
                    actsOn.Add(string.Format(CultureInfo.InvariantCulture, "{0} what step(s) {1} make{2}", step.Label, string.Join(", ", baseline.Made),
                        baseline.Count > 0 ? string.Format(CultureInfo.InvariantCulture, " and {0} object(s) given by id", baseline.Count) : string.Empty));
                    break;
                case CoverArguments:
                    if (baseline.Count > 0)
                        actsOn.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} object(s) given by id", step.Label, baseline.Count));
                    break;
                case CoverSelection:
                    break;
                default:
                    // Example: "s3 12 object(s) from the Tekla selection".
                    actsOn.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} object(s){2}", step.Label, baseline.Count,
                        baseline.Selection ? " from the Tekla selection" : string.Empty));
                    break;
            }
        }
        var text = new StringBuilder();
        if (actsOn.Count > 0)
            text.Append(" Acts on: ").Append(ConfirmedByUser.Sample(actsOn, 8)).Append('.');
        if (notCovered.Count > 0)
            text.Append(" Not covered by this yes: ").Append(ConfirmedByUser.Sample(notCovered, 8))
                .Append(" (they act on the selection or on objects known only when they run; each asks its own confirmation, which a plan cannot ask, so it may be refused and stop the plan).");
        return text.ToString();
    }

    private static string QuestionCore(IReadOnlyList<PlanStep> steps, int ranAsDryRun, int schemaOnly, bool commit, string? firstPlanned)
    {
        // The writing steps are counted and named, up to eight of them.
        var writing = steps.Where(s => s.Writes).ToList();
        var question = new StringBuilder();
        // Example: "Run this plan of 5 step(s) on the model, 3 of them writing: ".
        question.Append(string.Format(CultureInfo.InvariantCulture, "Run this plan of {0} step(s) on the model, {1} of them writing: ", steps.Count, writing.Count));
        question.Append(ConfirmedByUser.Sample(writing.Select(s => s.Label).ToList(), 8));
        question.Append(commit ? ", then commit once" : ", left uncommitted");
        question.Append("? Dry run: ");
        question.Append(string.Format(CultureInfo.InvariantCulture, "{0} step(s) checked by their own dry run", ranAsDryRun));
        // The schema-only count is mentioned only when it is above zero.
        if (schemaOnly > 0)
            question.Append(string.Format(CultureInfo.InvariantCulture, ", {0} checked by schema only (they need ids made by earlier steps or have no dry run)", schemaOnly));
        question.Append('.');
        // The first planned step is added only when it is given and not blank.
        if (!string.IsNullOrWhiteSpace(firstPlanned))
            question.Append(" First: ").Append(firstPlanned).Append('.');
        return question.ToString();
    }

    /// <summary>What a step was approved on: its canonical arguments, whether it uses the selection, its object count and id fingerprint, and what covers it.</summary>
    public sealed record ApprovedStep(string Args, bool Selection, int Count, string Fingerprint)
    {
        /// <summary>
        /// The default cover is the step's own dry run.
        /// </summary>
        public string Cover { get; init; } = CoverDryRun;
        /// <summary>
        /// True for baselines taken from arguments as written, as SchemaOnlyBaseline makes;
        /// RecheckProblem skips these.
        /// </summary>
        public bool AsWritten { get; init; }
        /// <summary>
        /// Steps whose outputs the plan makes, named in the cover note and in the question.
        /// </summary>
        public IReadOnlyList<string> Made { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Dependencies whose values were known when the baseline was made.
        /// </summary>
        public IReadOnlyList<string> Resolved { get; init; } = Array.Empty<string>();
        /// <summary>
        /// The reason put into the note and refusal texts when the yes does not cover the step, or
        /// when it acts on the selection.
        /// </summary>
        public string? Why { get; init; }
    }

    /// <summary>The baselines a plan's question was answered on, and the steps rechecked since.</summary>
    internal sealed class PlanApproval
    {
        /// <summary>
        /// Set and read by callers; nothing in this class reads it.
        /// </summary>
        public bool Filled { get; set; }
        /// <summary>
        /// Baselines keyed by step id, compared ordinally.
        /// </summary>
        public Dictionary<string, ApprovedStep> Steps { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Entries keyed by step id, compared ordinally.
        /// </summary>
        public Dictionary<string, string> Rechecked { get; } = new(StringComparer.Ordinal);
    }
}
