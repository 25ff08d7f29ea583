/*
 * Runs a list of tool calls as one MCP call, as a dry run, a real run or a trial, either on the
 * model or on one drawing. RunPlan hands RunCore to the question wrapper. RunCore checks options
 * and steps, then sends drawing plans to RunDrawingPlan and model plans to RunHeld. Before either
 * does a real write without a yes, it dry-runs the plan and turns a clean result into a question.
 * RunSteps is the loop both share: it resolves references against earlier Outcome records and
 * calls each tool. Afterwards, created ids drive rollback, commit, undo history and resume, and
 * Result packs the answer within a size cap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Marks the class for the MCP server's tool discovery. Its one tool method is RunPlan, and every
/// other member serves it. The injected services are kept in readonly fields that are never
/// replaced after construction.
/// </summary>
[McpServerToolType]
public sealed class PlanTools
{
    /// <summary>
    /// Finds tools by name, with the group each belongs to, for Lookup and for the delete tool that
    /// Rollback needs.
    /// </summary>
    private readonly ToolGroupRegistry _registry;
    private readonly TeklaModelService _modelService;
    /// <summary>
    /// Its CanAsk decides whether a run without confirm=true is refused up front or turned into a
    /// question through a dry run.
    /// </summary>
    private readonly UserQuestions _questions;
    private readonly ViewAutoFit _viewAutoFit;
    private readonly ActivityJournal _journal;
    private readonly ConnectionLibrarySettings _librarySettings;
    /// <summary>
    /// Its HoldForFlow scope is held around every pass of steps. Model plans pass heavyOnly to it;
    /// drawing plans always pass false.
    /// </summary>
    private readonly TeklaGate _gate;
    private readonly SavedToolService _savedTools;
    /// <summary>
    /// Used for the open, still-open and end checks of drawing plans. Every use goes through its
    /// Execute, with a label that names the check.
    /// </summary>
    private readonly TeklaDrawingService _drawingService;
    private readonly ILogger<PlanTools> _logger;

    public PlanTools(
        ToolGroupRegistry registry,
        TeklaModelService modelService,
        UserQuestions questions,
        ViewAutoFit viewAutoFit,
        ActivityJournal journal,
        ConnectionLibrarySettings librarySettings,
        TeklaGate gate,
        SavedToolService savedTools,
        TeklaDrawingService drawingService,
        ILogger<PlanTools> logger)
    {
        _registry = registry;
        _modelService = modelService;
        _questions = questions;
        _viewAutoFit = viewAutoFit;
        _journal = journal;
        _librarySettings = librarySettings;
        _gate = gate;
        _savedTools = savedTools;
        _drawingService = drawingService;
        _logger = logger;
    }

    /// <summary>
    /// The tool's public name. It also labels log lines and model visits, and RunCore compares it
    /// with the current call record to tell a direct call from one made through another tool.
    /// </summary>
    public const string ToolName = "obdedor_run_plan";
    /// <summary>
    /// Key under which ConfirmedByUser remembers a yes. Covers is asked with this key and the
    /// number of writing steps.
    /// </summary>
    private const string ConfirmKind = "runPlan";
    private const string ConfirmRefusal = "Refused: mode=run needs confirm=true - the plan's steps change the model. Run it with mode=dryRun first and show the user the result.";
    private const string DrawingConfirmRefusal = "Refused: mode=run needs confirm=true - the plan changes the drawing. Run it with mode=dryRun first and show the user the result.";
    /// <summary>
    /// Per-step cap on the ids listed in the answer; the full count is still given in the step's id
    /// count.
    /// </summary>
    private const int MaxListedIds = 50;
    /// <summary>
    /// Cap on the created ids listed in the answer. The rollback and the resume point always work
    /// with the full list.
    /// </summary>
    private const int MaxListedCreated = 200;
    // Deletes per rollback call: small enough that one COM call stays short,
    // big enough that a hundred-column plan is a handful of calls
    private const int RollbackChunk = 500;
    /// <summary>
    /// When verbose is off, a failing step's result longer than this is replaced in the answer by
    /// PlanSteps.FailedItemsDigest.
    /// </summary>
    private const int MaxFailedResultChars = 4000;
    // ids checked against the model when a model run answers a resumeFrom call: enough for
    // any plan of 100 steps
    private const int MaxResumeChecks = 2000;

    /// <summary>
    /// The hints tell clients the tool may write and destroy, is not safe to repeat, and reaches
    /// outside the server. The description is what a client reads about modes, references and
    /// limits.
    /// </summary>
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = true)]
    [Description("Runs several tool calls as ONE plan: steps [{id, tool, args}] in order, each through the handler and checks of its tool " +
                 "(as obdedor_call_tool; any tool, loaded or not). The args of a later step may use the result of an earlier one: " +
                 "$plate.ids (every id it made or returned: a list, spliced into a list), $plate.ids[0] (one; [-1] the last) or " +
                 "$plate.result.joints[0].boltGroupGuid (any value of its JSON; [*] every item). A reference to a later step or to " +
                 "nothing is refused before that step runs. mode=dryRun (default): every step is checked; read-only steps run, " +
                 "write steps run as their own dry run, steps needing ids from a dry run are checked by schema only. mode=run needs " +
                 "confirm=true (a client that can ask gets ONE question, from a dry run): every step runs uncommitted, then ONE commit at the end with commit=true. " +
                 "onError=stop (default) stops at the first refused or failed step and commits nothing (rollbackCreated=true deletes " +
                 "what the plan created); continue runs the rest. mode=trial runs every step for real (no question; creating and " +
                 "selection steps only), then deletes what they made and commits nothing. After a stop without rollback, resumeFrom " +
                 "(named in the answer) runs the same plan from the stopped step, earlier ids kept. With drawing: a drawing plan. " +
                 "Not in a plan: picks, numbering, macros, obdedor_commit_changes, obdedor_call_tool. Max 100 steps.")]
    public async Task<CallToolResult> RunPlan(
        RequestContext<CallToolRequestParams> context,
        [Description("Steps in order: {id (for references; default s1, s2, ...), tool, args}. " +
                     "dryRun, commit, commitMessage and confirm are set by the plan, not in args.")] IReadOnlyList<PlanStepDto> steps,
        [Description("Optional {toolName: {arg: value}} merged under every step of that tool (args of the step win), " +
                     "e.g. {obdedor_create_weld: {sizeAbove: 6}}.")] JsonElement? defaults = null,
        [Description("dryRun (default), run or trial.")] string mode = "dryRun",
        [Description("Needed for mode=run unless the client can ask.")] bool confirm = false,
        [Description("Commit at the end (one undo step). Only when no step stopped the plan.")] bool commit = false,
        [Description("Commit message (with commit=true).")] string? commitMessage = null,
        [Description("stop or continue (a step needing a failed one is skipped).")] string onError = "stop",
        [Description("Run mode, onError=stop: on a stop, delete what the steps created (uncommitted).")] bool rollbackCreated = false,
        [Description("The full result of every step (a refused or failed one always has it), not only status, ids, message, warnings.")] bool verbose = false,
        [Description("Time budget in seconds (10-3600); steps not started by then are not run, as a stop. Default 300.")] int maxSeconds = 300,
        [Description("Result size cap (2000-200000); steps past it keep only their status. Default 30000.")] int maxChars = 30000,
        [Description("runId/stepId from a stopped run answer: runs the same plan from that step; earlier steps are not run again, their ids stay referable.")] string? resumeFrom = null,
        [Description("Drawing handle: a drawing plan. Steps: drawing tools (given this drawingHandle), read-only tools, obdedor_select_objects. " +
                     "A real run needs no drawing open; the plan opens it. At the end commit=true saves and closes it, false leaves it " +
                     "open unsaved; a stop or trial closes it WITHOUT saving.")] string? drawing = null,
        CancellationToken cancellationToken = default)
    {
        // Created once per call, outside the delegate, so every invocation of RunCore sees this
        // same approval. The dry run that raises the question fills it, and the approved real run
        // is refused unless it was filled.
        PlanSteps.PlanApproval approval = new();
        // RunCore signals a needed yes by throwing an McpException that wraps a
        // ConfirmRequiredException. That throw leaves the delegate given here to
        // ConfirmQuestion.RunAsync, together with the question service.
        return await ConfirmQuestion.RunAsync(_questions, _logger, ToolName, () => RunCore(
            context, steps, defaults, mode, confirm, commit, commitMessage, onError, rollbackCreated,
            verbose, maxSeconds, maxChars, resumeFrom, drawing, approval, cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the arguments and builds the plan, picks the run identity and step prefix, then
    /// routes the call. Drawing plans go to RunDrawingPlan. A model plan that writes without a yes
    /// goes through a question-raising dry run; otherwise it goes to RunHeld under the gate.
    /// </summary>
    private async Task<CallToolResult> RunCore(
        RequestContext<CallToolRequestParams> context,
        IReadOnlyList<PlanStepDto> steps,
        JsonElement? defaults,
        string mode,
        bool confirm,
        bool commit,
        string? commitMessage,
        string onError,
        bool rollbackCreated,
        bool verbose,
        int maxSeconds,
        int maxChars,
        string? resumeFrom,
        string? drawing,
        PlanSteps.PlanApproval approval,
        CancellationToken cancellationToken)
    {
        // Filled by Lookup while Validate reads the steps, keyed by protocol name. RunSteps and
        // ApprovalCheck index it by step.Tool.Name, so every step's tool must have passed through
        // Lookup first.
        Dictionary<string, McpServerTool> tools = new(StringComparer.Ordinal);
        (List<PlanStep> plan, Options options, PlanResumePoint? resume, int firstIndex, ParsedDrawingHandle? drawingHandle) = OutputToolRunner.Run(_logger, ToolName, () =>
        {
            // The drawing handle is read first, so an empty or malformed handle, or an option a
            // drawing plan refuses, is reported before mode and steps are checked.
            ParsedDrawingHandle? drawingHandle = ParseDrawing(drawing, rollbackCreated, resumeFrom);
            // A bad mode, onError value, range or option combination throws here, inside
            // OutputToolRunner.Run, before any step is looked at.
            Options options = ParseOptions(mode, confirm, commit, commitMessage, onError, rollbackCreated, verbose, maxSeconds, maxChars, resumeFrom);
            // Validate reads the raw steps with defaults merged and looks each tool up through
            // Lookup; the boolean says whether this is a drawing plan. The two PlanSteps wrappers
            // then pass over the validated list, the inner one learning what a saved tool writes
            // from SavedToolWrites.
            List<PlanStep> plan = PlanSteps.ReadOnlyActionSteps(PlanSteps.ReadOnlySavedToolSteps(
                PlanSteps.Validate(steps, defaults, name => Lookup(name, tools), drawingHandle != null),
                SavedToolWrites));
            // A drawing plan's steps are checked against the handle, and a drawing trial is
            // checked by the drawing rules instead of the model rules below.
            if (drawingHandle is ParsedDrawingHandle handle)
            {
                plan = DrawingPlanSteps.Check(plan, handle);
                if (options.Trial)
                {
                    string? problem = DrawingPlanSteps.TrialProblem(plan);
                    if (problem != null)
                        throw new ArgumentException(problem);
                }
            }
            else if (options.Trial)
            {
                // A model trial is refused up front when TrialProblem names a step the trial
                // cannot take.
                string? problem = PlanSteps.TrialProblem(plan);
                if (problem != null)
                    throw new ArgumentException(problem);
            }
            // Without resumeFrom the plan runs from index 0 with no earlier outcomes.
            PlanResumePoint? resume = null;
            int firstIndex = 0;
            if (options.ResumeFrom is not null)
                (resume, firstIndex) = PlanResume.Match(options.ResumeFrom, plan, DateTime.UtcNow);
            // Only steps from firstIndex on are counted: with 10 steps resumed at index 6, where 2
            // of steps 6 to 9 write, writes is 2.
            int writes = plan.Skip(firstIndex).Count(s => s.Writes);
            // Refused here only when nothing can give a yes: no confirm=true, no earlier yes
            // covering this many writes, and a client that cannot be asked. When the client can
            // ask, the dry run further down becomes the question instead.
            if (!options.DryRun && !options.Trial && writes > 0 && !options.Confirm && !ConfirmedByUser.Covers(ConfirmKind, writes) && !_questions.CanAsk)
                throw new ArgumentException(drawingHandle == null
                    ? ConfirmRefusal
                    : "Refused: mode=run needs confirm=true - the plan changes the drawing. Run it with mode=dryRun first and show the user the result.");
            return (plan, options, resume, firstIndex, drawingHandle);
        });
        // The journal record of the running call, if any. Without a ToolCallContext it is null,
        // and the dispatch ids of the steps start with "plan".
        ActivityRecord? callRecord = ToolCallContext.Current?.Call;
        string planCallId = callRecord?.Id ?? "plan";
        // A plan run through obdedor_call_tool has its call id already in the journal: the plan part of
        // an id recorded under that call is that call id, and reusing it would merge two runs
        string? runIdentity = callRecord != null && callRecord.Tool != ToolName && callRecord.Target != ToolName
            ? PlanHistory.NewRunId() : null;
        // Prefix of every step's dispatch id. A direct call with id c7 gives c7/s1, c7/s2 and so
        // on; a plan reached through another tool, with a new run id r9, gives c7/r9/s1.
        string stepPrefix = runIdentity == null ? planCallId : planCallId + "/" + runIdentity;
        // Progress is reported only when OwnsProgress says this call owns it. That is decided from
        // the record's tool and target and the context's tool name.
        options = options with { Progress = PlanSteps.OwnsProgress(callRecord?.Tool, callRecord?.Target, ToolCallContext.Current?.ToolName) };
        // Drawing plans take their own path and return from it, so the model rollback, history and
        // resume work below is never reached for them.
        if (drawingHandle is ParsedDrawingHandle handle)
            return await RunDrawingPlan(context, plan, tools, options, handle, stepPrefix, approval, cancellationToken).ConfigureAwait(false);
        // The steps this call really runs. Steps before firstIndex come from the resume point as
        // prior outcomes.
        List<PlanStep> toRun = plan.Skip(firstIndex).ToList();
        int writes = toRun.Count(s => s.Writes);
        // A trial counts as confirmed, and so does an earlier yes from the user that covers this
        // many writing steps.
        bool confirmed = options.Confirm || options.Trial || ConfirmedByUser.Covers(ConfirmKind, writes);
        // Each step kept by the resume point becomes an ok outcome for plan[i], pairing stored
        // step i with plan index i. References such as $plate.ids then resolve against the earlier
        // run's ids and results.
        List<Outcome> prior = resume == null ? new List<Outcome>()
            : resume.Steps.Select((s, i) => new Outcome(plan[i], "ok",
                "From run " + resume.Key + " (not run again).") { Ids = s.Ids.ToList(), Result = s.Result, ResultObject = s.ResultObject }).ToList();
        // heavyOnly is true only when ParallelCalls is enabled and every step to run is read-only
        // and outside the exclusive tool and group lists. One writing step makes it false. The
        // value goes to the gate.
        bool heavyOnly = ParallelCalls.Enabled
                         && toRun.All(s => !s.Writes
                                           && !ParallelCalls.ExclusiveReadTools.Contains(s.Tool.Name)
                                           && !ParallelCalls.ExclusiveGroups.Contains(s.Tool.Group));
        _logger.LogInformation("obdedor_run_plan: {Steps} step(s), {Writes} writing, mode {Mode}, onError {OnError}, commit={Commit}, confirmed={Confirmed}{Resume}.",
            toRun.Count, writes, ModeName(options), options.StopOnError ? "stop" : "continue", options.Commit, confirmed, resume == null ? string.Empty : ", resumed from " + resume.ResumeFrom);

        // A real run that writes with no yes yet: the whole plan is run as a dry run, and a clean
        // result becomes the client's question.
        if (!options.DryRun && !options.Trial && writes > 0 && !confirmed)
        {
            // mode=run changes the model: the user says yes to what was checked, not to a re-checked plan.
            // Dry run everything first; a clean dry run goes to the client's question (declined / cannot
            // ask -> stop), anything else is refused like before
            Options dryOptions = options with { DryRun = true };
            List<Outcome> dry;
            // The dry run is held under the gate with the same heavyOnly value the real run will
            // use.
            using (_gate.HoldForFlow(heavyOnly))
            {
                // Checked before the dry run as well, so no question is ever asked about a resume
                // whose earlier objects are gone.
                RequireResumeObjects(resume);
                (dry, _) = await RunSteps(context, plan, firstIndex, prior, tools, dryOptions, false, stepPrefix, cancellationToken).ConfigureAwait(false);
            }
            // Any step that would not run cleanly ends the call with the dry run's answer. No
            // question is asked and nothing is written.
            if (dry.Any(o => o.Status is "refused" or "failed" or "skipped" or "not-run"))
            {
                Outcome bad = dry.First(o => o.Status is "refused" or "failed" or "skipped" or "not-run");
                return Result(dry, dryOptions, null, null, null, null,
                    "Not run and nothing asked: in the dry run of the plan step " + bad.Step.Label + " " + bad.Status + " (see its message), so a real run would too. Nothing was changed.",
                    resumedFrom: resume?.ResumeFrom);
            }
            // Stores each write step's baseline from this dry run in the shared approval. The
            // approved real run later checks every write step against it.
            FillApproval(approval, dry);
            // The message of the first step checked by its own dry run, turned by PlannedText into
            // the planned-changes part of the question. It is null when no step ran its own dry
            // run.
            string? dryMessage = dry.FirstOrDefault(o => o.Status == "dry-run")?.Message;
            // The throw is how the question is raised. The exception carries the kind, the number
            // of writes, a title, and the question built from the steps, the dry-run and
            // schema-only counts, the commit switch and the approval.
            throw new McpException(ToolName + ": " + ConfirmRefusal, new ConfirmRequiredException(
                ConfirmRefusal, ConfirmKind, writes, title: "Run plan",
                question: PlanSteps.Question(toRun, dry.Count(o => o.Status == "dry-run"), dry.Count(o => o.Status == "schema-only"), options.Commit,
                    dryMessage == null ? null : ConnectionLibraryTools.PlannedText(dryMessage), approval.Steps)));
        }

        // mode=run that writes without confirm=true: a yes at the client's question, so the dry
        // run behind it must be there to check the real run's steps against
        bool approvedRun = !options.DryRun && !options.Trial && !options.Confirm && writes > 0;
        // A real write run without confirm=true can only get here after a yes. If the approval was
        // never filled by a dry run, the run is refused with the confirm text, thrown inside
        // OutputToolRunner.Run like the other up-front refusals.
        if (approvedRun && !approval.Filled)
            OutputToolRunner.Run<bool>(_logger, ToolName, () => { throw new ArgumentException(ConfirmRefusal); });
        // The gate is held for the whole real run, including commit, rollback, history and
        // building the answer, and is released when RunHeld returns.
        using (_gate.HoldForFlow(heavyOnly))
            return await RunHeld(context, plan, firstIndex, prior, resume, tools, options, writes, confirmed, stepPrefix,
                runIdentity ?? planCallId, approvedRun ? approval : null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the model steps as a dry run, a trial or a real run, then ends the run. A dry run only
    /// answers; a trial deletes what it made; a real run rolls back or commits, records history and
    /// may keep a resume point. The gate is already held by the caller.
    /// </summary>
    private async Task<CallToolResult> RunHeld(
        RequestContext<CallToolRequestParams> context,
        List<PlanStep> plan,
        int firstIndex,
        List<Outcome> prior,
        PlanResumePoint? resume,
        Dictionary<string, McpServerTool> tools,
        Options options,
        int writes,
        bool confirmed,
        string planCallId,
        string historyId,
        PlanSteps.PlanApproval? approval,
        CancellationToken cancellationToken)
    {
        // Before any write, the model is visited once so that MacroGuard can throw while a macro
        // runs. A dry run, or a plan without writes, skips this.
        if (!options.DryRun && writes > 0)
            OutputToolRunner.Run(_logger, ToolName, ExecuteMacroCheck);
        // a rollback or an edit by hand since the stop would make the commit of pending
        // objects too wide; check once before answering the earlier run with another one
        RequireResumeObjects(resume);
        // A real run or a trial claims the resume point with the current time; a dry run leaves it
        // free for the run that follows.
        if (resume != null && !options.DryRun)
            OutputToolRunner.Run(_logger, ToolName, () => { PlanResume.Claim(resume, DateTime.UtcNow); return true; });
        string? resumedFrom = resume?.ResumeFrom;

        (List<Outcome> outcomes, string? stopped) = await RunSteps(context, plan, firstIndex, prior, tools, options, confirmed, planCallId, cancellationToken, approval: approval).ConfigureAwait(false);

        // A dry run ends here with only the dry run message: no rollback, commit, history or
        // resume point.
        if (options.DryRun)
            return Result(outcomes, options, null, null, null, null, DryRunMessage(outcomes), resumedFrom: resumedFrom);

        // Ids the earlier run made, compared ignoring case, so that a rollback of this run never
        // deletes them.
        HashSet<string> priorIds = new(prior.SelectMany(p => p.Ids), StringComparer.OrdinalIgnoreCase);
        // Created ids come from ok steps and also from failed ones, since a failed step may have
        // made some of its items. A failed step's ids are read from its result object, because Ids
        // is only filled on ok. RollbackCandidates gets each step's tool, ids and invoked
        // arguments.
        List<string> created = PlanSteps.RollbackCandidates(outcomes
                .Where(o => o.Status is "ok" or "failed").Select(o => (o.Step.Tool.Name, PlanSteps.CreationIds(o.Step.Tool.Name, o.Status == "ok" ? o.Ids : PlanSteps.Ids(o.ResultObject), o.ResultObject), (IReadOnlyDictionary<string, JsonElement>)o.Invoked)))
            .Where(id => !priorIds.Contains(id))
            .ToList();
        // Ids that DeletedCutters reports from the steps' results and arguments are dropped from
        // the created list, so no rollback tries to delete them.
        HashSet<string> cutters = PlanSteps.DeletedCutters(outcomes
            .Where(o => o.Status is "ok" or "failed")
            .Select(o => (o.Step.Tool.Name, o.ResultObject, (IReadOnlyDictionary<string, JsonElement>)o.Invoked)));
        created = created.Where(id => !cutters.Contains(id)).ToList();

        // A trial always ends by deleting what it made. It runs under CancellationToken.None, so a
        // client cancel cannot leave trial objects behind.
        if (options.Trial)
            return await TrialEnd(context, outcomes, stopped, created, resume, options, planCallId, CancellationToken.None).ConfigureAwait(false);

        // True when a writing step ran for real, ok or failed. Refused, skipped and not-run steps
        // changed nothing.
        bool wrote = outcomes.Any(o => o.Status is "ok" or "failed" && o.Step.Writes);
        bool? committed = null;
        string? commitError = null;
        PlanRollbackDto? rolledBack = null;
        // A stopped run is never committed. It is rolled back only when rollbackCreated was given
        // and something was created.
        if(stopped != null)
        {
            // The rollback runs under CancellationToken.None, so once started it finishes even if
            // the client has cancelled.
            if (options.Rollback && created.Count > 0)
                rolledBack = await Rollback(context, created, SharedBolts(outcomes), planCallId, CancellationToken.None).ConfigureAwait(false);
        }
        else if (options.Commit)
        {
            // A resumed run commits even when its own steps wrote nothing, since the earlier run's
            // changes are still pending. With no commitMessage, the text names the step count,
            // e.g. "MCP: plan of 4 step(s)".
            if (wrote || resume != null)
                (committed, commitError) = Commit(string.IsNullOrWhiteSpace(options.CommitMessage)
                    ? "MCP: plan of " + plan.Count.ToString(CultureInfo.InvariantCulture) + " step(s)"
                    : options.CommitMessage.Trim());
        }

        // A resumed run counts as having written here too, since either case leaves pending
        // changes to speak of.
        string message = RunMessage(outcomes, stopped, options, wrote || resume != null, committed, commitError, created.Count, rolledBack);
        // In a real run a cancel does not throw; it shows up as a stop, and that stop is logged
        // here as a warning.
        if (stopped != null && cancellationToken.IsCancellationRequested)
            _logger.LogWarning("obdedor_run_plan: the client cancelled the plan; it ended as a stop: {Message}", message);
        // Names the earlier run, and says whether its pending changes went into this run's commit.
        if (resume != null)
            message += string.Format(CultureInfo.InvariantCulture,
                " Resumed run {0} at step '{1}': its {2} earlier step(s) were not run again{3}.",
                resume.Key, resume.StopStep, resume.Steps.Count,
                committed == true ? " and their pending changes were committed with this run" : string.Empty);
        (string? runId, string? historyError) = RecordHistory(context, historyId, outcomes, stopped, committed, commitError, rolledBack,
            committed != null ? (string.IsNullOrWhiteSpace(options.CommitMessage) ? "MCP: plan of " + plan.Count.ToString(CultureInfo.InvariantCulture) + " step(s)" : options.CommitMessage.Trim()) : options.CommitMessage);
        // The undo hint is added only when the history entry was written and returned a run id.
        if (runId != null)
            message = message + " Recorded for undo: obdedor_undo_plan(runId=\"" + runId + "\").";
        (string? resumePoint, string? resumeSentence) = KeepForResume(outcomes, stopped, options, rolledBack, created, prior, resume, runId, historyId);
        // Either the instruction for resuming, or the reason no resume point was kept.
        if (resumeSentence != null)
            message = message + " " + resumeSentence;

        _logger.LogInformation("obdedor_run_plan: {Message}", message);
        // The full created list goes in (Result caps it), together with the commit, rollback,
        // history and resume fields.
        CallToolResult answer = Result(outcomes, options, committed, commitError, created, rolledBack, message, runId, historyError, resumePoint, resumedFrom);
        // One notice at the end for a plan that built something, instead of one from every
        // building step; skipped when the plan stopped, since what was built then is not final.
        if (stopped == null)
        {
            // The last ok step of a building tool decides which tool and arguments the single
            // view-fit notice is based on.
            Outcome? building = outcomes.LastOrDefault(o => o.Status == "ok" && ViewAutoFit.BuildingTools.Contains(o.Step.Tool.Name));
            if (building != null)
            {
                // The targets of every building step, ok or failed, are gathered so that the one
                // notice covers all of them.
                List<string> targets = outcomes
                    .Where(o => o.Status is "ok" or "failed" && ViewAutoFit.BuildingTools.Contains(o.Step.Tool.Name))
                    .SelectMany(o => ViewAutoFit.TargetsOf(o.Step.Tool.Name, o.ResultObject)).ToList();
                // The answer is replaced by what ViewAutoFit returns; a plan with no ok building
                // step answers unchanged.
                answer = _viewAutoFit.After(building.Step.Tool.Name, building.Invoked, answer, targets);
            }
        }
        return answer;
    }

    /// <summary>
    /// Normalizes mode and onError (trimmed, any case) and refuses bad values and bad combinations.
    /// The returned Options carry every later switch, and Rollback is on both for rollbackCreated
    /// and for every trial.
    /// </summary>
    private static Options ParseOptions(string mode, bool confirm, bool commit, string? commitMessage, string onError,
        bool rollbackCreated, bool verbose, int maxSeconds, int maxChars, string? resumeFrom = null)
    {
        bool dryRun;
        bool trial;
        // Example: " Dry-Run " becomes "dry-run" and means a dry run. A null or blank mode also
        // means a dry run.
        switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "dryrun" or "dry-run" or "dry" or "": (dryRun, trial) = (true, false); break;
            case "run": (dryRun, trial) = (false, false); break;
            case "trial": (dryRun, trial) = (false, true); break;
            default: throw new ArgumentException("mode '" + mode + "' is not dryRun, run or trial.");
        }
        // A null or blank onError means stop.
        bool stopOnError = (onError ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "stop" or "" => true,
            "continue" => false,
            _ => throw new ArgumentException("onError '" + onError + "' is not stop or continue.")
        };
        // A trial deletes its own objects, so a commit would have nothing of the trial's to keep.
        if (trial && commit)
            throw new ArgumentException("commit=true does not go with mode=trial: a trial deletes what its steps made and commits nothing. Use mode=run to keep the result.");
        // Allowed for a trial, where Rollback is forced on anyway.
        if (rollbackCreated && !stopOnError && !trial)
            throw new ArgumentException("rollbackCreated works with onError=stop only: with continue the plan never stops, so there is nothing to roll back.");
        // null means no resume. An empty or blank string is refused rather than being read as
        // none.
        if (resumeFrom != null && string.IsNullOrWhiteSpace(resumeFrom))
            throw new ArgumentException("resumeFrom is empty: give \"<runId>/<stepId>\" from a stopped run's answer, or leave it out.");
        // Both ranges include their ends: 10 and 3600 seconds, and 2000 and 200000 characters, all
        // pass.
        if (maxSeconds < 10 || maxSeconds > 3600)
            throw new ArgumentException("maxSeconds must be between 10 and 3600.");
        if (maxChars < 2000 || maxChars > 200000)
            throw new ArgumentException("maxChars must be between 2000 and 200000.");
        // Parsed only to check its form. The value is kept as trimmed text and matched later by
        // PlanResume.Match.
        if (resumeFrom != null)
            PlanResume.Parse(resumeFrom);
        // The positional order matters: DryRun, StopOnError, Rollback, Commit, CommitMessage,
        // Verbose, MaxSeconds, MaxChars, Confirm, then Trial and ResumeFrom. Progress keeps its
        // default until RunCore sets it.
        return new Options(dryRun, stopOnError, rollbackCreated || trial, commit, commitMessage, verbose, maxSeconds, maxChars, confirm, trial, resumeFrom?.Trim());
    }

    /// <summary>
    /// The immutable switches of one call. Passes change them only through with, as when the dry
    /// run before a question copies them with DryRun set.
    /// </summary>
    private sealed record Options(bool DryRun, bool StopOnError, bool Rollback, bool Commit, string? CommitMessage, bool Verbose, int MaxSeconds, int MaxChars, bool Confirm,
        bool Trial = false, string? ResumeFrom = null, bool Progress = true);

    /// <summary>
    /// The mutable record of one step in one pass. Statuses used here are ok, dry-run, schema-only,
    /// refused, failed, skipped and not-run. RunSteps may rewrite status and message after the call
    /// returns, and references read Ids and Result from it.
    /// </summary>
    private sealed class Outcome
    {
        public Outcome(PlanStep step, string status, string? message)
        {
            Step = step;
            Status = status;
            Message = message;
            Ids = new List<string>();
            Notes = Array.Empty<string>();
        }

        public PlanStep Step { get; }
        /// <summary>
        /// Set after construction when a dry run turns ok into dry-run, or when a deadline or
        /// drawing check turns a step into failed.
        /// </summary>
        public string Status { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Filled only for an ok call. A dry-run outcome gets an empty list, so later steps never
        /// reference ids that a dry run reported.
        /// </summary>
        public List<string> Ids { get; set; }
        /// <summary>
        /// Result is what references walk. ResultObject is the object form read for a failed step's
        /// ids, warnings, verification, baselines and the full result in the answer.
        /// </summary>
        public JsonNode? Result { get; set; }
        public JsonObject? ResultObject { get; set; }
        public long Ms { get; set; }
        /// <summary>
        /// The arguments the tool was actually called with, after references, aliases, defaults and
        /// the plan's dryRun and confirm. Rollback candidates, history and the view-fit notice read
        /// them.
        /// </summary>
        public Dictionary<string, JsonElement>? Invoked { get; set; }
        public IReadOnlyList<string> Notes { get; set; }
        /// <summary>
        /// The change collector of a real model step, handed on to the history entry. It is null in
        /// dry runs, trials and drawing plans.
        /// </summary>
        public HistoryCapture.Collector? Captured { get; set; }
        public WriteVerificationDto? Verification { get; set; }
        /// <summary>
        /// Set from the dispatch result when the tool refused because it needs a confirmation of
        /// its own.
        /// </summary>
        public bool NeedsConfirm { get; set; }
        /// <summary>
        /// What a write step's dry run showed it would act on, as stored into the approval. It also
        /// decides whether a cover note goes into the answer.
        /// </summary>
        public PlanSteps.ApprovedStep? Baseline { get; set; }
    }

    /// <summary>
    /// Trial is checked before DryRun, so a trial always reads as trial.
    /// </summary>
    private static string ModeName(Options options) => options.Trial ? "trial" : options.DryRun ? "dryRun" : "run";

    // What a saved tool writes, by name and scope; unknown or broken -> default (null), and
    // the run itself reports the problem on the step
    private bool? SavedToolWrites(string name, string? scope)
    {
        // RequireName and NormalizeScope may throw on a bad name or scope, and those throws end in
        // the catch too. When the tool is found, its Definition.Writes is the answer.
        try
        {
            return _savedTools.Find(SavedToolService.RequireName(name), SavedToolService.NormalizeScope(scope, allowAll: false), ToolName, out _)?.Definition.Writes;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves a step's tool name either to its schema and hints or to a refusal text. It tries a
    /// registered tool, then a retired name with its own refusal. Otherwise it says no such tool,
    /// with the closest names or a pointer to obdedor_find_tools.
    /// </summary>
    private (PlanToolInfo? Info, string? Refusal) Lookup(string name, Dictionary<string, McpServerTool> tools)
    {
        if (_registry.TryGetTool(name, out McpServerTool? tool, out string? group, out bool loaded))
        {
            // Recorded under the protocol name, which is the key RunSteps uses to look the tool up
            // later.
            tools[tool.ProtocolTool.Name] = tool;
            // ReadOnly only when the annotation says so, so a tool without annotations counts as
            // writing.
            PlanToolInfo info = new(tool.ProtocolTool.Name, tool.ProtocolTool.InputSchema, tool.ProtocolTool.Annotations?.ReadOnlyHint == true, group)
            {
                // unknown stays destructive: the common case needs no annotations
                Destructive = tool.ProtocolTool.Annotations?.DestructiveHint != false
            };
            return (info, null);
        }

        if (RetiredTools.TryGet(name, out RetiredTools.Entry? retired))
            return (null, RetiredTools.Refusal(name, retired));

        // Close names are picked from all registered tool names. With none close, the refusal
        // points to the finder tool.
        IReadOnlyList<string> close = SemanticSearchTools.Closest(name, _registry.AllToolNames());
        return (null, "no tool named '" + name + "'." +
            (close.Count > 0 ? " Did you mean: " + string.Join(", ", close) + "?" : " Find it with obdedor_find_tools."));
    }

    // Every step in order: references resolved against earlier outcomes, each checked call passed
    // through the target's handler and checks. Stops at the first refusal/failure when asked to.
    private async Task<(List<Outcome> Outcomes, string? Stopped)> RunSteps(
        RequestContext<CallToolRequestParams> context,
        List<PlanStep> plan,
        int start,
        IReadOnlyList<Outcome> prior,
        Dictionary<string, McpServerTool> tools,
        Options options,
        bool confirmed,
        string planCallId,
        CancellationToken cancellationToken,
        Func<PlanStep, string?>? drawingCheck = null,
        PlanSteps.PlanApproval? approval = null)
    {
        // Only drawing passes give a drawing check, so its presence marks a drawing plan.
        bool drawingPlan = drawingCheck != null;
        List<Outcome> outcomes = new();
        // byId maps step id to outcome for references; statusById maps step id to status for
        // dependency and dry-run checks. Both compare ids ordinally, so case matters.
        Dictionary<string, Outcome> byId = new(StringComparer.Ordinal);
        Dictionary<string, string> statusById = new(StringComparer.Ordinal);
        // Every outcome of this pass goes through Add, which keeps the list and both maps in step.
        void Add(Outcome outcome)
        {
            outcomes.Add(outcome);
            byId[outcome.Step.Id] = outcome;
            statusById[outcome.Step.Id] = outcome.Status;
        }
        // Prior outcomes feed the maps but not the list. Their steps resolve as references, yet
        // stay out of this call's answer and counts.
        foreach (Outcome outcome in prior)
        {
            byId[outcome.Step.Id] = outcome;
            statusById[outcome.Step.Id] = outcome.Status;
        }

        Stopwatch clock = Stopwatch.StartNew();
        string? stopped = null;
        // The index runs over the full plan from start, so progress and labels use positions in
        // the whole plan.
        for (int i = start; i < plan.Count; i++)
        {
            PlanStep step = plan[i];
            // Once the plan has stopped, every later step is recorded as not-run with the stop
            // reason, so the answer still lists each step.
            if (stopped != null)
            {
                Add(new Outcome(step, "not-run", "Not run: " + stopped));
                continue;
            }
            // In a dry run a cancel throws and ends the call. In a real run it records a stop
            // instead, so what already ran still reaches rollback, history and the answer.
            if (options.DryRun)
                cancellationToken.ThrowIfCancellationRequested();
            else if (cancellationToken.IsCancellationRequested)
            {
                stopped = "the client cancelled the call before step '" + step.Id + "'.";
                Add(new Outcome(step, "not-run", "Not run: " + stopped));
                continue;
            }
            // Checked before each step. A step that has already started is held to the budget by
            // its own deadline further down.
            if (clock.Elapsed.TotalSeconds > options.MaxSeconds)
            {
                stopped = "the time budget (maxSeconds=" + options.MaxSeconds.ToString(CultureInfo.InvariantCulture) + ") ran out before step '" + step.Id + "'.";
                Add(new Outcome(step, "not-run", "Not run: " + stopped));
                continue;
            }
            // Example: a plan of 10 steps resumed at start 3, at i=5, reports 2 of 7 with the text
            // "step 6/10: ..." and the step's label.
            if (options.Progress)
                ToolProgress.Report(i - start, (double)(plan.Count - start), string.Format(CultureInfo.InvariantCulture,
                    "{0}step {1}/{2}: {3}", options.DryRun ? "dry run, " : options.Trial ? "trial, " : string.Empty, i + 1, plan.Count, step.Label));

            string runAs;
            string? problem;
            // In a dry run, PlanSteps.DryRunMode decides from the step and the statuses so far how
            // it is checked: run, its own dry run, schema only, or skipped with a reason.
            if (options.DryRun)
                (runAs, problem) = PlanSteps.DryRunMode(step, statusById);
            else
            {
                // In a real run every dependency must have ended ok, or the step is skipped.
                // Example: step b needs a and a failed, so b is skipped with "step 'a' it needs
                // failed."; if a has no entry at all, the text says it did not run.
                string? needed = step.DependsOn.FirstOrDefault(d => !statusById.TryGetValue(d, out string? s) || s != "ok");
                if (needed != null)
                {
                    string why = "step '" + needed + "' it needs " + (statusById.TryGetValue(needed, out string? status) ? status : "did not run") + ".";
                    problem = why;
                    runAs = "skipped";
                }
                else
                {
                    runAs = "run";
                    problem = null;
                }
            }

            // Neither status calls the tool. Only a skipped step's message gets the "Not run: "
            // prefix.
            if (runAs == "skipped" || runAs == "schema-only")
            {
                Outcome skipped = new(step, runAs, (runAs == "skipped" ? "Not run: " : string.Empty) + problem)
                {
                    Notes = step.AliasNotes
                };
                // A write step checked by schema only still gets a baseline, built from the plan
                // and the statuses so far, so the approval has an entry for it.
                if (runAs == "schema-only" && step.Writes)
                    skipped.Baseline = PlanSteps.SchemaOnlyBaseline(step, plan, statusById,
                        r => LookupIn(byId, r), drawingPlan);
                Add(skipped);
                continue;
            }

            List<string> problems = new();
            // References are replaced by values from earlier outcomes through byId. A reference
            // that gives nothing adds to problems instead of throwing.
            Dictionary<string, JsonElement> resolved = PlanSteps.Resolve(step,
                r => PlanSteps.Lookup(r, byId[r.Step].Ids, byId[r.Step].Result), problems);
            // argument aliases to the names of the tool's schema; a collision refuses the step
            if (problems.Count == 0)
            {
                // Runs only when every reference resolved. ToolArgumentAliases maps the step's
                // argument names onto the schema, and a refusal from it refuses the step.
                ToolArgumentAliases.Outcome mapped = ToolArgumentAliases.Apply(step.Tool.Name, step.Tool.InputSchema, resolved);
                if (mapped?.Refusal is string refusal)
                    problems.Add(refusal);
            }
            // The default reason for a stop when the problems come from references or aliases; the
            // checks below put in their own reason.
            string stopWhy = "a reference gave nothing";
            // An excluded action hidden behind a reference can only be seen now that the arguments
            // are resolved.
            if (problems.Count == 0 && ExcludedAfterResolve(step, resolved, drawingPlan) is string excluded)
            {
                problems.Add(excluded);
                stopWhy = "its action, given as a reference, is not allowed in a plan";
            }
            PlanSteps.ApprovedStep? approved = null;
            // Only in an approved real run, and in this order: each write step must have a
            // baseline from the dry run behind the yes, must not have drifted in the drawing
            // recheck, and must still act on the same things.
            if (problems.Count == 0 && !options.DryRun && step.Writes && approval != null)
            {
                // One yes covers one dry run; a step added or changed after that dry run ran has
                // nothing behind it that was checked, however clean the rest of the plan was
                if (!approval.Steps.TryGetValue(step.Id, out approved))
                {
                    problems.Add("it was not in the dry run behind the question, so the user's yes does not cover it. Run the plan again to be asked about it.");
                    stopWhy = "the dry run the user said yes to did not cover it";
                }
                else if (approval.Rechecked.TryGetValue(step.Id, out string? drift))
                {
                    problems.Add(drift);
                    stopWhy = "what it acts on changed since the dry run the user said yes to";
                }
                else if (await ApprovalCheck(context, tools[step.Tool.Name], step, resolved, approved, planCallId, byId).ConfigureAwait(false) is string mismatch)
                {
                    problems.Add(mismatch);
                    stopWhy = "what it acts on changed since the dry run the user said yes to";
                }
            }
            // At most five problems go into the message. A refused step never calls its tool.
            if (problems.Count > 0)
            {
                Add(new Outcome(step, "refused", "Not run: " + string.Join(" ", problems.Take(5))) { Notes = step.AliasNotes });
                // In a dry run a refusal never stops the pass, so every step still gets checked.
                if (!options.DryRun && options.StopOnError)
                    stopped = "step '" + step.Id + "' was refused before it ran (" + stopWhy + ").";
                continue;
            }

            // A step the dry run behind the question could not cover (ownConfirm) is not given
            // the plan's confirm=true
            bool ownConfirm = approved?.Cover == "ownConfirm";
            // The call's arguments get the plan's dryRun flag for a dry-run step. They get confirm
            // only when the plan is confirmed and the step is not one that needs its own
            // confirmation.
            Dictionary<string, JsonElement> invoked = PlanSteps.ForInvocation(step, resolved, runAs == "dry-run", confirmed && !ownConfirm);
            // Real model runs collect their changes for the plan's history entry
            HistoryCapture.Collector? capture = (options.DryRun || options.Trial || drawingPlan) ? null : HistoryCapture.Begin();
            // The time budget reaches into a real run's step too, not only the gaps between steps
            StepDeadline.Scope? deadline = options.DryRun ? null : StepDeadline.Begin(
                StepDeadline.Clock() + TimeSpan.FromSeconds(Math.Max(0.0, options.MaxSeconds - clock.Elapsed.TotalSeconds)));
            // a write already begun is the server's to finish or undo; a client disconnect stops the plan only before the next one
            CancellationToken stepCancel = !options.DryRun && step.Writes ? CancellationToken.None : cancellationToken;
            // Set when the call threw a cancel during a real run; the step then fails and the plan
            // stops.
            bool cancelled = false;
            Outcome outcome;
            // Either scope may be null. Disposing them ends the change capture and the step
            // deadline right after the call.
            using (capture)
            using (deadline)
            {
                try
                {
                    // CountsAsWrite tells the dispatcher whether this call writes, judged from the
                    // step, how it runs and whether this is a drawing plan.
                    outcome = await Invoke(context, tools[step.Tool.Name], step, invoked, planCallId, PlanSteps.CountsAsWrite(step, runAs, drawingPlan), stepCancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A dry run lets the cancel end the whole call, just as the check at the top
                    // of the loop does.
                    if (options.DryRun)
                        throw;
                    cancelled = true;
                    // A throw escaping mid-step must not end the whole plan answer; the step's
                    // own status says how far it got, and what ran before it stays part of the
                    // history so an undo of the plan sees every real change
                    outcome = new Outcome(step, "failed", "Cancelled while it ran (the client cancelled the call, or the step was cancelled); what it did before that is not known to the plan.") { Invoked = invoked };
                }
            }
            // The capture stays on the failed outcome, so the history still sees what the step
            // changed before the cancel.
            if (cancelled)
            {
                outcome.Captured = capture;
                outcome.Notes = step.AliasNotes;
                Add(outcome);
                stopped = "step '" + step.Id + "' (" + step.Tool.Name + ") was cancelled while it ran.";
                continue;
            }
            outcome.Captured = capture;
            // Only model steps that really ran get a post-write check. A trial passes trial: true
            // and does not note the step for repeat offers.
            if (!drawingPlan && runAs == "run" && outcome.Status is "ok" or "failed")
            {
                outcome.Verification = PostWriteCheck.AfterStep(context.Services, step.Tool.Name, invoked,
                    outcome.ResultObject, planCallId + "/" + step.Id, trial: options.Trial);
                if (!options.Trial && outcome.Status == "ok")
                    ConnectionRepeatOffer.NoteStep(step.Tool.Name, invoked);
            }

            // Calls the deadline stopped inside the step fail it, and the plan stops there
            if (deadline is { NotRun: > 0 })
            {
                // The step's own status is overwritten: a step cut off by the deadline counts as
                // failed even if its call answered ok, and its message starts with the reason.
                outcome.Status = "failed";
                outcome.Message = StepDeadline.StopReason(options.MaxSeconds, step.Id, deadline.NotRun) + " " + outcome.Message;
                outcome.Notes = step.AliasNotes;
                Add(outcome);
                stopped = StepDeadline.StopReason(options.MaxSeconds, step.Id, deadline.NotRun);
                continue;
            }

            // A step that passed its own dry run is reported as dry-run, and its ids are cleared
            // because nothing was made.
            if (runAs == "dry-run" && outcome.Status == "ok")
            {
                outcome.Status = "dry-run";
                outcome.Ids = new();
                // A baseline is taken only in a dry-run pass and only for write steps, from the
                // arguments and what the dry run answered. FillApproval later stores it.
                if (options.DryRun && step.Writes)
                    outcome.Baseline = PlanSteps.DryRunBaseline(step, invoked, outcome.ResultObject, drawingPlan);
            }
            // A step that needs a confirmation of its own is refused inside the plan; its
            // message says what the refusal means here
            if (ownConfirm && outcome.Status == "refused" && (outcome.NeedsConfirm ||
                (outcome.Message ?? string.Empty).IndexOf("confirm=true", StringComparison.OrdinalIgnoreCase) >= 0))
                outcome.Message = PlanSteps.OwnConfirmRefusal(step, approved!, outcome.Message);
            // Alias notes are attached to every outcome that reaches the answer.
            outcome.Notes = step.AliasNotes;

            // In a drawing plan, a step that fails the drawing check is marked failed and the plan
            // stops, in dry runs as well as in real runs.
            if (drawingCheck != null &&
                drawingCheck(step) is string drawingProblem)
            {
                outcome.Status = "failed";
                outcome.Message = drawingProblem + " " + outcome.Message;
                Add(outcome);
                stopped = drawingProblem;
                continue;
            }
            Add(outcome);
            // Only a real run stops here. With onError=continue a failed step simply keeps its
            // status.
            if (!options.DryRun && options.StopOnError && outcome.Status is "refused" or "failed")
                stopped = "step '" + step.Id + "' (" + step.Tool.Name + ") " + outcome.Status + ".";
            approved = null;
        }
        // The final report fills the bar to the number of steps in this pass and says how the pass
        // ended.
        if (options.Progress)
            ToolProgress.Report(plan.Count - start, plan.Count - start, options.DryRun ? "dry run done" : stopped == null ? "plan done" : "plan stopped");
        return (outcomes, stopped);
    }

    // An action given as a reference is checked once it is resolved; a drawing plan checks
    // its own exclusions on the resolved arguments too
    private static string? ExcludedAfterResolve(PlanStep step, Dictionary<string, JsonElement> resolved, bool drawingPlan)
    {
        // An action that plans exclude refuses the step, naming the action and the reason.
        if (PlanSteps.ExcludedAction(step.Tool.Name, resolved) is string action)
            return step.Tool.Name + " action=" + PlanSteps.PlainAction(resolved) + " cannot be a plan step: " + action + ".";
        // A drawing plan checks the step again, with the resolved arguments in place of the
        // written ones.
        return drawingPlan && DrawingPlanSteps.Excluded(step with { Args = resolved }) is string drawingReason
            ? step.Tool.Name + " cannot be a drawing plan step: " + drawingReason + "."
            : null;
    }

    // Whether a step still acts on what the dry run behind the question showed; null when it does
    private async Task<string?> ApprovalCheck(RequestContext<CallToolRequestParams> context, McpServerTool tool,
        PlanStep step, Dictionary<string, JsonElement> resolved, PlanSteps.ApprovedStep approved,
        string planCallId, IReadOnlyDictionary<string, Outcome> byId)
    {
        // For a baseline kept as written, the step's arguments as text are compared with what was
        // approved. Any references are resolved against this run's outcomes first.
        if (approved.AsWritten)
            return PlanSteps.AsWrittenProblem(
                approved,
                PlanSteps.ExpressionArgsText(step, approved.Resolved, r => LookupIn(byId, r)));
        // Both stay null unless the step acts on the Tekla selection, in which case
        // ApprovalProblem compares the arguments and the selection; otherwise the arguments alone.
        string? selectionFingerprint = null;
        int? selectionCount = null;
        // A step on the Tekla selection runs its own dry run again to see what it acts on now
        if (approved.Cover == "dryRun" && approved.Selection && step.Tool.Has("dryRun"))
        {
            // The preview is a dry run with confirm off, dispatched under the suffix /check, not
            // counted as a write, and not cancellable, so it always finishes.
            Outcome preview = await Invoke(context, tool, step, PlanSteps.ForInvocation(step, resolved, true, false), planCallId + "/check", false, CancellationToken.None).ConfigureAwait(false);
            // A preview that cannot pass is a problem with the step, not proof the selection
            // changed; say which one instead of laying the refusal and the step on the selection.
            if (preview.Status != "ok")
                return "it acts on the Tekla selection, and its own dry run just before it " + preview.Status + " (" + PlanSteps.Cut(preview.Message, 300) +
                    "), so it may not act on what the dry run behind the question showed. The user's yes was for that, so this step was not run. Run the plan again to be asked about what it acts on now (give the objects as ids, not the Tekla selection, to keep them fixed).";
            // What the selection is now, reduced to a fingerprint of ids and a target count, which
            // ApprovalProblem compares with the baseline.
            selectionFingerprint = PlanSteps.IdsFingerprint(preview.ResultObject);
            selectionCount = PlanSteps.TargetCount(preview.ResultObject);
        }
        return PlanSteps.ApprovalProblem(approved, resolved, selectionFingerprint, selectionCount);
    }

    // A reference to a step with no outcome says that this step did not run
    private static (JsonNode? Value, string? Problem) LookupIn(IReadOnlyDictionary<string, Outcome> byId, PlanReference reference)
    {
        // A referenced step missing from byId had no outcome in this pass or among the prior ones.
        if (!byId.TryGetValue(reference.Step, out Outcome? earlier))
            return (null, "'" + reference.Text + "': step '" + reference.Step + "' did not run.");
        return PlanSteps.Lookup(reference, earlier.Ids, earlier.Result);
    }

    // The dry run behind the question's picture of what each write step changes, by step id
    private static void FillApproval(PlanSteps.PlanApproval approval, IEnumerable<Outcome> dry)
    {
        // Cleared first, so a second dry run replaces the baselines of the first. The recheck
        // drift is cleared along with them.
        approval.Steps.Clear();
        approval.Rechecked.Clear();
        // Only write steps that got a baseline are stored. A write step without one is refused in
        // the real run as not covered.
        foreach (Outcome outcome in dry.Where(o => o.Step.Writes && o.Baseline != null))
            approval.Steps[outcome.Step.Id] = outcome.Baseline!;
        // RunCore and RunDrawingPlan test Filled before an approved run. It is set even when no
        // step was stored.
        approval.Filled = true;
    }

    /// <summary>
    /// Calls one tool through PlanDispatch with the dispatch id planCallId/stepId and wraps the
    /// answer in an Outcome. Ids are read from the result only when the status is ok.
    /// </summary>
    private async Task<Outcome> Invoke(RequestContext<CallToolRequestParams> context, McpServerTool target, PlanStep step,
        Dictionary<string, JsonElement> arguments, string planCallId, bool writes, CancellationToken cancellationToken)
    {
        PlanCall call = await PlanDispatch.InvokeAsync(context, target, step.Tool.InputSchema, arguments, planCallId + "/" + step.Id, writes, _journal, _logger, cancellationToken).ConfigureAwait(false);
        Outcome outcome = new(step, call.Status, call.Message) { Invoked = arguments, Ms = call.Ms, ResultObject = call.Object, Result = call.Result, NeedsConfirm = call.NeedsConfirm };
        if (call.Status == "ok")
            outcome.Ids = PlanSteps.Ids(call.Object);
        return outcome;
    }

    /// <summary>
    /// Runs inside the model service. MacroGuard throws while a macro is running, which ends the
    /// run before any step; the true result only gives OutputToolRunner.Run a value to return.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ExecuteMacroCheck()
    {
        return _modelService.Execute(ToolName, model =>
        {
            MacroGuard.ThrowIfMacroRunning();
            return true;
        });
    }

    // Before a plan that has objects of an earlier rollback-free run pending in the model: an
    // edit by hand inside Tekla since the run (a deletion or an undo) would make the
    // commit of pending objects later wider than the answer named. Only those
    // objects are looked at; everything else in the model is not this call's business.
    private void RequireResumeObjects(PlanResumePoint? resume)
    {
        // Nothing to check when there is no resume, or when the earlier run made nothing.
        if (resume == null || resume.Created.Count == 0)
            return;
        OutputToolRunner.Run(_logger, ToolName, () =>
        {
            // Example: with 2500 ids pending, only the first 2000 are looked up, and the message
            // still speaks of 2500.
            List<string> missing = ExecuteMissing(resume.Created.Take(MaxResumeChecks).ToList());
            // One missing object refuses the whole call before any step runs. Up to ten missing
            // ids are named.
            if (missing.Count > 0)
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "resumeFrom '{0}': {1} of the {2} object(s) the earlier steps of run {3} created are no longer in the model ({4}): deleted or undone in Tekla since the run. Nothing was run: run the plan from the start.",
                    resume.ResumeFrom, missing.Count, resume.Created.Count, resume.Key, string.Join(", ", missing.Take(10))));
            return true;
        });
    }

    /// <summary>
    /// An id counts as missing when ModelEditOperations.Resolve finds nothing for it in the model.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<string> ExecuteMissing(List<string> ids) => _modelService.Execute(ToolName, model =>
        ids.Where(id => ModelEditOperations.Resolve(model, id, out _) == null).ToList());

    // Takes one created part out of an existing bolt group it was added to
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (bool Done, string Message) ExecuteUnbolt(string boltGroup, string part)
    {
        // Any throw from the model visit becomes a not-done result, so one bad bolt group does not
        // end the rollback. Its part is then kept rather than deleted.
        try
        {
            return _modelService.Execute(ToolName, model => PlanHistoryOperations.RemoveBoltedPart(model, boltGroup, part));
        }
        catch (Exception exception)
        {
            return (false, "taking " + part + " out of bolt group " + boltGroup + " failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Ends a trial. Every created object is deleted, whether or not rollbackCreated was given, and
    /// nothing is committed.
    /// </summary>
    private async Task<CallToolResult> TrialEnd(RequestContext<CallToolRequestParams> context, List<Outcome> outcomes, string? stopped,
        List<string> created, PlanResumePoint? resume, Options options, string planCallId, CancellationToken cancellationToken)
    {
        // Parts added to existing bolt groups are passed along, so they leave those groups before
        // the delete.
        PlanRollbackDto? rolledBack = created.Count > 0
            ? await Rollback(context, created, SharedBolts(outcomes), planCallId, cancellationToken).ConfigureAwait(false)
            : null;
        // The number of objects the delete could not remove. Any count above zero changes the
        // message and keeps the resume point claimed.
        int notDeleted = rolledBack?.NotDeleted.Count ?? 0;
        // The earlier run's objects survived the trial untouched, so the next resume still works
        if (resume != null && notDeleted == 0)
            PlanResume.Release(resume);
        // Example: "TRIAL: every step ran for real: 3 step(s), 3 ok."
        string message = "TRIAL: " + (stopped == null ? "every step ran for real: " : "STOPPED: " + stopped + " ") + Counts(outcomes) + ".";
        if (stopped != null)
        {
            // The first refused or failed step is named, with its message cut to 300 characters by
            // StepText.
            Outcome? bad = outcomes.FirstOrDefault(o => o.Status is "refused" or "failed");
            if (bad != null)
                message = message + " Step " + bad.Step.Label + ": " + PlanSteps.StepText(bad.Message, stopped, 300);
        }
        // the sentence names what happened, not the switch: rollbackCreated can be off here
        message += created.Count == 0
            ? " The steps created nothing, so nothing had to be deleted."
            : notDeleted == 0
                ? string.Format(CultureInfo.InvariantCulture, " Then the {0} object(s) they created were deleted again.", created.Count)
                : string.Format(CultureInfo.InvariantCulture, " Then {0} of the {1} object(s) they created were deleted again; {2} could NOT be deleted and are PENDING in the model: {3}. Delete them with obdedor_delete_objects.",
                    rolledBack!.Deleted.Count, created.Count, notDeleted, string.Join(", ", rolledBack.NotDeleted.Take(20)));
        // The promise that nothing stayed is made only when every created object was deleted
        // again.
        message += notDeleted == 0
            ? " Nothing was committed and nothing the trial made stayed in the model: the ids above name objects that are gone (the selection and temporary graphics may differ)."
            : " Nothing was committed.";
        // A resumed trial leaves the earlier run's objects alone. Its resumeFrom stays usable only
        // when the trial deleted everything of its own.
        if (resume != null)
            message += " Resumed run " + resume.Key + " at step '" + resume.StopStep + "': its pending objects were not touched" +
                (notDeleted == 0 ? ", and resumeFrom=\"" + resume.ResumeFrom + "\" still works." : ".");
        // The hint on how to keep the result is given only for a trial that ran every step ok and
        // left nothing behind.
        if (stopped == null && notDeleted == 0 && outcomes.All(o => o.Status == "ok"))
            message += " To keep it: the same plan with mode=run (confirm=true; commit=true for one commit).";
        _logger.LogInformation("obdedor_run_plan: {Message}", message);
        // The answer has no commit fields, but it does carry the created list and the rollback.
        return Result(outcomes, options, null, null, created, rolledBack, message, resumedFrom: resume?.ResumeFrom);
    }

    // What a stopped real run leaves for a resume from the named step: "<runId>/<stepId>"
    // plus what is pending in the model (its earlier steps' objects, and the ones this call
    // made). Nothing after a rollback, or when an earlier step did not end ok.
    private (string? ResumePoint, string? Message) KeepForResume(List<Outcome> outcomes, string? stopped, Options options,
        PlanRollbackDto? rolledBack, List<string> created, List<Outcome> prior, PlanResumePoint? resume, string? runId, string planCallId)
    {
        // One time stamp serves both for marking the old point and for the new one.
        DateTime now = DateTime.UtcNow;
        // A resumed run uses up the earlier point. The exception is a run that stopped, rolled
        // back all it made and changed nothing else; that run releases the point for another try.
        if (resume != null) // answered from resume.ResumeFrom (model run)
        {
            // A stop whose own objects were all deleted again, with no step that changed what
            // was there, leaves the earlier run's point as it was; anything else uses it up
            if (!(stopped != null && rolledBack != null && rolledBack.NotDeleted.Count == 0 &&
                !outcomes.Any(o => o.Status is "ok" or "failed" && o.Step.Writes
                    && !PlanSteps.CreatingTools.Contains(o.Step.Tool.Name)
                    && !PlanSteps.TrialViewTools.Contains(o.Step.Tool.Name))))
                PlanResume.MarkUsed(resume, now);
            else
            {
                // Released and returned as this answer's resume point, since the state it names is
                // unchanged.
                PlanResume.Release(resume);
                return (resume.ResumeFrom, "Everything this call made was rolled back; the earlier run's objects are still pending: " +
                    "resumeFrom=\"" + resume.ResumeFrom + "\" still goes on from there.");
            }
        }
        // No resume point is kept for a run that finished, ran with onError=continue, or was
        // rolled back.
        if (stopped == null || !options.StopOnError || rolledBack != null)
            return (null, null);
        // The step the plan stopped at: the first refused, failed or not-run one, e.g. a step not
        // run because the time budget ran out.
        Outcome? stopAt = outcomes.FirstOrDefault(o => o.Status is "refused" or "failed" or "not-run");
        if (stopAt == null)
            return (null, null);
        // The prior steps plus every step of this pass before the stop, in order. These become the
        // stored steps of the point.
        List<Outcome> earlier = prior.Concat(outcomes.TakeWhile(o => !ReferenceEquals(o, stopAt))).ToList();
        // There must be at least one earlier step, and every one must be ok, or the point could
        // not hand on their ids.
        if (earlier.Count == 0 || earlier.Any(o => o.Status != "ok"))
            return (null, null);
        // StopLeftNothing names what the stopped step may have left in the model unaccounted for;
        // in that case no point is kept.
        string? unaccounted = PlanResume.StopLeftNothing(stopAt.Status, stopAt.ResultObject);
        if (unaccounted != null)
            return (null, "No resume from step '" + stopAt.Step.Id + "': " + unaccounted + ". Delete or keep what the plan made (created), then run the rest as a new plan.");
        // The point takes the history run id when one was written. Otherwise it takes the plan's
        // call id if that is a valid run id other than "plan", and failing that a new id.
        PlanResumePoint point = new PlanResumePoint(
            runId ?? (PlanHistory.IsValidRunId(planCallId) && planCallId != "plan" ? planCallId : PlanHistory.NewRunId()),
            now,
            stopAt.Step.Id,
            earlier.Select(o => new PlanResumeStep(o.Step.Id, o.Step.Tool.Name, PlanResume.ArgsText(o.Step.Args),
                o.Ids.ToList(), o.Result, o.ResultObject)).ToList(),
            (resume?.Created ?? Array.Empty<string>()).Concat(created).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        // Stored in PlanResume for later calls. The message states PlanResume.MaxAge in hours.
        PlanResume.Remember(point);
        return (point.ResumeFrom, string.Format(CultureInfo.InvariantCulture,
            "To go on after fixing step '{0}': the same plan with resumeFrom=\"{1}\" runs it from there; the {2} step(s) before it are not run again and their ids stay referable (kept {3} h in this server).",
            stopAt.Step.Id, point.ResumeFrom, earlier.Count, PlanResume.MaxAge.TotalHours));
    }

    // The change history entry of the run: what the model-touching steps did, with their
    // reversals (UDA values taken through fingerprints, links by ids). Failures change the
    // model too, so they are recorded as they happened.
    private (string? RunId, string? HistoryError) RecordHistory(RequestContext<CallToolRequestParams> context,
        string planCallId, List<Outcome> outcomes, string? stopped, bool? committed, string? commitError,
        PlanRollbackDto? rolledBack, string? commitMessage)
    {
        // Any failure while building or writing the entry is logged and returned as a history
        // error, and the run's answer is still given.
        try
        {
            // Only steps that ran for real, ok or failed, are recorded. If none of them writes,
            // there is no entry.
            List<Outcome> touching = outcomes.Where(o => o.Status is "ok" or "failed").ToList();
            if (!touching.Any(o => o.Step.Writes))
                return (null, null);

            // The ids each step created: from Ids when ok, from the result object when failed, as
            // for the rollback list.
            List<IReadOnlyList<string>> ids = touching.Select(o => PlanSteps.CreationIds(o.Step.Tool.Name,
                o.Status == "ok" ? o.Ids : PlanSteps.Ids(o.ResultObject), o.ResultObject)).ToList();
            // CreatedByStep assigns the created ids to steps from each tool's name, ids and
            // arguments. Index i lines up with touching[i].
            List<List<string>> createdBy = PlanSteps.CreatedByStep(touching.Select((o, i) =>
                (o.Step.Tool.Name, ids[i], (IReadOnlyDictionary<string, JsonElement>)o.Invoked)));
            List<PlanHistoryStepInput> stepInputs = touching.Select((o, i) => new PlanHistoryStepInput(
                o.Step.Id, o.Step.Tool.Name, o.Status, o.Step.Writes,
                PlanSteps.CreatingTools.Contains(o.Step.Tool.Name), o.Invoked, o.ResultObject, createdBy[i]) { Captured = o.Captured }).ToList();
            // The call id becomes the run id only if it is valid, is not "plan", and ClaimRunId
            // accepts it; otherwise a new id is made.
            string runId = PlanHistory.IsValidRunId(planCallId) && planCallId != "plan" && PlanHistory.ClaimRunId(planCallId)
                ? planCallId : PlanHistory.NewRunId();

            // The client's name and version from the server's client info, or null when no client
            // info is known.
            string? agent = context.Server?.ClientInfo is { } caller ? (caller.Name + " " + caller.Version).Trim() : null;
            PlanHistoryEntry entry = PlanHistory.BuildRun(runId, DateTime.UtcNow, stepInputs,
                committed == true, commitMessage, commitError, stopped, rolledBack?.Deleted, agent);
            // An entry with nothing in it is not written.
            if (PlanHistory.IsEmpty(entry))
                return (null, null);

            (List<string> allIds, Dictionary<string, List<string>> udaNames) = PlanHistory.FingerprintTargets(entry);
            (string modelName, string modelPath, Dictionary<string, Dictionary<string, string>> fingerprints, string? fingerprintError)
                = ExecuteFingerprints(allIds, udaNames);
            // Fingerprints fill in the entry's reversal data. A fingerprint error is recorded in
            // the entry instead of failing it.
            PlanHistory.ApplyFingerprints(entry, fingerprints, fingerprintError);
            // Checked again after the fingerprints: a run whose created objects were all rolled
            // back can end up empty only at this point.
            if (rolledBack != null && PlanHistory.IsEmpty(entry))
            {
                // every step was rolled back: what is left is noise, and noise hides real runs
                _logger.LogInformation("obdedor_run_plan: run {RunId} was rolled back completely; nothing to undo, not recorded.", runId);
                return (null, null);
            }
            // The model's name and path also choose the history folder under the library settings.
            entry.ModelName = modelName;
            entry.ModelPath = modelPath;
            // Write returns the file it wrote, which is logged together with the created and
            // modified counts.
            string written = PlanHistory.Write(PlanHistory.Folder(_librarySettings, modelName, modelPath), entry);
            _logger.LogInformation("obdedor_run_plan: run {RunId} recorded in {File} ({Created} created, {Modified} modified).",
                runId, written, entry.Created.Count, entry.Modified.Count);
            return (runId, null);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "obdedor_run_plan: the run could not be recorded in the change history.");
            // An assembly load failure is described by TeklaRuntimeDiagnostics; any other failure
            // gives its own message.
            return (null, "Not recorded for undo: " + (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(exception)
                ? TeklaRuntimeDiagnostics.Describe(exception) : exception.Message));
        }
    }

    // One model visit for the model's identity and the fingerprints of the run's objects
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (string ModelName, string ModelPath, Dictionary<string, Dictionary<string, string>> Fingerprints, string? FingerprintError)
        ExecuteFingerprints(List<string> ids, Dictionary<string, List<string>> udas) => _modelService.Execute(ToolName, model =>
    {
        (string name, string path) = PlanHistoryOperations.Identify(model);
        // The model's identity is read outside the try, so a failure there reaches RecordHistory's
        // catch. A fingerprint failure keeps the name and path, with an empty map and an error
        // text.
        try
        {
            // Reads at most 20000 objects, within 60 seconds.
            return (name, path,
                PlanHistoryOperations.Fingerprints(model, ids, udas, max: 20000, budget: TimeSpan.FromSeconds(60)),
                (string?)null);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "obdedor_run_plan: the fingerprints of the run's objects could not be read.");
            return (name, path, new Dictionary<string, Dictionary<string, string>>(), "the fingerprints could not be read: " + exception.Message);
        }
    });

    // One commit per run: the plan wrote model objects, so the undo stack gets exactly
    // one entry at the end
    private (bool? Committed, string? Error) Commit(string message)
    {
        // Never throws. It returns true on success, or false with a reason when CommitChanges
        // returns false or throws.
        try
        {
            bool committed = _modelService.CommitChanges(message);
            return (committed, committed ? null : "Tekla's CommitChanges returned false; the changes may still be pending.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "obdedor_run_plan: the commit at the end failed.");
            return (false, TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(exception)
                ? TeklaRuntimeDiagnostics.Describe(exception) : exception.Message);
        }
    }

    // Parts the steps added to a bolt group: (bolt group, part), for a rollback to take them
    // out of the group before deleting them
    private static List<(string BoltGroup, string Part)> SharedBolts(IEnumerable<Outcome> outcomes)
    {
        // Collects (bolt group, part) pairs from the ok steps of shared-bolt tools, read from each
        // step's result. Duplicate pairs are removed by value.
        List<(string, string)> wanted = new();
        foreach (Outcome outcome in outcomes.Where(o => o.Status == "ok" && PlanHistory.SharedBoltTools.Contains(o.Step.Tool.Name)))
        {
            // Each change gives the bolt group as its object and the part from its fields, which
            // must hold a part entry.
            foreach (PlanHistoryChange change in PlanHistory.SharedBoltChanges(string.Empty, outcome.Step.Tool.Name, outcome.ResultObject))
                wanted.Add((change.Object, change.Fields["part"]));
        }
        return wanted.Distinct().ToList();
    }

    /// <summary>
    /// Deletes the given created ids with obdedor_delete_objects, uncommitted, after taking
    /// shared-bolt parts out of their groups. Returns what was deleted, what was kept and a
    /// message. Without the delete tool, every id is kept.
    /// </summary>
    private async Task<PlanRollbackDto> Rollback(RequestContext<CallToolRequestParams> context, List<string> ids,
        List<(string BoltGroup, string Part)> shared, string planCallId, CancellationToken cancellationToken)
    {
        if (!_registry.TryGetTool("obdedor_delete_objects", out McpServerTool? delete, out string? group, out _))
            return new PlanRollbackDto(Array.Empty<string>(), ids, "obdedor_delete_objects is not registered; nothing was rolled back.");
        // A created part that was also added to an existing bolt group is taken out again
        // first, so the delete below removes only what the plan made.
        List<string> unboltFailed = new();
        // Only pairs whose part is among the ids to delete are unbolted, matched ignoring case.
        foreach ((string boltGroup, string part) in shared.Where(p => ids.Contains(p.Part, StringComparer.OrdinalIgnoreCase)))
        {
            (bool done, string unboltMessage) = ExecuteUnbolt(boltGroup, part);
            _logger.LogInformation("obdedor_run_plan rollback: {Message}", unboltMessage);
            if (!done)
                unboltFailed.Add(part); // NOT deleted: it still belongs to a real group that has pieces
        }
        // A part that could not be unbolted is left out of the delete and added to the kept list
        // further down.
        ids = ids.Where(c => !unboltFailed.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        // The delete step is described as a writing tool, so the dispatcher treats it like any
        // writing step.
        PlanToolInfo info = new("obdedor_delete_objects", delete.ProtocolTool.InputSchema, ReadOnly: false, Group: group);
        List<string> deleted = new();
        // Each delete call takes at most RollbackChunk ids.
        for (int start = 0; start < ids.Count; start += RollbackChunk)
        {
            List<string> chunk = ids.Skip(start).Take(RollbackChunk).ToList();
            // confirm=true because the plan has already decided to delete; commit=false keeps the
            // rollback pending like the rest of the run.
            Dictionary<string, JsonElement> arguments = new(StringComparer.Ordinal)
            {
                ["guids"] = JsonSerializer.SerializeToElement(chunk),
                ["confirm"] = JsonSerializer.SerializeToElement(true),
                ["commit"] = JsonSerializer.SerializeToElement(false)
            };
            // A step made for the purpose, with index -1 and id rollback, so its calls are
            // dispatched as planCallId/rollback.
            PlanStep step = new(-1, "rollback", info, arguments, Array.Empty<string>(), Array.Empty<string>());
            Outcome outcome = await Invoke(context, delete, step, arguments, planCallId, true, cancellationToken).ConfigureAwait(false);
            // A row counts as deleted only with success true and a string guid. Anything else,
            // including a failed call with no results, leaves those ids kept.
            if (outcome.ResultObject?["results"] is JsonArray results)
                foreach (JsonObject row in results.OfType<JsonObject>())
                    if (row["success"] is JsonValue flag && flag.TryGetValue<bool>(out bool ok) && ok &&
                        row["guid"] is JsonValue idValue && idValue.TryGetValue<string>(out string? id))
                        deleted.Add(id);
        }
        // Kept: every id not in the deleted list, plus the parts that stayed in their bolt groups.
        List<string> kept = ids.Where(c => !deleted.Contains(c, StringComparer.OrdinalIgnoreCase)).Concat(unboltFailed).ToList();
        // The total is the original count. Example: 10 created, 1 could not be unbolted, 8 deleted
        // gives "deleted 8 of the 10", with 2 listed as not deleted.
        string message = string.Format(CultureInfo.InvariantCulture, "Rolled back: deleted {0} of the {1} object(s) the plan created (uncommitted).",
                deleted.Count, ids.Count + unboltFailed.Count) +
            (kept.Count > 0 ? " NOT deleted (check them): " + string.Join(", ", kept.Take(20)) + "." : string.Empty) +
            (unboltFailed.Count > 0 ? " Kept because they could not be taken out of the existing bolt group they were added to (deleting them would delete that group): " + string.Join(", ", unboltFailed.Take(20)) + "." : string.Empty);
        _logger.LogInformation("obdedor_run_plan: {Message}", message);
        return new PlanRollbackDto(deleted, kept, message);
    }

    /// <summary>
    /// Builds the dry run answer text: the counts, then either the first blocking step to fix or
    /// the go-ahead, including the steps a yes would not cover.
    /// </summary>
    private static string DryRunMessage(IReadOnlyList<Outcome> outcomes)
    {
        // Refused, failed and skipped steps would block a run with confirm=true alike, so a
        // clean dry run promises a clean run
        List<Outcome> bad = outcomes.Where(o => o.Status is "refused" or "failed" or "skipped").ToList();
        // Example: "DRY RUN: 4 step(s), 2 ok, 2 checked by their own dry run. Nothing was
        // changed."
        string text = "DRY RUN: " + Counts(outcomes) + ". Nothing was changed.";
        return bad.Count > 0
            ? text + " Fix step " + bad[0].Step.Label + " first (see its message)."
            : text + " Show the user, then run it with mode=run and confirm=true (commit=true for one commit at the end)." + NotCoveredSentence(outcomes);
    }

    // A question answerer reads the yes as covering the plan; steps that act on the selection
    // or on values known only when they run need their own confirm=true, so the question
    // says which steps those are instead of letting the plan's dry run read as covering them
    private static string NotCoveredSentence(IReadOnlyList<Outcome> outcomes)
    {
        // Steps whose baseline says ownConfirm are listed, at most 8 of them through Sample.
        List<string> steps = outcomes.Where(o => o.Baseline is { Cover: "ownConfirm" }).Select(o => o.Step.Label).ToList();
        return steps.Count == 0
            ? string.Empty
            : " Under a yes to the plan question, step(s) " + ConfirmedByUser.Sample(steps, max: 8) + " would NOT be covered (see covered): they act on the selection or on objects known only when they run, so each runs without confirm=true and a confirmation of its own refuses it inside the plan. Give their objects as explicit ids or references to earlier steps, or run them outside the plan.";
    }

    /// <summary>
    /// Builds the real run's answer text. For a stop it names the first bad step, what is pending,
    /// and what a rollback did not reverse; otherwise whether anything was written and whether the
    /// commit happened.
    /// </summary>
    private static string RunMessage(IReadOnlyList<Outcome> outcomes, string? stopped, Options options, bool wrote, bool? committed, string? commitError, int created, PlanRollbackDto? rolledBack)
    {
        // Example: "STOPPED: step 's3' (tool) failed. 5 step(s), 2 ok, 1 failed, 2 not run."
        string text = (stopped == null ? "Ran the plan: " : "STOPPED: " + stopped + " ") + Counts(outcomes) + ".";
        if (stopped != null)
        {
            Outcome? bad = outcomes.FirstOrDefault(o => o.Status is "refused" or "failed");
            if (bad != null)
                text = text + " Step " + bad.Step.Label + ": " + PlanSteps.StepText(bad.Message, stopped, 300);
            // A commit happens only when no step stopped the plan, so a stop always says nothing
            // was committed.
            text += " Nothing was committed.";
            // The rollback's message comes first; failing that, the pending created count; failing
            // that, for writes that created nothing, a pending-changes hint.
            text += rolledBack != null ? " " + rolledBack.Message
                : created > 0 ? string.Format(CultureInfo.InvariantCulture, " The {0} object(s) the plan created are PENDING in the model (created): delete them with obdedor_delete_objects, or keep them with obdedor_commit_changes.", created)
                : wrote ? " Changes the steps made are pending: obdedor_commit_changes keeps them." : string.Empty;
            // A rollback deletes only what the plan created, so the pending changes of an
            // update somewhere else in the model were not reversed even when rolled back.
            if ((rolledBack != null || created > 0) && NotCreatingWrites(outcomes) is { Count: > 0 } changed)
                text += string.Format(CultureInfo.InvariantCulture,
                    " The changes of step(s) {0} (they change what was there, not create) {1} PENDING in the model: obdedor_undo_plan with the runId this answer names reverses them, obdedor_commit_changes keeps them.",
                    ConfirmedByUser.Sample(changed, max: 8), rolledBack != null ? "were NOT rolled back (a rollback deletes only created objects) and are" : "are");
            return text;
        }
        // No write ran for real, so no commit was tried.
        if (!wrote)
            return text + " Nothing was written; nothing to commit.";
        // With onError=continue, the failed or refused writing steps are listed; the successful
        // items of a failed step stay in the model.
        List<string> failed = outcomes.Where(o => o.Status is "failed" or "refused" && o.Step.Writes).Select(o => o.Step.Label).ToList();
        if (failed.Count > 0)
            text += string.Format(CultureInfo.InvariantCulture, " Step(s) {0} failed or were refused (onError=continue ran the rest); the items of a failed step that succeeded are written and part of what follows.", ConfirmedByUser.Sample(failed, max: 8));
        // Without commit=true the changes stay pending in the model.
        if (!options.Commit)
            return text + " NOT committed yet: the changes are pending in the model. Call obdedor_commit_changes to commit them as one undo step (or pass commit=true).";
        // Here a commit was tried: success, or the commit error, or the CommitChanges text when
        // there is no error.
        return text + (committed == true ? " Committed as one undo step." : " The commit failed: " + (commitError ?? "CommitChanges returned false") + ".");
    }

    // Writing steps that change what was there rather than create new objects, for the
    // pending-changes hint when a plan stops.
    private static List<string> NotCreatingWrites(IReadOnlyList<Outcome> outcomes) => outcomes
        .Where(o => o.Status is "ok" or "failed" && o.Step.Writes
            && !PlanSteps.CreatingTools.Contains(o.Step.Tool.Name) && !PlanSteps.TrialViewTools.Contains(o.Step.Tool.Name))
        .Select(o => o.Step.Label).ToList();

    /// <summary>
    /// Only statuses that occur appear, in a fixed order: ok, dry-run, schema-only, refused,
    /// failed, skipped, not-run. Example: "5 step(s), 3 ok, 1 failed, 1 not run".
    /// </summary>
    private static string Counts(IReadOnlyList<Outcome> outcomes)
    {
        List<string> parts = new() { outcomes.Count.ToString(CultureInfo.InvariantCulture) + " step(s)" };
        foreach ((string status, string text) in new[] { ("ok", "ok"), ("dry-run", "checked by their own dry run"), ("schema-only", "checked by schema only"), ("refused", "refused"), ("failed", "failed"), ("skipped", "skipped"), ("not-run", "not run") })
        {
            int n = outcomes.Count(o => o.Status == status);
            if (n > 0)
                parts.Add(n.ToString(CultureInfo.InvariantCulture) + " " + text);
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Packs the outcomes into one JSON text answer within MaxChars. The frame and a status-only
    /// entry per step are measured first; full step entries then take their places in order while
    /// the budget lasts.
    /// </summary>
    private static CallToolResult Result(IReadOnlyList<Outcome> outcomes, Options options, bool? committed,
        string? commitError, IReadOnlyList<string>? created, PlanRollbackDto? rolledBack, string message,
        string? runId = null, string? historyError = null, string? resumeFrom = null, string? resumedFrom = null, PlanDrawingDto? drawing = null)
    {
        PlanSummaryDto summary = new(outcomes.Count, Count(outcomes, "ok"), Count(outcomes, "dry-run"), Count(outcomes, "schema-only"), Count(outcomes, "refused"),
            Count(outcomes, "failed"), Count(outcomes, "skipped"), Count(outcomes, "not-run"));
        // Done means no refused, failed, skipped or not-run step. A not-done answer is flagged
        // IsError.
        bool done = summary.Refused + summary.Failed + summary.Skipped + summary.NotRun == 0;
        // A dry run never lists created ids; otherwise at most MaxListedCreated are listed.
        List<string>? createdList = created == null || options.DryRun ? null : created.Take(MaxListedCreated).ToList();
        // the frame first, sized without any steps; a step that does not fit the budget keeps
        // only its status
        PlanResultDto frame = new(done, ModeName(options), options.DryRun, message, summary, Array.Empty<PlanStepResultDto>(),
            committed, commitError, createdList, rolledBack, false, runId, historyError, resumeFrom, resumedFrom, drawing);
        // The status-only form of each step, used both for sizing and for the steps past the
        // budget.
        List<PlanStepResultDto> full = outcomes.Select(o => new PlanStepResultDto(
            o.Step.Id, o.Step.Tool.Name, o.Status, null, null, 0, null, null, null, 0, null, true, null, null)).ToList();
        // The budget for full entries: MaxChars minus the empty frame, the truncated flag's text,
        // and every status-only entry plus a comma each. Example: MaxChars 30000, frame 1200, 20
        // entries of 99 characters leave 30000 - 1200 - 17 - 2000 = 26783.
        int remaining = options.MaxChars - JsonSerializer.Serialize(frame, ToolJson.Options).Length
            - ",\"truncated\":true".Length - full.Sum(m => JsonSerializer.Serialize(m, ToolJson.Options).Length + 1);
        List<PlanStepResultDto> steps = new();
        bool truncated = false;
        for (int i = 0; i < outcomes.Count; i++)
        {
            PlanStepResultDto exact = StepDto(outcomes[i], options.Verbose, drawing != null);
            // The cost is only the extra over the status-only entry already paid for.
            int cost = JsonSerializer.Serialize(exact, ToolJson.Options).Length - JsonSerializer.Serialize(full[i], ToolJson.Options).Length;
            // Once one step does not fit, every later step stays status-only even if small, so the
            // full entries always form a prefix.
            if (!truncated && cost <= remaining)
            {
                steps.Add(exact);
                remaining -= cost;
            }
            else
            {
                truncated = true;
                steps.Add(full[i]);
            }
        }
        // The steps and the truncated flag are set on a copy of the frame that was measured.
        PlanResultDto result = frame with { Steps = steps, Truncated = truncated };
        return new CallToolResult
        {
            Content = new List<ContentBlock> { new TextContentBlock { Text = JsonSerializer.Serialize(result, ToolJson.Options) } },
            IsError = !done
        };
    }

    private static int Count(IReadOnlyList<Outcome> outcomes, string status) => outcomes.Count(o => o.Status == status);

    // A refused or failed step is exactly the place where the details matter most, so its
    // result is kept whole (capped) even when it is far past a normal step's budget
    private static PlanStepResultDto StepDto(Outcome outcome, bool verbose, bool drawingPlan = false)
    {
        // Refused and failed steps keep their result even without verbose, so the reason for the
        // failure can be seen.
        bool failing = outcome.Status is "refused" or "failed";
        JsonNode? result = null;
        if (outcome.ResultObject != null && (verbose || failing))
        {
            result = outcome.ResultObject.DeepClone();
            // With verbose the size counts as 0, so a verbose result is never replaced. Otherwise
            // a failing result over MaxFailedResultChars is turned into a digest.
            int size = verbose ? 0 : result.ToJsonString().Length;
            if (size > MaxFailedResultChars)
                result = failing ? PlanSteps.FailedItemsDigest(outcome.ResultObject, size) : null;
        }
        // Ids are listed up to MaxListedIds and omitted when there are none; the count is always
        // given.
        List<string>? ids = outcome.Ids.Count == 0 ? null : outcome.Ids.Take(MaxListedIds).ToList();
        // The message loses its commit or save hint and is cut at sentence boundaries to 400
        // characters, or 1500 for a failing step with no result. A cover note is added for drawing
        // plans, for a baseline not covered by a plain dry run, or for one on the selection.
        return new PlanStepResultDto(outcome.Step.Id, outcome.Step.Tool.Name, outcome.Status,
            PlanSteps.CutSentences(drawingPlan ? DrawingPlanSteps.WithoutSaveHint(outcome.Message) : PlanSteps.WithoutCommitHint(outcome.Message), failing && outcome.ResultObject == null ? 1500 : 400),
            ids, outcome.Ids.Count, PlanSteps.Warnings(outcome.ResultObject, max: 5), outcome.Step.DependsOn.Count == 0 ? null : outcome.Step.DependsOn,
            outcome.Notes.Count == 0 ? null : outcome.Notes, outcome.Ms, result, false, outcome.Verification,
            outcome.Baseline is { } cover && (drawingPlan || cover.Cover != "dryRun" || cover.Selection)
                ? PlanSteps.CoverNote(cover, drawingPlan) : null);
    }

    // --- drawing plans

    // Parses the drawing handle and refuses the options a drawing plan does not take.
    private static ParsedDrawingHandle? ParseDrawing(string? drawing, bool rollbackCreated, string? resumeFrom)
    {
        // null means a model plan.
        if (drawing == null)
            return null;
        if (string.IsNullOrWhiteSpace(drawing))
            throw new ArgumentException(
                "drawing is empty: give the drawing handle (from obdedor_find_drawings) the plan works in, or leave it out for a model plan. Nothing was run.");
        // Parsed before the option check, so a malformed handle is reported ahead of an option
        // problem.
        ParsedDrawingHandle handle = DrawingHandles.Parse(drawing);
        // OptionProblem names a refused use of rollbackCreated or resumeFrom for a drawing plan.
        if (DrawingPlanSteps.OptionProblem(rollbackCreated, resumeFrom) is string problem)
            throw new ArgumentException(problem);
        return handle;
    }

    // A drawing plan: refused while a drawing is open, then, for a real run that needs it, a dry
    // run for the client's question, and then the pass itself under the gate.
    private async Task<CallToolResult> RunDrawingPlan(RequestContext<CallToolRequestParams> context,
        List<PlanStep> plan, Dictionary<string, McpServerTool> tools, Options options, ParsedDrawingHandle handle,
        string stepPrefix, PlanSteps.PlanApproval approval, CancellationToken cancellationToken)
    {
        // Counted over the whole plan, since a drawing pass always starts at the first step.
        int writes = plan.Count(s => s.Writes);
        bool confirmed = options.Confirm || options.Trial || ConfirmedByUser.Covers(ConfirmKind, writes);
        _logger.LogInformation("obdedor_run_plan (drawing {Drawing}): {Steps} step(s), {Writes} writing, mode {Mode}, onError {OnError}, commit={Commit}, confirmed={Confirmed}.",
            handle.Handle, plan.Count, writes, ModeName(options), options.StopOnError ? "stop" : "continue", options.Commit, confirmed);

        // Every run that is not a dry run first refuses while any drawing is open, under a short
        // gate hold of its own.
        if (!options.DryRun)
            using (_gate.HoldForFlow(false))
                OutputToolRunner.Run(_logger, ToolName, RequireNoOpenDrawing);

        if (!options.DryRun && !options.Trial && writes > 0 && !confirmed)
        {
            // A real run changes the drawing: the same dry run goes to the client's question when it can
            // answer, and is otherwise refused like before
            Options dryOptions = options with { DryRun = true };
            DrawingPass dry;
            // The dry run opens or reuses the drawing and ends it as RunDrawingPass decides, so
            // its result carries the drawing record too.
            using (_gate.HoldForFlow(false))
                dry = await RunDrawingPass(context, plan, tools, dryOptions, false, handle, stepPrefix, cancellationToken).ConfigureAwait(false);
            // Any blocking step ends the call with the dry run's answer, including how the dry run
            // left the drawing.
            if (dry.Outcomes.FirstOrDefault(o => o.Status is "refused" or "failed" or "skipped" or "not-run") is { } bad)
            {
                return Result(dry.Outcomes, dryOptions, null, null, null, null,
                    "Not run and nothing asked: in the dry run of the drawing plan step " + bad.Step.Label + " " + bad.Status + " (see its message), so a real run would too. " + dry.EndSentence,
                    drawing: dry.Drawing);
            }
            // The same approval handling as for a model plan.
            FillApproval(approval, dry.Outcomes);
            string? dryMessage = dry.Outcomes.FirstOrDefault(o => o.Status == "dry-run")?.Message;
            // The question names the drawing by the mark the dry run read, when it read one.
            throw new McpException(ToolName + ": " + DrawingConfirmRefusal, new ConfirmRequiredException(
                DrawingConfirmRefusal,
                ConfirmKind,
                writes,
                title: "Run drawing plan",
                question: DrawingPlanSteps.Question(plan, DrawingLabel(handle, dry.Drawing.Mark), dry.Outcomes.Count(o => o.Status == "dry-run"), dry.Outcomes.Count(o => o.Status == "schema-only"),
                    options.Commit, dryMessage == null ? null : ConnectionLibraryTools.PlannedText(dryMessage), approval.Steps)));
        }

        bool approvedRun = !options.DryRun && !options.Trial && !options.Confirm && writes > 0;
        // As for model plans, a run approved by a yes needs an approval that a dry run filled.
        if (approvedRun && !approval.Filled)
            OutputToolRunner.Run<bool>(_logger, ToolName, () => { throw new ArgumentException(DrawingConfirmRefusal); });
        // The macro check, the pass and the answer all happen under one gate hold.
        using (_gate.HoldForFlow(false))
        {
            if (!options.DryRun && writes > 0)
                OutputToolRunner.Run(_logger, ToolName, ExecuteMacroCheck);
            // The approval is passed only to a run approved by a yes, which makes RunDrawingPass
            // recheck the plan before the real steps.
            DrawingPass pass = await RunDrawingPass(context, plan, tools, options, confirmed, handle, stepPrefix, cancellationToken, approvedRun ? approval : null).ConfigureAwait(false);
            string message = DrawingRunMessage(pass, options);
            _logger.LogInformation("obdedor_run_plan: {Message}", message);
            // A drawing plan has no commit fields; saving is reported in the drawing record
            // instead.
            return Result(pass.Outcomes, options, null, null, null, null, message, drawing: pass.Drawing);
        }
    }

    // What a drawing pass left: its outcomes, the stop, the drawing record and the sentence
    // on how the drawing was ended.
    private sealed record DrawingPass(List<Outcome> Outcomes, string? Stopped, PlanDrawingDto Drawing, string EndSentence);

    // A model plan opens nothing, so it needs none; a drawing plan refuses one that is already open:
    // editing a drawing the user is working on, holding its lock until the plan ends, or closing
    // it afterwards is not what the plan offers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RequireNoOpenDrawing() =>
        _drawingService.Execute("obdedor_run_plan.drawing.check", handler =>
        {
            // Any active drawing refuses the plan, named by its mark when that can be read.
            Tekla.Structures.Drawing.Drawing? open = handler.GetActiveDrawing();
            if (open != null)
                throw new ArgumentException(DrawingPlanSteps.OpenDrawingRefusal(OpenDrawing.TryMark(open)));
            return true;
        });

    // Opens the plan's drawing; returns its mark and whether the plan itself opened it (a dry run
    // may also use the plan's drawing when it is already open).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (string Mark, bool OpenedByPlan) ExecuteDrawingStart(ParsedDrawingHandle handle, bool dryRun)
    {
        // The model path is read first, in a model visit of its own, and used to open and index
        // the drawing.
        string modelPath = _modelService.Execute("obdedor_run_plan.drawing.model_path", ModelOutputOperations.GetModelPath);
        return _drawingService.Execute("obdedor_run_plan.drawing.open", handler =>
        {
            Tekla.Structures.Drawing.Drawing? open = handler.GetActiveDrawing();
            if (open != null)
            {
                string mark = OpenDrawing.TryMark(open);
                // A real run or trial refuses an open drawing. A dry run may use it, but only when
                // it is the plan's drawing.
                if (!dryRun)
                    throw new ArgumentException(DrawingPlanSteps.OpenDrawingRefusal(mark));
                if (DrawingIndex.GetId(open) != handle.DrawingId)
                    throw new ArgumentException(DrawingPlanSteps.OtherDrawingRefusal(mark, handle.Handle));
                // Resolves the handle against the drawing index for this call. The plan did not
                // open this drawing, so it reports OpenedByPlan false.
                DrawingIndex.Resolve(DrawingIndex.BeginCall(handler, modelPath), handle);
                return (mark, false);
            }

            // Opens the drawing and shows it in the editor.
            DrawingActionResultDto opened = DrawingOperations.OpenDrawing(handler, modelPath, handle, showDrawing: true);
            try
            {
                if (!opened.Success)
                    throw new ArgumentException("The plan drawing " + handle.Handle + " could not be opened: " + opened.Message + " Nothing was run.");
                // After the open, the editor must show the plan's drawing; otherwise the start
                // fails.
                Tekla.Structures.Drawing.Drawing? nowOpen = handler.GetActiveDrawing();
                if (nowOpen == null || DrawingIndex.GetId(nowOpen) != handle.DrawingId)
                    throw new InvalidOperationException("The plan drawing " + handle.Handle + " was opened, but the drawing editor shows " +
                        (nowOpen == null ? "none" : OpenDrawing.TryMark(nowOpen)) + ". Nothing was run.");
                return (opened.Mark, true);
            }
            catch (Exception exception)
            {
                // A failed start closes whatever drawing it left open.
                string? closed = OpenDrawing.CloseAfterFailedStart(handler, _logger);
                // With no drawing left open, the original exception is rethrown unchanged.
                if (closed == null)
                    throw;
                // An ArgumentException stays one, with the closing sentence added, so it is
                // reported like the other refusals.
                if (exception is ArgumentException)
                    throw new ArgumentException(exception.Message + " " + closed, exception);
                throw new InvalidOperationException(exception.Message + " " + closed, exception);
            }
        });
    }

    // Checked after each step of a drawing plan: whether the plan's drawing is still the one
    // the editor shows. Null when it is; otherwise, or when Tekla could not answer, the words
    // that fail the step and stop the plan.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string? ExecuteDrawingStillOpen(ParsedDrawingHandle handle, string drawing, string stepLabel)
    {
        try
        {
            return _drawingService.Execute("obdedor_run_plan.drawing.still_open", handler =>
            {
                Tekla.Structures.Drawing.Drawing? open = handler.GetActiveDrawing();
                // Null only when the active drawing is the plan's. No open drawing, or another
                // one, gives the LostDrawing text.
                return open == null || DrawingIndex.GetId(open) != handle.DrawingId
                    ? DrawingPlanSteps.LostDrawing(stepLabel, drawing, open == null ? null : OpenDrawing.TryMark(open))
                    : null;
            });
        }
        catch (Exception exception)
        {
            // A failure to read the editor also fails the step, since it can no longer be told
            // which drawing is active.
            return DrawingPlanSteps.StillOpenUnreadable(stepLabel, drawing, TeklaRuntimeDiagnostics.Message(exception));
        }
    }

    // Saves and closes the plan's drawing, or closes it without saving; a drawing that is not
    // the plan's by then was already switched away from, and is left as found.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (bool SwitchedAway, string? EndError, string? CloseError) ExecuteDrawingEnd(ParsedDrawingHandle handle, DrawingPlanEnding ending)
    {
        // Never throws: failures come back as the end error.
        try
        {
            return _drawingService.Execute("obdedor_run_plan.drawing.end", handler =>
            {
                Tekla.Structures.Drawing.Drawing? open = handler.GetActiveDrawing();
                // Another drawing or none is active: the plan's drawing was switched away from,
                // and nothing is saved or closed.
                if (open == null || DrawingIndex.GetId(open) != handle.DrawingId)
                    return (true, (string?)null, (string?)null);
                if (ending == DrawingPlanEnding.Save)
                {
                    // Saving comes first; a failed save leaves the drawing open and becomes the
                    // end error.
                    if (!handler.SaveActiveDrawing())
                        return (false, "SaveActiveDrawing returned false", (string?)null);
                    // DrawingSwitchGuard is told about the save and, separately, about the close.
                    DrawingSwitchGuard.NoteSaved(handle.DrawingId);
                    // Closing after a save passes true. A failed close leaves a saved, open
                    // drawing, reported as a close error rather than an end error.
                    if (!handler.CloseActiveDrawing(true))
                        return (false, (string?)null, "It was saved but stays open (CloseActiveDrawing returned false): close it with obdedor_active_drawing action=close.");
                    DrawingSwitchGuard.NoteClosed();
                    return (false, (string?)null, (string?)null);
                }
                // Every other ending that reaches this method closes the drawing without saving.
                if (!handler.CloseActiveDrawing(false))
                    return (false, "CloseActiveDrawing returned false", (string?)null);
                DrawingSwitchGuard.NoteClosed();
                return (false, (string?)null, (string?)null);
            });
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "obdedor_run_plan: the drawing plan could not {Ending} its drawing {Drawing}.", EndingName(ending), handle.Handle);
            return (false, TeklaRuntimeDiagnostics.Message(exception), null);
        }
    }

    /// <summary>
    /// Names used in logs and in the drawing record; an ending not listed reads keepAsFound.
    /// </summary>
    private static string EndingName(DrawingPlanEnding ending) => ending switch
    {
        DrawingPlanEnding.Save => "save",
        DrawingPlanEnding.Discard => "discard",
        DrawingPlanEnding.LeaveOpen => "leaveOpen",
        DrawingPlanEnding.CloseUnchanged => "closeUnchanged",
        _ => "keepAsFound"
    };

    /// <summary>
    /// Example: mark A12 and handle h1 give "A12 (h1)"; a blank mark gives just "h1".
    /// </summary>
    private static string DrawingLabel(ParsedDrawingHandle handle, string? mark)
        => string.IsNullOrWhiteSpace(mark) ? handle.Handle : mark + " (" + handle.Handle + ")";

    // The helpers whose signatures name host types stand in their own class: registering the tools
    // reads every method of PlanTools, which under Mono loads the types its signatures name.
    private static class OpenDrawing
    {
        // Closes the drawing a failed start left open; null when none is open, otherwise the
        // sentence on closing it (or on why it could not be told).
        public static string? CloseAfterFailedStart(Tekla.Structures.Drawing.DrawingHandler handler, ILogger logger)
        {
            // Never throws: a read or close failure gives a sentence telling the user to check the
            // drawing editor.
            try
            {
                Tekla.Structures.Drawing.Drawing? open = handler.GetActiveDrawing();
                if (open == null)
                    return null;
                // "?" stands in when the mark cannot be read.
                string label = TryMark(open) ?? "?";
                return handler.CloseActiveDrawing(false)
                    ? "The drawing it opened (" + label + ") was closed again without saving."
                    : "The drawing it opened (" + label + ") could not be closed again (CloseActiveDrawing returned false): close it with obdedor_active_drawing action=close.";
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "obdedor_run_plan: the drawing plan could not close the drawing its failed start opened.");
                return "Whether the drawing it opened is still open could not be read (" + TeklaRuntimeDiagnostics.Message(exception) + "): check the drawing editor.";
            }
        }

        /// <summary>
        /// Returns the drawing's mark, or null when reading it throws.
        /// </summary>
        public static string TryMark(Tekla.Structures.Drawing.Drawing drawing)
        {
            try
            {
                return drawing.Mark;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    // One pass over the drawing the plan works in: open, run the steps, then decide what
    // happens to the drawing and report what it left.
    private async Task<DrawingPass> RunDrawingPass(RequestContext<CallToolRequestParams> context,
        List<PlanStep> plan, Dictionary<string, McpServerTool> tools, Options options, bool confirmed,
        ParsedDrawingHandle handle, string stepPrefix, CancellationToken cancellationToken, PlanSteps.PlanApproval? approval = null)
    {
        (string mark, bool openedByPlan) = OutputToolRunner.Run(_logger, ToolName, () => ExecuteDrawingStart(handle, options.DryRun));
        // The label used in check and end messages, built from the mark read at the start.
        string drawing = DrawingLabel(handle, mark);
        List<Outcome> outcomes;
        string? stopped;
        // Any throw from the pass closes a drawing the plan opened, without saving, and then
        // rethrows.
        try
        {
            // DrawingPlanScope marks the drawing id as the plan's for the calls made inside it.
            using (DrawingPlanScope.Begin(handle.DrawingId))
            {
                // Before an approved real run, the whole plan is dry-run again, without progress
                // and under the prefix /check. Each write step that RecheckProblem finds changed
                // against its approved baseline gets a drift text, and RunSteps refuses that step
                // when its turn comes.
                if (approval != null && !options.DryRun)
                {
                    // Under a yes to the question the same steps are dry run again just before the
                    // real run; a step whose targets changed since that question is refused when
                    // its turn comes
                    List<Outcome> recheck = (await RunSteps(context, plan, 0, Array.Empty<Outcome>(), tools,
                        options with { DryRun = true, Progress = false }, false, stepPrefix + "/check", cancellationToken,
                        step => ExecuteDrawingStillOpen(handle, drawing, step.Label)).ConfigureAwait(false)).Outcomes;
                    // Cleared on every recheck, so only drift found now refuses a step.
                    approval.Rechecked.Clear();
                    foreach (Outcome one in recheck)
                        if (one.Step.Writes && approval.Steps.TryGetValue(one.Step.Id, out PlanSteps.ApprovedStep? old)
                            && PlanSteps.RecheckProblem(old, one.Status, PlanSteps.IdsFingerprint(one.ResultObject),
                                PlanSteps.TargetCount(one.ResultObject)) is string drift)
                            approval.Rechecked[one.Step.Id] = drift;
                }
                (outcomes, stopped) = await RunSteps(context, plan, 0, Array.Empty<Outcome>(), tools,
                    options, confirmed, stepPrefix, cancellationToken, step => ExecuteDrawingStillOpen(handle, drawing, step.Label), approval).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // The run ended early (Tekla exited, the plan's drawing disappeared, ...): the plan
            // opened it, so it does not walk away still holding the drawing for another task.
            if (openedByPlan)
            {
                // Only an end error is added to the log; the original exception still ends the
                // call.
                string? couldNot = ExecuteDrawingEnd(handle, DrawingPlanEnding.Discard).EndError;
                _logger.LogWarning("obdedor_run_plan: the drawing plan ended early; its drawing {Drawing} was closed without saving{Error}.", drawing,
                    couldNot == null ? string.Empty : " (that failed: " + couldNot + ")");
            }
            throw;
        }

        // selecting objects changes nothing in the drawing to save
        bool wrote = outcomes.Any(o => o.Status is "ok" or "failed" && o.Step.Writes && o.Step.Tool.Name != "obdedor_select_objects");
        // DecideEnding picks the ending from the mode, whether the pass stopped, commit, whether
        // it wrote, and whether the plan opened the drawing.
        DrawingPlanEnding ending = DrawingPlanSteps.DecideEnding(options.DryRun, options.Trial, stopped != null, options.Commit, wrote, openedByPlan);

        bool switchedAway = false;
        string? endError = null, closeError = null;
        // LeaveOpen and KeepAsFound touch nothing; every other ending goes to ExecuteDrawingEnd.
        switch (ending)
        {
            case DrawingPlanEnding.LeaveOpen: break;
            case DrawingPlanEnding.KeepAsFound: break;
            default: (switchedAway, endError, closeError) = ExecuteDrawingEnd(handle, ending); break;
        }
        // A close error after a save is appended to the end sentence.
        string sentence = DrawingPlanSteps.EndSentence(ending, drawing, switchedAway, endError) + (closeError == null ? string.Empty : " " + closeError);
        // The record names the handle, the mark, whether the plan opened the drawing, the ending,
        // whether the drawing was kept, and any end error.
        PlanDrawingDto record = new(handle.Handle, mark, openedByPlan, EndingName(ending), DrawingPlanSteps.Kept(ending, switchedAway, endError), endError);
        _logger.LogInformation("obdedor_run_plan (drawing): {Sentence}", sentence);
        return new DrawingPass(outcomes, stopped, record, sentence);
    }

    /// <summary>
    /// Builds the text of a drawing plan's answer; the pass's end sentence is part of every form.
    /// </summary>
    private static string DrawingRunMessage(DrawingPass pass, Options options)
    {
        List<Outcome> outcomes = pass.Outcomes;
        if (options.DryRun)
        {
            List<Outcome> bad = outcomes.Where(o => o.Status is "refused" or "failed" or "skipped").ToList();
            // Example: "DRY RUN of the drawing plan: 3 step(s), 3 ok. Nothing was changed."
            // followed by the end sentence.
            string text = "DRY RUN of the drawing plan: " + Counts(outcomes) + ". Nothing was changed. " + pass.EndSentence;
            return bad.Count > 0
                ? text + " Fix step " + bad[0].Step.Label + " first (see its message)."
                : text + " Show the user, then run it with mode=run and confirm=true (commit=true saves and closes the drawing)." + NotCoveredSentence(outcomes);
        }
        // Example: a trial with no stop reads "TRIAL: every step ran for real: 3 step(s), 3 ok."
        // followed by the end sentence.
        string message = (options.Trial ? "TRIAL: " : string.Empty) +
            (pass.Stopped == null ? options.Trial ? "every step ran for real: " : "Ran the drawing plan: " : "STOPPED: " + pass.Stopped + " ") + Counts(outcomes) + ".";
        // The first refused or failed step is named, with its save hint removed and its text cut
        // to 300 characters.
        Outcome? bad2 = outcomes.FirstOrDefault(o => o.Status is "refused" or "failed");
        if (bad2 != null)
            message = message + " Step " + bad2.Step.Label + ": " + PlanSteps.StepText(DrawingPlanSteps.WithoutSaveHint(bad2.Message), pass.Stopped, 300);
        message = message + " " + pass.EndSentence;
        // The hint on how to keep the result is given only for a trial that ran every step ok.
        if (options.Trial && pass.Stopped == null && outcomes.All(o => o.Status == "ok"))
            message += " To keep it: the same plan with mode=run (confirm=true; commit=true saves and closes the drawing).";
        return message;
    }
}
