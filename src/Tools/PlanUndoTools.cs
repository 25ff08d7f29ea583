/*
 * Undoes one recorded plan run or committed write call, or lists the model's recorded runs. The
 * public tool passes the whole call through ConfirmQuestion.RunAsync. UndoCore then validates the
 * inputs, identifies the open model and loads its change history. It picks an entry and plans the
 * inverse on a remapped working copy, using fingerprints of the targets to spot edits made since
 * the run. A dry run or an empty plan only answers with the preview. A real undo needs
 * confirmation, then runs each action under one shared deadline while the gate is held, commits at
 * most once, and writes an undo entry that marks the source run undone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// obdedor_undo_plan: undo one recorded plan run or committed write call. Reads the run's
    /// record from the model's change history (PlanHistory), runs the inverse
    /// (PlanUndoPlanner) through the same dispatch as obdedor_run_plan, and when asked
    /// commits once.
    /// </summary>
    [McpServerToolType]
    public sealed class PlanUndoTools
    {
        /// <summary>
        /// Prefixes every log line and exception message, and names the tool to
        /// modelService.Execute on each model call.
        /// </summary>
        public const string ToolName = "obdedor_undo_plan";

        // Time limit of a whole undo; actions still waiting when it runs out are not run.
        internal const int ActionSeconds = 30 * 60;

        /// <summary>Confirmation kind of a real undo.</summary>
        public const string ConfirmKind = "undoPlan";

        /// <summary>
        /// Shared by Validate, which refuses up front when the client cannot ask, and by UndoCore,
        /// which throws it with a ConfirmRequiredException when neither confirm nor an earlier
        /// answer covers the undo.
        /// </summary>
        private const string ConfirmRefusal =
            "Refused: an undo changes the model; pass confirm=true after showing the user its dry run (dryRun=true, the default).";

        /// <summary>
        /// MaxListed caps the rows of a list=true answer. MaxListedObjects caps the objects shown
        /// per action, and MaxListedSkips caps the skipped, changed and notRecreated lists in the
        /// answer. The history record written by Record keeps every action's objects uncapped.
        /// </summary>
        private const int MaxListed = 20;
        private const int MaxListedObjects = 20;
        private const int MaxListedSkips = 100;

        /// <summary>
        /// The registry resolves the recorded tools to re-invoke, and modelService runs every Tekla
        /// read and write plus the commit. The gate is held only for a real undo, and the journal
        /// is handed to PlanDispatch for each dispatched step.
        /// </summary>
        private readonly ToolGroupRegistry registry;
        private readonly TeklaModelService modelService;
        private readonly UserQuestions questions;
        private readonly ActivityJournal journal;
        private readonly ConnectionLibrarySettings librarySettings;
        private readonly TeklaGate gate;
        private readonly ILogger<PlanUndoTools> logger;

        public PlanUndoTools(
            ToolGroupRegistry registry,
            TeklaModelService modelService,
            UserQuestions questions,
            ActivityJournal journal,
            ConnectionLibrarySettings librarySettings,
            TeklaGate gate,
            ILogger<PlanUndoTools> logger)
        {
            this.registry = registry;
            this.modelService = modelService;
            this.questions = questions;
            this.journal = journal;
            this.librarySettings = librarySettings;
            this.gate = gate;
            this.logger = logger;
        }

        [ToolSearchTerms("undo the plan, undo what the plan did, revert the last plan run, roll back a plan after it was committed, put the parts back as they were before the plan, list the plan runs of this model, change history")]
        [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Undoes one recorded obdedor_run_plan run or committed write call from the model's change history: deletes what it created, re-creates what it deleted (new GUIDs: recreated maps old to new), puts back what it modified (parts, UDAs, handles, moves, welds, bolt groups, component attributes); objects edited since the run are listed (changedSince) and a real undo ASKS before it overwrites them; objects gone are skipped. What it cannot reverse is in notUndoable. runId from the run_plan answer or list=true, or last=true (newest not undone). dryRun=true (default) lists the actions; a real undo needs confirm=true, runs uncommitted, commit=true commits once. A run is undone once.")]
        public async Task<CallToolResult> UndoPlan(
            RequestContext<CallToolRequestParams> context,
            [Description("The run's id (runId in the obdedor_run_plan answer, or from list=true).")] string runId = null,
            [Description("Undo the newest recorded run of this model that is not undone yet.")] bool last = false,
            [Description("List the model's recorded runs (newest first, 20) instead; nothing else.")] bool list = false,
            [Description("Only list what the undo would do (default true).")] bool dryRun = true,
            [Description("Must be true for a real undo (a client that can ask is asked once instead).")] bool confirm = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string commitMessage = null,
            [Description("Also undo objects someone edited since the run, overwriting those edits; only after the user agreed (a client that can ask is asked).")] bool overwriteChanged = false,
            CancellationToken cancellationToken = default)
        {
            // UndoCore signals that it needs the user's say-so by throwing an McpException that
            // wraps a ConfirmRequiredException. Every such throw therefore reaches this wrapper.
            return await ConfirmQuestion.RunAsync(questions, logger, ToolName,
                () => UndoCore(context, runId, last, list, dryRun, confirm, commit, commitMessage,
                    overwriteChanged, cancellationToken)).ConfigureAwait(false);
        }

        private async Task<CallToolResult> UndoCore(
            RequestContext<CallToolRequestParams> context,
            string runId,
            bool last,
            bool list,
            bool dryRun,
            bool confirm,
            bool commit,
            string commitMessage,
            bool overwriteChanged,
            CancellationToken cancellationToken)
        {
            // Validation touches neither Tekla nor the history, so a malformed call fails before
            // any model access. It returns the trimmed runId, or null for last and list.
            string wanted = OutputToolRunner.Run(logger, ToolName, () => Validate(runId, last, list,
                dryRun, confirm, commit, questions.CanAsk, overwriteChanged));
            (string modelName, string modelPath) = OutputToolRunner.Run(logger, ToolName,
                () => ExecuteIdentify(writes: !dryRun && !list));
            // The history folder is derived from the library settings and the model's name and
            // path. Listing and undoing both read from this same folder.
            string folder = PlanHistory.Folder(librarySettings, modelName, modelPath);
            // Unreadable history files are collected here. Only the list answer reports them.
            var problems = new List<string>();
            // Find and ListResult both treat this list as newest first: Find picks the first entry
            // not yet undone as "the newest".
            List<(string Path, PlanHistoryEntry Entry)> entries = PlanHistory.LoadAll(folder, problems);

            if (list)
            {
                // Listing returns before any entry is picked. It was identified with writes false,
                // so it skips the macro check and holds no gate.
                return Answer(ListResult(entries, problems, modelName, folder));
            }

            (string path, PlanHistoryEntry entry) = OutputToolRunner.Run(logger, ToolName,
                () => Find(entries, wanted, modelName, modelPath, folder));

            // Remapping and planning work on this copy. The untouched entry is what Record later
            // marks undone and rewrites to its own file.
            PlanHistoryEntry working = PlanHistory.Copy(entry);

            // Undo entries store a Recreated map from old to new GUIDs. RecreatedMap gathers those
            // from every loaded entry, and Remap applies them to the working copy, so a run whose
            // objects were later re-created under new GUIDs addresses the current objects.
            PlanHistory.Remap(working, PlanHistory.RecreatedMap(entries.Select(e => e.Entry)));
            // A dry run reads only, so no hold is taken. The finally block disposes the hold after
            // a real undo, including when it throws.
            IDisposable hold = dryRun ? null : gate.HoldForFlow(false);

            try
            {
                (var ids, var udas) = PlanHistory.UndoTargets(working);
                // All targets and the UDAs to check are read in one model call. Each object ends
                // up with a dictionary of recorded values to compare against the history.
                Dictionary<string, Dictionary<string, string>> fingerprints =
                    OutputToolRunner.Run(logger, ToolName, () => ExecuteFingerprints(ids, udas));
                // The list holds the objects whose current state no longer matches what the run
                // left. It drives the dry-run warning and the drift refusal below.
                List<string> changed = UndoDriftGuard.ChangedSince(working, fingerprints);
                // The planner is told only whether any drift exists, not which objects drifted.
                UndoPlan plan = PlanUndoPlanner.Plan(working, fingerprints, changed.Count > 0);
                // Bolt-group blockers abort the whole undo with an ArgumentException before
                // anything changes. RefuseBlocked returns a bool only so that it fits
                // OutputToolRunner.Run.
                OutputToolRunner.Run(logger, ToolName, () => RefuseBlocked(plan, entry));

                // Deletes and re-creates sum the object count of each action. Restores count
                // distinct objects, because one object can sit in several restore actions: a part
                // restored in both a part action and a UDA action counts once.
                int deleteCount = plan.Actions.Where(a => a.Kind == "delete").Sum(a => a.Objects.Count);
                int recreateCount = plan.Actions.Where(a => a.Kind == "recreate").Sum(a => a.Objects.Count);
                int restoreCount = plan.Actions.Where(a => a.Kind == "restore").SelectMany(a => a.Objects).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // The label names the run, the kind of entry, its UTC time, its step count and
                // whether it was committed. The preview, the confirmation question and the final
                // text all reuse it.
                string label = (entry.Kind == "call" ? "call of " + entry.Tool : "plan run") + " " + entry.RunId
                               + " (" + Time(entry.Time) + ", " + entry.Steps.Count.ToString(CultureInfo.InvariantCulture)
                               + " step(s), " + (entry.Committed ? "committed" : "not committed") + ")";

                // A real undo with no actions also answers here, in mode "dryRun" with "Nothing to
                // undo". It returns before Record, so the run is not marked undone.
                if (dryRun || plan.Actions.Count == 0)
                {
                    // Objects edited since the run are named here, so the answer tells the agent
                    // what still needs the user's say-so.
                    string preview = (dryRun ? "DRY RUN of the undo of " : "Nothing to undo in ") + label + ": " + Summary(plan,
                        deleteCount, recreateCount, restoreCount, true)
                        + (dryRun && changed.Count > 0
                            ? " " + changed.Count.ToString(CultureInfo.InvariantCulture) + " of these object(s) were edited since the run ("
                              + UndoDriftGuard.Listed(changed) + "): the undo overwrites those edits, so a real undo asks the user first (overwriteChanged=true once they agreed)."
                            : string.Empty)
                        + (dryRun && plan.Actions.Count > 0
                            ? " Show the user, then run it with dryRun=false and confirm=true (commit=true for one commit)."
                            : " Nothing was changed.");
                    // Every planned action is listed with its arguments, so the agent can show the
                    // user exactly what would run. The changed list is included only when it is
                    // non-empty.
                    return Answer(new PlanUndoResultDto(true, "dryRun", preview, modelName, entry.RunId, null,
                        plan.Actions.Select(a => ActionDto(a, "planned", null, withArgs: true)).ToList(),
                        Skips(plan), Empty(plan.NotUndoable), null, null, null, folder, null, null,
                        changed.Count == 0 ? null : changed.Take(MaxListedSkips).ToList()));
                }

                // An earlier "undoChanged" answer that covers this object count counts for both
                // checks below. It satisfies the drift check and also stands in for confirm=true.
                bool consumedDriftAsk = changed.Count > 0
                    && ConfirmedByUser.Covers("undoChanged", plan.ObjectCount);
                // Drift is checked before the general confirmation, so edited objects get their
                // own question. Even confirm=true does not pass this check without
                // overwriteChanged or a consumed answer.
                if (changed.Count > 0 && !overwriteChanged && !consumedDriftAsk)
                {
                    // The refusal carries its own ask, so a client that can ask is asked before the
                    // second call overwrites the edits; a consumed ask covers this call.
                    string refusal = UndoDriftGuard.Refusal(entry.RunId, changed);
                    // The ConfirmRequiredException carries the refusal text, the confirmation
                    // kind, the object count it must cover, a title and the question text built by
                    // UndoDriftGuard.
                    throw new McpException("obdedor_undo_plan: " + refusal, new ConfirmRequiredException(
                        refusal, "undoChanged", plan.ObjectCount,
                        "Undo over edits made since the run",
                        UndoDriftGuard.Question(label, modelName, changed, plan.ObjectCount, commit)));
                }

                // Without confirm=true, a consumed drift answer or an earlier "undoPlan" answer
                // covering plan.ObjectCount, the undo stops here with a question.
                if (!confirm && !consumedDriftAsk && !ConfirmedByUser.Covers(ConfirmKind, plan.ObjectCount))
                {
                    // Skipped objects beyond AlreadyGone are reported as not checkable. For
                    // example, 7 skipped with 4 already gone gives "3 object(s) not checkable are
                    // left alone".
                    string real = "Undo " + label + " on model " + modelName + ": delete "
                                  + deleteCount.ToString(CultureInfo.InvariantCulture) + " object(s) it created, "
                                  + (recreateCount > 0
                                      ? "re-create " + recreateCount.ToString(CultureInfo.InvariantCulture) + " object(s) it deleted (new GUIDs), "
                                      : string.Empty)
                                  + "and restore " + restoreCount.ToString(CultureInfo.InvariantCulture) + " object(s) it modified"
                                  + (plan.Skipped.Count > plan.AlreadyGone
                                      ? "; " + (plan.Skipped.Count - plan.AlreadyGone).ToString(CultureInfo.InvariantCulture) + " object(s) not checkable are left alone"
                                      : string.Empty)
                                  + (plan.NotUndoable.Count > 0
                                      ? "; " + plan.NotUndoable.Count.ToString(CultureInfo.InvariantCulture) + " step(s) cannot be undone"
                                      : string.Empty)
                                  + (changed.Count > 0
                                      ? ", overwriting the edits made since the run to " + changed.Count.ToString(CultureInfo.InvariantCulture) + " of them"
                                      : string.Empty)
                                  + (commit ? ", then commit" : ", left uncommitted") + "?";
                    // ConfirmRefusal serves as both the error text and the refusal inside the
                    // exception. The question text built above goes last.
                    throw new McpException("obdedor_undo_plan: " + ConfirmRefusal, new ConfirmRequiredException(ConfirmRefusal,
                        ConfirmKind, plan.ObjectCount, "Undo plan run", real));
                }

                // The current tool call's id is reused as the undo's run id when it passes
                // IsValidRunId; otherwise a fresh one is made. Each dispatched step's id is this
                // run id plus "/" and the action's 1-based position.
                string own = ToolCallContext.Current?.Call?.Id;
                string undoRunId = own != null && PlanHistory.IsValidRunId(own) ? own : PlanHistory.NewRunId();
                logger.LogInformation("obdedor_undo_plan: undoing run {RunId} ({Actions} action(s), {Objects} object(s)) as {UndoRunId}.",
                    entry.RunId, plan.Actions.Count, plan.ObjectCount, undoRunId);

                // Each entry pairs an action, as it finally ran after any bolt reduction, with its
                // result. Actions are kept in plan order, and not-run ones are included.
                var done = new List<(UndoAction Action, PlanCall Call)>();
                // Filled by Recreate with old-to-new GUID pairs. It goes into the answer and into
                // the undo entry, where a later RecreatedMap can pick it up.
                var recreated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var notRecreated = new List<PlanUndoSkipDto>();

                // Parts that could not be taken out of a bolt group, so a later delete leaves them alone.
                var stillBolted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // One deadline covers all actions, not each action separately. Each step then runs
                // inside a scope bound to this same instant.
                DateTime until = StepDeadline.Clock() + TimeSpan.FromSeconds(ActionSeconds);
                for (int i = 0; i < plan.Actions.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    UndoAction action = plan.Actions[i];
                    // The first action always runs. Every later action found past the deadline is
                    // recorded as not-run with its arguments, and the loop continues so that each
                    // remaining action is listed.
                    if (i > 0 && StepDeadline.Clock() >= until)
                    {
                        done.Add((action, new PlanCall(
                            "not-run", NotFinishedText(action, null), null, null, 0, false)));
                        continue;
                    }
                    // A failed unbolt of a part leaves that part bolted, so it is taken out of any
                    // later delete action.
                    if (action.Kind == "delete" && stillBolted.Count > 0)
                    {
                        // Tekla deletes a bolt group with any part it bolts, so a part still bolted
                        // is left alone.
                        foreach (string part in action.Objects.Where(stillBolted.Contains))
                        {
                            // Each such part is added to plan.Skipped. That also keeps the run
                            // from being marked Complete in Record.
                            plan.Skipped.Add(new PlanUndoSkipDto(
                                part, "not deleted: taking it out of the existing bolt group it was added to failed (see actions), "
                                      + "and Tekla deletes a bolt group with any part it bolts"));
                        }
                        // When every object of the delete was still bolted, WithoutObjects returns
                        // null. The action is then dropped without an entry in done.
                        UndoAction reduced = PlanUndoPlanner.WithoutObjects(action, stillBolted);
                        if (reduced == null) continue;
                        action = reduced;
                    }
                    ToolProgress.Report(i, plan.Actions.Count,
                        string.Format(CultureInfo.InvariantCulture, "undo {0}/{1}: {2}", i + 1, plan.Actions.Count, action.What));
                    PlanCall result;
                    // The scope lets the step see the shared deadline. Its NotRun then tells how
                    // much of the step the deadline cut.
                    using (StepDeadline.Scope deadline = StepDeadline.Begin(until))
                    {
                        // Re-creating and unbolting run in-process through the model service.
                        // Every other action kind is re-invoked as a registered tool through the
                        // plan dispatch.
                        switch (action.Kind)
                        {
                            case "recreate":
                                result = Recreate(working, action, recreated, notRecreated);
                                break;
                            case "unbolt":
                                result = Unbolt(action);
                                break;
                            default:
                                result = await Run(context, action, undoRunId + "/" + (i + 1).ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
                                break;
                        }
                        // A step's own not-finished count, or what the deadline cut, marks the step
                        // not finished, so an undo never answers ok over work Tekla never finished.
                        int left = Math.Max(deadline.NotRun, NotFinished(result.Object));
                        // For example, a step whose answer has summary.notRun=4 and whose scope
                        // cut nothing gets left=4. Its status becomes not-finished, and the
                        // message is prefixed with the count.
                        if (left > 0)
                        {
                            result = result with
                            {
                                Status = "not-finished",
                                Message = NotFinishedText(action, left) + " " + result.Message,
                            };
                        }
                    }
                    // For an unbolt action, Objects[0] is the bolt group and Objects[1] is the
                    // part. Any status other than ok, including not-finished, keeps the part out
                    // of later deletes.
                    if (action.Kind == "unbolt" && result.Status != "ok")
                    {
                        stillBolted.Add(action.Objects[1]);
                    }
                    done.Add((action, result));
                }
                ToolProgress.Report(plan.Actions.Count, plan.Actions.Count, "undo done");

                // Both the commit and the history record depend on at least one action having
                // succeeded.
                bool anyOk = done.Any(d => d.Call.Status == "ok");
                bool? committed = null;
                string commitError = null;
                // A blank or whitespace-only message falls back to a default naming the undone
                // run. A given message is trimmed.
                string message = string.IsNullOrWhiteSpace(commitMessage) ? "MCP: undo plan run " + entry.RunId : commitMessage.Trim();
                // No commit is attempted when nothing succeeded. In that case committed stays null
                // and commitError stays null.
                if (commit && anyOk)
                {
                    (committed, commitError) = Commit(message);
                }

                // Every status other than ok counts as failed, including refused, not-finished and
                // not-run. Cut is the subset the deadline stopped, and it triggers the PARTLY
                // UNDONE note.
                int failed = done.Count(d => d.Call.Status != "ok");
                int cut = done.Count(d => d.Call.Status == "not-finished" || d.Call.Status == "not-run");
                // A commit that was never attempted is recorded as false. The commit message is
                // stored only when commit was asked for. A non-null return is a note that the
                // record or the mark could not be written.
                string wrote = Record(folder, path, entry, undoRunId, modelName, modelPath, done,
                    plan, committed.GetValueOrDefault(), commit ? message : null, commitError, anyOk, recreated, notRecreated.Count);
                // These counts come from what actually succeeded rather than from the plan.
                // Deletes sum the objects of ok delete actions, re-creates use the size of the
                // recreated map, and restores count the distinct objects of ok restore actions.
                string text = string.Format(CultureInfo.InvariantCulture, "Undid {0}: {1} of {2} action(s) ok",
                        label, done.Count - failed, done.Count)
                    + (failed > 0 ? string.Format(CultureInfo.InvariantCulture, ", {0} failed or refused (see actions)", failed) : string.Empty)
                    + ". " + Summary(plan, done.Where(d => d.Call.Status == "ok" && d.Action.Kind == "delete").Sum(d => d.Action.Objects.Count),
                        recreated.Count, done.Where(d => d.Call.Status == "ok" && d.Action.Kind == "restore")
                            .SelectMany(d => d.Action.Objects).Distinct(StringComparer.OrdinalIgnoreCase).Count(), false)
                    + (notRecreated.Count > 0 ? string.Format(CultureInfo.InvariantCulture, " {0} deleted object(s) could not be re-created (see notRecreated).", notRecreated.Count) : string.Empty)
                    + (cut > 0 ? string.Format(CultureInfo.InvariantCulture, " PARTLY UNDONE: {0} action(s) did not finish within the undo's time limit ({1} s; status not-finished or not-run): the run is marked undone in part and cannot be undone again, so finish it by calling each such action's tool with the args it lists (absolute values, safe to repeat), then commit.", cut, ActionSeconds) : string.Empty)
                    + (!anyOk
                        ? " No action succeeded, so the run is not marked undone (a failed action may still have changed some of its objects: see actions)."
                        : !commit
                            ? " NOT committed yet: obdedor_commit_changes keeps it as one undo step (or pass commit=true)."
                            : committed == true
                                ? " Committed as one undo step."
                                : " The commit failed: " + (commitError ?? "CommitChanges returned false") + ".")
                    + (wrote == null ? string.Empty : " " + wrote);
                logger.LogInformation("obdedor_undo_plan: {Message}", text);

                // Success requires every action to be ok. The undo's run id is returned only when
                // something was recorded. Messages are kept for failed actions and for re-creates,
                // and arguments only for cut actions, so those can be repeated by hand.
                return Answer(new PlanUndoResultDto(failed == 0, "undo", text, modelName, entry.RunId,
                    anyOk ? undoRunId : null,
                    done.Select(d => ActionDto(d.Action, d.Call.Status, d.Call.Status == "ok" && d.Action.Kind != "recreate" ? null : PlanSteps.Cut(d.Call.Message, 400),
                        withArgs: d.Call.Status == "not-finished" || d.Call.Status == "not-run")).ToList(),
                    Skips(plan), Empty(plan.NotUndoable), committed, commitError,
                    null,
                    folder,
                    recreated.Count == 0 ? null : recreated,
                    notRecreated.Count == 0 ? null : notRecreated.Take(MaxListedSkips).ToList(),
                    null));
            }
            finally
            {
                hold?.Dispose();
            }
        }

        /// <summary>
        /// Recreate runs the deleted-object records that the action names through
        /// DeletedObjectRecreate. It merges the new GUIDs into the shared map and appends each
        /// failure to failedOut.
        /// </summary>
        private PlanCall Recreate(
            PlanHistoryEntry entry,
            UndoAction action,
            Dictionary<string, string> map,
            List<PlanUndoSkipDto> failedOut)
        {
            var wanted = new HashSet<string>(action.Objects, StringComparer.OrdinalIgnoreCase);
            // Only the working entry's Deleted records whose GUID is in the action are used,
            // matched case-insensitively. A missing Deleted list yields no records.
            List<PlanHistoryDeleted> records = (entry.Deleted ?? new List<PlanHistoryDeleted>())
                .Where(d => wanted.Contains(d.Guid)).ToList();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                RecreateOutcome outcome = ExecuteRecreate(records);
                foreach (KeyValuePair<string, string> pair in outcome.Map) map[pair.Key] = pair.Value;
                failedOut.AddRange(outcome.Failed);
                string text = string.Format(CultureInfo.InvariantCulture, "Re-created {0} of {1} object(s) with new GUIDs (see recreated).", outcome.Map.Count, records.Count)
                              + (outcome.Failed.Count > 0 ? string.Format(CultureInfo.InvariantCulture, " {0} not re-created (see notRecreated).", outcome.Failed.Count) : string.Empty)
                              + (outcome.Notes.Count > 0 ? " Incomplete: " + string.Join(" | ", outcome.Notes.Take(5)) + "." : string.Empty);
                logger.LogInformation("obdedor_undo_plan: {Message}", text);
                // Re-creating even one object makes the action ok. Partial failures show through
                // notRecreated, and through Complete=false in Record.
                return new PlanCall(outcome.Map.Count > 0 ? "ok" : "failed", text, null, null, stopwatch.ElapsedMilliseconds, false);
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "obdedor_undo_plan: re-creating the deleted objects failed.");
                // When the whole call throws, every requested record is reported as not
                // re-created, with the exception's message.
                failedOut.AddRange(records.Select(r => new PlanUndoSkipDto(r.Guid, "not re-created: " + exception.Message)));
                return new PlanCall("failed", "Re-creating the deleted objects failed: " + exception.Message, null, null, stopwatch.ElapsedMilliseconds, false);
            }
        }

        /// <summary>Objects a step's answer reports as not finished: a batched call's own
        /// count (summary.notRun), or one for a batch whose complete flag is off.</summary>
        internal static int NotFinished(JsonObject result)
        {
            // Keys are matched case-insensitively through FieldOf. For example,
            // {"Summary":{"NotRun":3}} yields 3 and {"batch":{"complete":false}} yields 1. A
            // notRun of 0, or one that is not an int, falls through to the batch check.
            if (result == null) return 0;
            if (FieldOf(result, "summary") is JsonObject summary
                && FieldOf(summary, "notRun") is JsonValue cut && cut.TryGetValue<int>(out int cutCount)
                && cutCount > 0)
            {
                return cutCount;
            }
            if (FieldOf(result, "batch") is JsonObject batch
                && FieldOf(batch, "complete") is JsonValue complete && complete.TryGetValue<bool>(out bool ok)
                && !ok)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>The text for an action the undo's time limit cut: not run at all (left
        /// null), or not finished with left objects.</summary>
        internal static string NotFinishedText(UndoAction action, int? left)
        {
            // A null count means the deadline passed before the action started; any count means it
            // started and stopped part way.
            if (!left.HasValue)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "Not run: the undo's time limit ({0} s) ran out before this action; call {1} with the args listed to do it.",
                    ActionSeconds, action.Tool);
            }
            return string.Format(CultureInfo.InvariantCulture,
                "Not finished: the undo's time limit ({0} s) ran out with {1} object(s) of this action not restored; call {2} with the args listed for the rest.",
                ActionSeconds, left.Value, action.Tool);
        }

        private static bool RefuseBlocked(UndoPlan plan, PlanHistoryEntry entry)
        {
            // At most three blockers are quoted. With five blockers, three are shown followed by
            // "(2 more bolt group(s) alike.)".
            if (plan.Blockers.Count > 0)
            {
                throw new ArgumentException("Run '" + entry.RunId + "' cannot be undone now; nothing was changed: "
                    + string.Join(" ", plan.Blockers.Take(3))
                    + (plan.Blockers.Count > 3 ? " (" + (plan.Blockers.Count - 3).ToString(CultureInfo.InvariantCulture) + " more bolt group(s) alike.)" : string.Empty));
            }
            return true;
        }

        private PlanCall Unbolt(UndoAction action)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                (bool removed, string detail) = ExecuteUnbolt(action.Objects[0], action.Objects[1]);
                logger.LogInformation("obdedor_undo_plan: {Message}", detail);
                // The service call's own detail text becomes the message. False from
                // RemoveBoltedPart gives status failed, without an exception.
                return new PlanCall(removed ? "ok" : "failed", detail, null, null, stopwatch.ElapsedMilliseconds, false);
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "obdedor_undo_plan: taking {Part} out of bolt group {Group} failed.", action.Objects[1], action.Objects[0]);
                return new PlanCall("failed", "Taking the part out of the bolt group failed: " + exception.Message, null, null, stopwatch.ElapsedMilliseconds, false);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private (bool Removed, string Detail) ExecuteUnbolt(string group, string part)
        {
            // The call runs inside modelService.Execute like every other Tekla access here. It
            // returns whether the part was removed, with a text describing the outcome.
            return modelService.Execute(ToolName, model =>
                PlanHistoryOperations.RemoveBoltedPart(model, group, part));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private RecreateOutcome ExecuteRecreate(List<PlanHistoryDeleted> records)
        {
            return modelService.Execute(ToolName, model =>
                DeletedObjectRecreate.Recreate(model, records, logger));
        }

        /// <summary>Pure validation of the inputs: exactly one of runId, last and list, the parts
        /// given with the calls they belong to, and (1.21.0, TFS 31480476-21920) no real undo
        /// without an ask the user answered: confirm=true, a question the client cannot carry,
        /// otherwise the client is asked once (UserQuestions). Returns the run id to look for
        /// (null for last/list).</summary>
        internal static string Validate(string runId, bool last, bool list, bool dryRun, bool confirm,
            bool commit, bool canAsk)
        {
            // Callers that have no overwriteChanged flag validate as if it were false.
            return Validate(runId, last, list, dryRun, confirm, commit, canAsk, false);
        }

        internal static string Validate(string runId, bool last, bool list, bool dryRun, bool confirm,
            bool commit, bool canAsk, bool overwriteChanged)
        {
            // A whitespace-only runId counts as absent. For example, runId "r1" with last=true
            // gives chosen=2, and the call is refused with "Give only one".
            string named = string.IsNullOrWhiteSpace(runId) ? null : runId.Trim();
            int chosen = (named != null ? 1 : 0) + (last ? 1 : 0) + (list ? 1 : 0);
            if (chosen != 1)
            {
                throw new ArgumentException(chosen == 0
                    ? "Say which run: runId (from the obdedor_run_plan answer), last=true (the newest run not undone yet), or list=true to list them."
                    : "Give only one of runId, last=true and list=true.");
            }
            if (named != null && !PlanHistory.IsValidRunId(named))
            {
                throw new ArgumentException("runId '" + runId + "' is not a run id (letters, digits, '-' and '_', at most 40; list=true lists them).");
            }
            // Listing refuses every write flag, and dryRun must stay at its default of true.
            if (list && (!dryRun || confirm || commit || overwriteChanged))
            {
                throw new ArgumentException("list=true only lists the recorded runs; leave out dryRun, confirm, commit and overwriteChanged.");
            }
            // A real undo needs the ask answered: confirm=true, or a client that can carry the ask.
            if (!list && !dryRun && !confirm && !canAsk)
            {
                // Reached for a real undo when confirm is false and the client cannot carry a
                // question, so no question could ever be answered.
                throw new ArgumentException(ConfirmRefusal);
            }
            // Returns null for last and for list, and Find reads null as "newest not undone".
            return named;
        }

        /// <summary>Picks the entry to undo: the newest one not undone yet, or the named run of
        /// this model (the open model is the one that ran, or a copy of it: see PlanHistory).</summary>
        private static (string Path, PlanHistoryEntry Entry) Find(
            List<(string Path, PlanHistoryEntry Entry)> entries,
            string runId,
            string modelName,
            string modelPath,
            string folder)
        {
            (string Path, PlanHistoryEntry Entry) picked;
            if (runId == null)
            {
                // Undo entries are never picked, nor runs already undone, so last=true walks back
                // to the newest run still open.
                picked = entries.FirstOrDefault(e => e.Entry.Kind != "undo" && e.Entry.Undone == null);
                if (picked.Entry == null)
                {
                    throw new ArgumentException("No recorded run of model " + modelName + " is left to undo (history: " + folder + "). list=true lists what is recorded.");
                }
            }
            else
            {
                // The id is matched case-insensitively against every entry, undo entries included.
                // The kind check below then rejects an undo entry.
                picked = entries.FirstOrDefault(e => string.Equals(e.Entry.RunId, runId, StringComparison.OrdinalIgnoreCase));
                if (picked.Entry == null)
                {
                    // Up to five non-undo run ids, taken in list order, are suggested in the
                    // error.
                    List<string> recent = entries.Where(e => e.Entry.Kind != "undo").Take(5).Select(e => e.Entry.RunId).ToList();
                    throw new ArgumentException("No recorded run '" + runId + "' for model " + modelName + " (history: " + folder + ")."
                        + (recent.Count > 0 ? " Recent runs: " + string.Join(", ", recent) + "." : " Nothing is recorded yet."));
                }
            }
            PlanHistoryEntry entry = picked.Entry;
            if (entry.Kind == "undo")
            {
                throw new ArgumentException("Run '" + entry.RunId + "' is itself an undo (of run " + entry.Undoes + "); an undo cannot be undone. Run the plan again instead.");
            }
            if (entry.Undone != null)
            {
                throw new ArgumentException("Run '" + entry.RunId + "' was already undone at " + Time(entry.Undone.Time)
                    + " (undo " + entry.Undone.By + (entry.Undone.Complete ? string.Empty : ", which left some of it in place") + "). A run is undone once.");
            }
            // The path check applies only when the entry recorded one. Both paths are normalized
            // before they are compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(entry.ModelPath) && !string.Equals(Normalize(entry.ModelPath), Normalize(modelPath), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Run '" + entry.RunId + "' was made on the model in " + entry.ModelPath
                    + "; the open model is in " + modelPath + ". Open that model to undo it (a copy keeps the GUIDs, so undoing here would change the copy).");
            }
            return picked;
        }

        private static string Normalize(string path)
        {
            // Trailing separators are dropped so that "C:\Models\A\" and "C:\Models\A" compare
            // equal. When GetFullPath throws one of the listed exceptions, the raw path is only
            // trimmed.
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException)
            {
                return path.TrimEnd('\\', '/');
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private (string ModelName, string ModelPath) ExecuteIdentify(bool writes)
        {
            // The macro check runs only for a real undo. Listing and dry runs identify the model
            // even while a macro runs.
            return modelService.Execute(ToolName, model =>
            {
                if (writes)
                {
                    // A real undo is refused while a macro runs.
                    MacroGuard.ThrowIfMacroRunning();
                }
                return PlanHistoryOperations.Identify(model);
            });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Dictionary<string, Dictionary<string, string>> ExecuteFingerprints(
            List<string> ids,
            Dictionary<string, List<string>> udas)
        {
            // Every target is read once, without a count limit and within 120 s.
            return modelService.Execute(ToolName, model =>
                PlanHistoryOperations.Fingerprints(model, ids, udas,
                    int.MaxValue, TimeSpan.FromSeconds(120)));
        }

        /// <summary>One recorded step, through the same dispatch as obdedor_run_plan; dryRun and
        /// commit are held off (the undo commits once at the end, not per step).</summary>
        private async Task<PlanCall> Run(
            RequestContext<CallToolRequestParams> context,
            UndoAction action,
            string step,
            CancellationToken cancellationToken)
        {
            // An action whose tool is not registered fails without any call. The registry's reason
            // is not added to the message.
            if (!registry.TryGetTool(action.Tool, out McpServerTool tool, out string reason, out _))
            {
                return new PlanCall("failed", action.Tool + " is not registered.", null, null, 0, false);
            }

            // The recorded arguments are copied, and dryRun and commit are forced to false over
            // any recorded value. Each step therefore writes, and nothing is committed until the
            // undo's single commit.
            var arguments = new Dictionary<string, JsonElement>(action.Args, StringComparer.Ordinal)
            {
                ["dryRun"] = JsonSerializer.SerializeToElement(false),
                ["commit"] = JsonSerializer.SerializeToElement(false),
            };
            // Argument names the tool does not accept refuse the step with status refused before
            // it is dispatched.
            string badArgument = ToolArgumentCheck.FindProblem(tool, arguments.Keys);
            if (badArgument != null)
            {
                return new PlanCall("refused", badArgument, null, null, 0, false);
            }

            // The step id is passed to PlanDispatch together with the journal. Its PlanCall is
            // returned as the step's result.
            return await PlanDispatch.InvokeAsync(context, tool, tool.ProtocolTool.InputSchema,
                arguments, step, true, journal, logger, cancellationToken).ConfigureAwait(false);
        }

        private (bool? Committed, string Error) Commit(string message)
        {
            try
            {
                // A false return is passed back as committed=false with an explanatory error. It
                // is not thrown.
                bool committed = modelService.CommitChanges(message);
                return (committed, committed ? null : "Tekla's CommitChanges returned false; the changes may still be pending.");
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "obdedor_undo_plan: the commit failed.");
                // Assembly-load failures get the runtime diagnostics description; any other
                // exception is reported by its message.
                return (false, TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(exception)
                    ? TeklaRuntimeDiagnostics.Describe(exception) : exception.Message);
            }
        }

        /// <summary>Records the undo and marks the run undone. Returns a note when the record
        /// (or the mark) could not be written, without changing the undo's own result.</summary>
        private string Record(
            string folder,
            string path,
            PlanHistoryEntry entry,
            string undoRunId,
            string modelName,
            string modelPath,
            List<(UndoAction Action, PlanCall Call)> done,
            UndoPlan plan,
            bool committed,
            string commitMessage,
            string commitError,
            bool anyOk,
            Dictionary<string, string> recreated,
            int notRecreated)
        {
            // When nothing succeeded, no undo entry is written and the source run is left
            // unmarked, so it can still be undone.
            if (!anyOk) return null;
            try
            {
                DateTime now = DateTime.UtcNow;
                // The undo entry is written first and the source entry is rewritten second. When
                // the write succeeds but the rewrite throws, the note still says the run is not
                // marked undone.
                PlanHistory.Write(folder, new PlanHistoryEntry
                {
                    Kind = "undo",
                    RunId = undoRunId,
                    Time = now,
                    ModelName = modelName,
                    ModelPath = modelPath,
                    Committed = committed,
                    CommitMessage = commitMessage,
                    CommitError = commitError,
                    Undoes = entry.RunId,
                    Actions = done.Select(d => new PlanHistoryAction
                    {
                        Kind = d.Action.Kind,
                        Tool = d.Action.Tool,
                        What = d.Action.What,
                        Objects = d.Action.Objects,
                        Status = d.Call.Status,
                        Message = d.Call.Status == "ok" && d.Action.Kind != "recreate" ? null : PlanSteps.Cut(d.Call.Message, 400),
                    }).ToList(),
                    Recreated = recreated.Count == 0 ? null : new Dictionary<string, string>(recreated, StringComparer.OrdinalIgnoreCase),
                    Summary = "undo of " + entry.RunId + ": " + done.Count(d => d.Call.Status == "ok").ToString(CultureInfo.InvariantCulture)
                              + " of " + done.Count.ToString(CultureInfo.InvariantCulture) + " action(s) ok"
                              + (recreated.Count > 0 ? ", " + recreated.Count.ToString(CultureInfo.InvariantCulture) + " re-created" : string.Empty),
                });
                // Complete requires all of these: every action ok, no skips beyond objects already
                // gone, no notUndoable steps and no failed re-creates. Find and the list show
                // "left some of it in place" or "(partly)" otherwise.
                entry.Undone = new PlanHistoryUndone
                {
                    Time = now,
                    By = undoRunId,
                    Complete = done.All(d => d.Call.Status == "ok") && plan.Skipped.Count == plan.AlreadyGone && plan.NotUndoable.Count == 0 && notRecreated == 0,
                    Committed = committed,
                };
                PlanHistory.Rewrite(path, entry);
                return null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException || exception is NotSupportedException)
            {
                logger.LogWarning(exception, "obdedor_undo_plan: the undo could not be recorded in the change history.");
                // Only I/O, access, JSON and not-supported errors are caught here. Any other
                // exception propagates out of Record after the undo has already changed the model.
                return "The undo could not be recorded in the history (" + exception.Message + "), so the run is not marked undone: do not undo it again.";
            }
        }

        private static PlanUndoResultDto ListResult(
            List<(string Path, PlanHistoryEntry Entry)> entries,
            List<string> problems,
            string modelName,
            string folder)
        {
            // Rows come from the first MaxListed entries. Undo entries count their actions and
            // others count their steps. At most eight distinct tool names are listed, and modified
            // objects are counted distinct, case-insensitively.
            var rows = entries.Take(MaxListed).Select(e => e.Entry).Select(e => new PlanRunRowDto(
                e.RunId,
                e.Time,
                e.Kind,
                e.Kind == "undo" ? e.Actions?.Count ?? 0 : e.Steps.Count,
                (e.Kind == "undo"
                    ? e.Actions?.Select(a => a.Tool) ?? Array.Empty<string>()
                    : e.Steps.Select(s => s.Tool))
                    .Distinct(StringComparer.Ordinal).Take(8).ToList(),
                e.Created.Count,
                e.Modified.Select(m => m.Object).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                e.Committed,
                e.CommitMessage,
                e.Stopped,
                e.Undone == null ? null : Time(e.Undone.Time) + " by " + e.Undone.By + (e.Undone.Complete ? string.Empty : " (partly)"),
                e.Undoes,
                e.NotUndoable.Count,
                e.Deleted?.Count ?? 0,
                e.Kind == "call" ? e.Tool + ": " + e.Summary : e.Summary)).ToList();
            // The total count covers every loaded entry; a note is added when more entries exist
            // than MaxListed rows.
            string text = entries.Count == 0
                ? "Nothing of model " + modelName + " is recorded yet (history: " + folder + "). A obdedor_run_plan run that writes, and a write call with commit=true, are recorded."
                : string.Format(CultureInfo.InvariantCulture, "{0} recorded run(s) of model {1}, newest first{2}. Undo one with runId (dryRun first).",
                    entries.Count, modelName, entries.Count > MaxListed ? string.Format(CultureInfo.InvariantCulture, " (the newest {0} listed)", MaxListed) : string.Empty);
            // At most five unreadable-file problems are appended.
            if (problems.Count > 0) text += " Unreadable: " + string.Join("; ", problems.Take(5)) + ".";
            return new PlanUndoResultDto(true, "list", text, modelName, null, null, null, null, null, null, null,
                rows, folder, null, null, null);
        }

        private static string Summary(UndoPlan plan, int deleteCount, int recreateCount, int restoreCount, bool dryRun)
        {
            var parts = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "{0} {1} object(s) the run created", dryRun ? "would delete" : "deleted", deleteCount),
                string.Format(CultureInfo.InvariantCulture, "{0} {1} object(s) it modified", dryRun ? "would restore" : "restored", restoreCount),
            };
            // A real undo mentions re-creating whenever the plan had a recreate action, even when
            // recreateCount is 0. A dry run mentions it only for a positive count. The part is
            // inserted at index 1, which keeps the order delete, re-create, restore.
            if (recreateCount > 0 || plan.Actions.Any(a => a.Kind == "recreate") && !dryRun)
            {
                parts.Insert(1, string.Format(CultureInfo.InvariantCulture, "{0} {1} object(s) it deleted (new GUIDs)",
                    dryRun ? "would re-create" : "re-created", recreateCount));
            }
            if (plan.AlreadyGone > 0) parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} created object(s) already gone", plan.AlreadyGone));
            // Skips beyond AlreadyGone are the objects left alone. For example, 6 skipped with 2
            // already gone reports 4.
            int left = plan.Skipped.Count - plan.AlreadyGone;
            if (left > 0) parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} left alone (changed since the run, gone or not checkable: see skipped)", left));
            if (plan.NotUndoable.Count > 0) parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} step(s) cannot be undone (see notUndoable)", plan.NotUndoable.Count));
            return string.Join("; ", parts) + ".";
        }

        private static PlanUndoActionDto ActionDto(UndoAction action, string status, string message, bool withArgs)
        {
            // At most MaxListedObjects objects are shown per action. The arguments are serialized
            // only when withArgs is set.
            return new PlanUndoActionDto(action.Kind, action.Tool, action.What,
                action.Objects.Take(MaxListedObjects).ToList(), status, message,
                withArgs ? JsonSerializer.SerializeToElement(action.Args) : (JsonElement?)null);
        }

        private static IReadOnlyList<PlanUndoSkipDto> Skips(UndoPlan plan)
        {
            // Returns null rather than an empty list, and caps the list at MaxListedSkips.
            return plan.Skipped.Count == 0 ? null : plan.Skipped.Take(MaxListedSkips).ToList();
        }

        private static IReadOnlyList<string> Empty(List<string> items)
        {
            // Returns null for an empty list, and otherwise the same list instance.
            return items.Count == 0 ? null : items;
        }

        private static string Time(DateTime utc)
        {
            // The time is written in a fixed invariant format with " UTC" appended. It is
            // formatted as given, with no conversion.
            return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        }

        private static CallToolResult Answer(PlanUndoResultDto result)
        {
            // IsError mirrors Success. List and dry-run answers are always built with Success
            // true, so only a real undo with a non-ok action is flagged as an error.
            return new CallToolResult
            {
                Content = new List<ContentBlock> { new TextContentBlock { Text = JsonSerializer.Serialize(result, ToolJson.Options) } },
                IsError = !result.Success,
            };
        }

        internal static JsonNode FieldOf(JsonObject obj, string key)
        {
            // Returns the first property whose key matches case-insensitively. An absent key
            // yields the default pair, whose Value is null.
            return obj.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }
}
