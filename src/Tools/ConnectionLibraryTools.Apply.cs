using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Model;
using Task = System.Threading.Tasks.Task;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Lets you save how a joint is detailed and build that detail on other joints.
/// </summary>
public sealed partial class ConnectionLibraryTools
{
    private async Task<CallToolResult> ApplyOne(
        RequestContext<CallToolRequestParams> context,
        string name,
        string primary,
        IReadOnlyList<string>? secondaries,
        bool dryRun,
        bool confirm,
        bool commit,
        bool ignoreProfiles,
        string? commitMessage,
        bool allowExisting,
        bool preview,
        IReadOnlyList<string>? guids,
        bool includeAlreadyConnected,
        double tolerance,
        IReadOnlyList<AttributeOverrideDto>? attributes,
        string side,
        int? limit,
        int? rows,
        string? ambiguousMain,
        string? atPrimaryEnd,
        CancellationToken cancellationToken)
    {
        // The normalised side-plate option stays in effect until this method returns, when the
        // using disposes it.
        using var runOptions = ApplyRunOptions.Begin(OutputToolRunner.Run(_logger, "obdedor_apply_connection",
            () => SidePlateAtPrimaryEnd.Normalize(atPrimaryEnd)));

        // Build the plan and look the target tool up on the registry inside one run.
        var (plan, target) = OutputToolRunner.Run(_logger, "obdedor_apply_connection", () =>
        {
            var key = ConnectionLibrary.NormalizeName(name);
            side = JointPlans.NormalizeSide(side);
            // Any tolerance other than exactly 50 counts as given, so a single-joint call that
            // passes 50 explicitly is let through, while 49.9 or 51 is refused.
            if (guids != null || includeAlreadyConnected || limit != null || rows != null ||
                !string.IsNullOrWhiteSpace(ambiguousMain) || tolerance != 50d)
            {
                throw new ArgumentException(
                    "guids, includeAlreadyConnected, limit, rows, ambiguousMain and tolerance are for many joints at once: pass allJoints=true or joints.");
            }
            var overrides = LibraryAttributeOverrides.CheckShape(attributes, "attributes");
            // A primary alone is allowed. Secondaries without a primary are refused, because
            // leaving out the primary means using the Tekla selection.
            if (primary == null && secondaries != null)
                throw new ArgumentException("Give both primary and secondaries, or omit both to use the members selected in Tekla.");
            RequireConfirm(dryRun, confirm || _questions.CanAsk);

            var primaryGuid = primary == null
                ? null
                : ModelEditValidation.NormalizeGuids([primary], 1)[0];
            var secondaryGuids = secondaries == null ? null : ModelEditValidation.NormalizeGuids(secondaries, 10);
            var entryPlan = ExecutePlanApply(
                key, primaryGuid, secondaryGuids, ignoreProfiles, overrides, side, allowExisting);
            ModelContextProtocol.Server.McpServerTool? tool = null;
            // The tool is looked up only for a plan that was not refused. A refused plan returns
            // with a null tool, and both cases end as a refusal below.
            if (entryPlan.Refusal == null && !_registry.TryGetTool(entryPlan.Rule.Tool, out tool, out _, out _))
            {
                throw new InvalidOperationException(
                    $"{entryPlan.Rule.Tool} is not registered on this server.");
            }
            return (entryPlan, tool);
        });

        // The error result carries "Refused." when the tool is missing but the plan gave no
        // reason.
        if (plan.Refusal != null || target == null)
        {
            _logger.LogWarning("obdedor_apply_connection '{Name}' refused: {Refusal}", name, plan.Refusal);
            return Structured(Info(plan, dryRun, false, plan.Refusal ?? "Refused."), isError: true);
        }

        var joint = plan.Joint!;
        NotePictureJoint(joint.Primary.Guid, joint.Secondaries.FirstOrDefault()?.Guid);

        // The bypass only ever lets through this joint on these members (its guids, in this order).
        var targets = ConfirmTargets.Of(
            new[] { $"P:{joint.Primary.Guid}" }.Concat(joint.Secondaries.Select(s => $"S:{s.Guid}")),
            ApplyConfirmKind, plan.Entry.Name);
        // A confirm flag or an earlier answer that covers exactly these targets counts as asked.
        // Otherwise, when confirmation is active, a real run is stopped here, before any arguments
        // are built.
        bool askedAlready = confirm || ConfirmedByUser.Covers(ApplyConfirmKind, 1, targets);
        if (!askedAlready && !dryRun && ConfirmedByUser.IsActive(ApplyConfirmKind))
            throw AskFirst(1, string.Empty, targets);

        // BuildArguments fills this list with notes for the real run, and they are added to the
        // answer after the call.
        var planNotes = new List<string>();
        var arguments = BuildArguments(plan.Entry, plan.Rule, joint, target, dryRun, askedAlready, commit,
            commitMessage, allowExisting, preview, plan.Overrides, plan.ReferencePoint, plan.PlanTarget, side,
            planNotes);

        // Check the given names against the target tool's own declaration before anything runs: a misspelled field is
        // named, and nothing is built.
        var unknown = ToolArgumentCheck.FindUnknown(target, arguments.Keys);
        // A misspelled field is reported before any dry run or question, so nothing is built.
        if (unknown != null)
        {
            return Structured(Info(plan, dryRun, false, $"Saved connection '{plan.Entry.Name}' in {plan.LibraryPath}: {unknown}"), isError: true);
        }

        // Ask before the first building change: a dry run goes first, a refused dry run ends the call, and the question
        // carries what that dry run found.
        if (!dryRun && !askedAlready)
        {
            // This trial is always a dry run with confirmed and commit off, and its notes are not
            // collected, so the real run's planNotes are not doubled.
            var probe = BuildArguments(plan.Entry, plan.Rule, joint, target, dryRun: true, confirm: false, commit: false,
                commitMessage: null, allowExisting, preview: false, plan.Overrides, plan.ReferencePoint, plan.PlanTarget,
                side, notes: null);
            var (probeResult, reason) = await InvokeExplained(context, target, probe, plan.Rule.Tool, cancellationToken).ConfigureAwait(false);
            var probeInner = probeResult == null ? null : FirstObject(probeResult);
            // A missing result, an error flag or an inner success of false all end the call
            // without a question, since the real run would be refused too.
            if (probeResult == null || probeResult.IsError == true || InnerSuccess(probeInner) == false)
            {
                _logger.LogWarning("obdedor_apply_connection '{Name}': the dry run before the question was refused.", plan.Entry.Name);
                return probeResult == null
                    ? Structured(Info(plan, dryRun: true, false, $"Not built and nothing asked: the dry run of this joint was refused, so a real run would be too. {reason}"), isError: true)
                    : Merge(probeResult, Info(plan, dryRun: true, false,
                        "Not built and nothing asked: the dry run of this joint was refused, so a real run would be too. The builder's own dry-run result is the rest of this object."));
            }

            // The point the builder's dry run planned is used first. The plan's work point is the
            // fallback, and with neither the question names no place.
            var placedOn = PlannedPoint(probeInner) ?? (plan.PlanTarget?.Frame.WorkPoint is Vec3 w
                ? new[] { w.X, w.Y, w.Z }
                : null);
            var place = ExecutePlaceOf(placedOn);
            // With no secondaries the joint is a lone member, so the question speaks of a column.
            var building = joint.Secondaries.Count == 0
                ? $"the column {Named(joint.Primary)}"
                : $"the {string.Join(" and the ", joint.Secondaries.Select(Named))} into the {Named(joint.Primary)}";
            // The question is thrown rather than returned. The caller's answer comes back as a new
            // call that is covered by these same targets.
            throw AskFirst(1,
                $"Build the saved connection '{plan.Entry.Name}' ({plan.Rule.Tool}) on {building}{(place == null ? string.Empty : $" at {place}")}? Dry run: {PlannedText(InnerMessage(probeInner))}.", targets);
        }

        _logger.LogInformation("obdedor_apply_connection {Name} -> {Tool}, dryRun={DryRun}, primary {Primary}, secondaries {Secondaries}.",
            plan.Entry.Name, plan.Rule.Tool, dryRun, joint.Primary.Guid, string.Join(",", joint.Secondaries.Select(s => s.Guid)));
        try
        {
            var result = await Invoke(context, target, arguments, cancellationToken).ConfigureAwait(false);
            var note = $"Applied library connection '{plan.Entry.Name}' with {plan.Rule.Tool}{(dryRun ? " (dry run)." : ".")} The builder's own result is the rest of this object.";
            if (plan.Overrides != null)
            {
                note += $" Attributes set over the saved ones: {string.Join(", ", plan.Overrides.Overrides.Select(a => $"{a.Name}={a.Value}"))}." +
                    (plan.Overrides.Notes.Count > 0 ? " " + string.Join(" ", plan.Overrides.Notes) : string.Empty);
            }
            if (plan.ReferencePoint != null)
            {
                if (plan.Entry.Component?.Detail is { } memberDetail)
                {
                    note += string.Format(CultureInfo.InvariantCulture,
                        " The detail goes {0} of the member, reference point ({1:0.#}, {2:0.#}, {3:0.#}).",
                        memberDetail.Describe(), plan.ReferencePoint.X, plan.ReferencePoint.Y, plan.ReferencePoint.Z);
                }
            }
            if (planNotes.Count > 0)
                note += " " + string.Join(" ", planNotes);
            // The mirror note is added only for obdedor_run_plan with a side other than "same".
            // Other builders get no such text.
            if (plan.Rule.Tool == "obdedor_run_plan" && side != "same")
            {
                note += " Mirrored across the plane of the secondary's axis and up: plate contours and polygon welds " +
                    "reversed, beams' ends swapped, bolt rows (spacingY) reversed (not yet verified live: check that each " +
                    "plate's thickness side, the bolt rows and any plate-profile beam's position came out as the mirror image).";
            }
            // Read the joint back and say what is actually in the model.
            var verification = !dryRun && result.IsError != true
                ? plan.Rule.Tool == "obdedor_run_plan"
                    ? VerifyPlan(FirstObject(result), arguments, JointProfiles(joint), EntryProfiles(plan.Entry))
                    : VerifyInserted(plan.Entry, FirstObject(result), JointProfiles(joint), OverrideTexts(plan.Overrides))
                : null;
            if (verification != null) note += $" Verification: {verification.Summary}";
            note += PendingNote(dryRun, result.IsError != true, commit);
            return Merge(result, Info(plan, dryRun, result.IsError != true, note) with { Verification = verification });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var text = Explained(ex);
            // A failure that Explained can put into words becomes an error result the assistant
            // can read. Any other failure is logged and raised as an McpException.
            if (text != null)
            {
                _logger.LogWarning("obdedor_apply_connection '{Name}': {Tool} refused: {Message}", plan.Entry.Name, plan.Rule.Tool, text);
                return Structured(Info(plan, dryRun, false, text), isError: true);
            }
            _logger.LogError(ex, "obdedor_apply_connection: {Tool} failed.", plan.Rule.Tool);
            throw new McpException($"obdedor_apply_connection: {plan.Rule.Tool} failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The bulk case: every joint made of the entry's members (all of them, guids or joints), run under one time budget
    /// whose progress is closed when the run ends.
    /// </summary>
    private async Task<CallToolResult> ApplyMany(
        RequestContext<CallToolRequestParams> context,
        string name,
        string? primary,
        IReadOnlyList<string>? secondaries,
        bool dryRun,
        bool confirm,
        bool commit,
        bool ignoreProfiles,
        string? commitMessage,
        bool allowExisting,
        bool preview,
        bool allJoints,
        IReadOnlyList<string>? guids,
        IReadOnlyList<JointPairDto>? joints,
        bool includeAlreadyConnected,
        double tolerance,
        IReadOnlyList<AttributeOverrideDto>? attributes,
        string side,
        int? limit,
        int? rows,
        string? ambiguousMain,
        string? atPrimaryEnd,
        CancellationToken cancellationToken)
    {
        using var runOptions = ApplyRunOptions.Begin(OutputToolRunner.Run(_logger, "obdedor_apply_connection",
            () => SidePlateAtPrimaryEnd.Normalize(atPrimaryEnd)));
        var box = ApplyTimeBox.Start();
        // When rows is not given, the default row count is used. The finally closes the progress
        // on every exit, exceptions included, and uses the box's own final text when it set one.
        try { return await ApplyManyTimed(context, name, primary, secondaries, dryRun, confirm, commit, ignoreProfiles, commitMessage, allowExisting, preview, allJoints, guids, joints, includeAlreadyConnected, tolerance, attributes, side, limit, rows ?? JointLimits.FindListedJoints, ambiguousMain, box, cancellationToken).ConfigureAwait(false); }
        finally { box.EndProgress(box.FinalText ?? (dryRun ? "dry run done" : "done")); }
    }

    /// <summary>
    /// The bulk apply inside its time box: plans every joint (one question, where the client can
    /// be asked, about joints with other profiles and pairs whose main member is not measured, then
    /// planned again with the answers), confirms a real run, runs the joints or members, commits
    /// and answers with the rows and counts.
    /// </summary>
    private async Task<CallToolResult> ApplyManyTimed(
        RequestContext<CallToolRequestParams> context, string name, string? primary, IReadOnlyList<string>? secondaries,
        bool dryRun, bool confirm, bool commit, bool ignoreProfiles, string? commitMessage, bool allowExisting, bool preview,
        bool allJoints, IReadOnlyList<string>? guids, IReadOnlyList<JointPairDto>? joints, bool includeAlreadyConnected,
        double tolerance, IReadOnlyList<AttributeOverrideDto>? attributes, string side, int? limit, int rows,
        string? ambiguousMain, ApplyTimeBox box, CancellationToken cancellationToken)
    {
        string? mainProblem = null, forcedMain = null;
        try { forcedMain = AmbiguousMainRule.Normalize(ambiguousMain); }
        catch (ArgumentException ex) { mainProblem = ex.Message; }
        var scope = new ApplyConnectionScope
        {
            tools = this, name = name, side = side, primary = primary, secondaries = secondaries, mainProblem = mainProblem,
            forcedMain = forcedMain, allJoints = allJoints, joints = joints, guids = guids, tolerance = tolerance, limit = limit,
            includeAlreadyConnected = includeAlreadyConnected, rowsListed = rows, dryRun = dryRun, confirm = confirm,
            attributes = attributes, box = box, ignoreProfiles = ignoreProfiles, allowExisting = allowExisting,
            profileScope = DecisionScope.ForCall("applyProfiles"), mainScope = DecisionScope.ForCall("ambiguousMain", forcedMain),
        };
        var (plan, target) = scope.PlanInScopes();
        if (plan.Refusal == null && plan.Entry != null && _questions.CanAsk)
        {
            bool answered = false;
            if (scope.profileScope.Pending.Count > 0)
                answered |= (await AskOtherProfiles(plan.Entry, scope.profileScope).ConfigureAwait(false)).Outcome == DecisionOutcome.Answered;
            if (scope.mainScope.Pending.Count > 0)
                answered |= (await DecisionQuestions.AskAsync(_questions, _logger, "obdedor_apply_connection", scope.mainScope, scope.mainScope.Pending,
                    AmbiguousMainRule.Question(scope.mainScope.Pending, "obdedor_apply_connection"), AmbiguousMainRule.Options, AmbiguousMainRule.Labels,
                    "Main member", null).ConfigureAwait(false)).Outcome == DecisionOutcome.Answered;
            if (answered) (plan, target) = scope.PlanInScopes();
        }
        scope.plan = plan;
        scope.entry = plan.Entry!;
        var none = new List<BulkJointResultDto>();
        if (plan.Refusal != null)
            return Structured(BulkResult(plan, dryRun, none, null, null, plan.Refusal, box, 0, rows), isError: true);
        if (plan.Measuring != null)
            return Structured(BulkResult(plan, dryRun, none, null, null, MeasuringMessage(plan, plan.Measuring, dryRun, box), box, 0, rows), isError: false);
        if (!dryRun && !confirm && plan.RunCount > 0 && !ConfirmedByUser.Covers(ApplyConfirmKind, plan.RunCount, scope.ApplyTargets()))
            throw AskFirst(plan.RunCount, $"Build the saved connection '{plan.Entry!.Name}' ({plan.Rule.Tool}) on {plan.RunCount} {plan.Unit}{LeftText(plan)}?", scope.ApplyTargets());

        var (done, runError) = await RunAll(context, plan, target, dryRun, confirm, allowExisting, preview, side, box, cancellationToken,
            0, includeAlreadyConnected).ConfigureAwait(false);
        if (runError != null)
            return Structured(BulkResult(plan, dryRun, done, null, null, runError, box, 0, rows), isError: true);
        (plan, done) = SetConnectedAside(plan, done);
        int notRun = Math.Max(0, plan.RunCount - plan.Connected - done.Count);
        int built = done.Count(r => r.Success);
        bool? committed = null;
        string? commitError = null;
        if (!dryRun && commit && built > 0)
            (committed, commitError) = ExecuteCommit(commitMessage ?? "MCP: apply connection " + plan.Entry!.Name);
        NoteSearchRun(plan, done, dryRun, box);
        var membersUsed = dryRun && plan.FromSelection ? SelectionMembers() : null;
        string message = BulkMessage(plan, done.Count, built, done.Count - built, dryRun, commit, committed, commitError, notRun, box, includeAlreadyConnected) + membersUsed?.Hint;
        return Structured(BulkResult(plan, dryRun, done, committed, commitError, message, box, notRun, rows) with { MembersUsed = membersUsed }, isError: false);
    }

    /// <summary>
    /// The picked members in the order the answer names them: beams in Tekla's order (plate profiles left out), then polybeams.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SelectionMembersDto? SelectionMembers()
    {
        try
        {
            return _modelService.Execute("obdedor_apply_connection selection", _ =>
            {
                var picked = JointFinderOperations.ReadSelection();
                // Plate-profile beams are left out of the named list, but picked.Count still
                // counts every picked object, plates included.
                return SelectionHandBack.Describe(picked.OfType<Beam>()
                        .Where(b => !ConnectionSiteCheck.IsPlateProfile(b.Profile?.ProfileString))
                        .Select(b => b.Identifier.ID)
                        .Concat(picked.OfType<PolyBeam>().Select(p => p.Identifier.ID))
                        .ToList(), picked.Count);
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure must not end an apply the caller did not ask to inspect.
            _logger.LogInformation("obdedor_apply_connection: the selection was not read for the dry run's hand-back: {Message}", ex.Message);
            // A null result lets the apply go on without the selection hand-back.
            return null;
        }
    }

    /// <summary>
    /// The limit range, before anything is read: an out-of-range value is refused (not silently capped), and limit
    /// cannot go with includeAlreadyConnected, because it continues a big apply by skipping the already-connected joints.
    /// </summary>
    internal static void CheckLimit(int? limit, bool includeAlreadyConnected)
    {
        if (limit == null)
            return;
        // The range check is 1 to MaxBulkJoints inclusive. Zero and negative values are refused,
        // not treated as "no limit".
        if (limit < 1 || limit > MaxBulkJoints)
            throw new ArgumentException(
                $"limit must be between 1 and {MaxBulkJoints}. Without limit the call builds what fits in its time budget " +
                "(connections.applySecondsPerCall) and says how many are left.");
        // With includeAlreadyConnected, the joints already built would be counted again, so a
        // following call with limit would start on the same first joints.
        if (includeAlreadyConnected)
            throw new ArgumentException(
                "limit continues a big apply by skipping the joints that already carry the connection, so it cannot go with " +
                "includeAlreadyConnected=true (the next call would build the same first joints again).");
    }

    /// <summary>
    /// The " (the first N of M were checked...; K are left...)" text the answer and question carry when not every matching
    /// joint is in this call.
    /// </summary>
    private static string LeftText(BulkPlan plan) => plan.Left <= 0
        ? string.Empty
        : string.Format(CultureInfo.InvariantCulture,
            " (the first {0} of {1} were checked for this question; {2} are left for later calls)",
            plan.RunCount, plan.RunCount + plan.Left, plan.Left);

    /// <summary>
    /// The refusal when more matching joints/members were picked than one call takes: the ceiling is MaxBulkJoints per
    /// call (a safety maximum), and limit is the continuation - it builds the first N in a fixed order and the answer
    /// says how many are left, so the caller loops.
    /// </summary>
    internal static string OverCapRefusal(string what, int count, string detail, string selectWhat) =>
        $"{count} {what} would be {detail}; one call takes at most {MaxBulkJoints} (a safety maximum). Nothing was done: " +
        $"pass limit=N (at most {MaxBulkJoints}) to build the first N in a fixed order - the answer says how many are left, " +
        "and calling again continues, since the ones already built are skipped; or select fewer " + selectWhat + " (e.g. one floor or one area).";

    /// <summary>
    /// Build the rows of one apply: one row per detail member or one row per planned joint. With
    /// includeAlreadyConnected=true the already-connected joints' rows are kept as failed ones.
    /// </summary>
    private async Task<(List<BulkJointResultDto> Rows, string? RunError)> RunAll(
        RequestContext<CallToolRequestParams> context,
        BulkPlan plan,
        McpServerTool target,
        bool dryRun,
        bool confirm,
        bool allowExisting,
        bool preview,
        string side,
        ApplyTimeBox box,
        CancellationToken cancellationToken,
        int doneBefore = 0,
        bool includeAlreadyConnected = false,
        int asideBefore = 0)
    {
        // A plan with members is a detail plan, built one member at a time. Without members the
        // plan's joints are run. Only the joint path gets doneBefore, asideBefore and side.
        var (rows, runError) = plan.Members == null
            ? await RunJoints(context, plan, target, dryRun, confirm, allowExisting, preview, side, box, cancellationToken, doneBefore, asideBefore).ConfigureAwait(false)
            : await RunMembers(context, plan, target, dryRun, confirm, allowExisting, preview, box, cancellationToken).ConfigureAwait(false);
        // Connected rows are turned into failed ones only after the run, so the counts the run
        // used are unchanged.
        return (includeAlreadyConnected ? KeepConnectedAsFailed(rows) : rows, runError);
    }

    /// <summary>
    /// Keeps the already-connected joints in the answer without building over them: each of their rows becomes a
    /// failed one with the reason.
    /// </summary>
    internal static List<BulkJointResultDto> KeepConnectedAsFailed(List<BulkJointResultDto> rows) =>
        rows.Select(r => r.Status != ConnectedStatus ? r : r with
        {
            Status = "failed",
            Message = r.Message + " includeAlreadyConnected does not build over it: pass allowExisting=true to build anyway.",
        }).ToList();

    /// <summary>
    /// Detail-plan apply: one row per member of the plan, each built alone with its own reference point and attribute
    /// overrides. The run stops when the time budget says so.
    /// </summary>
    private async Task<(List<BulkJointResultDto> Rows, string? RunError)> RunMembers(
        RequestContext<CallToolRequestParams> context,
        BulkPlan plan,
        McpServerTool target,
        bool dryRun,
        bool confirm,
        bool allowExisting,
        bool preview,
        ApplyTimeBox box,
        CancellationToken cancellationToken)
    {
        var rows = new List<BulkJointResultDto>();
        var members = plan.Members!;
        box.BeginWork();
        for (var i = 0; i < members.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The budget is checked before each member, so a member that has started is always
            // finished. Members after the stop get no row.
            if (box.ShouldStop(rows.Count))
            {
                var done = rows.Count - Attempted(rows);
                // The left count adds the members this call never reached to plan.Left, the joints
                // held back for later calls.
                box.Progress(members.Count, members.Count,
                    StoppedProgressText(dryRun, "member", rows.Count - done, members.Count - done, (members.Count - rows.Count) + plan.Left));
                break;
            }
            var member = members[i];
            // Each member is built as a joint of its own with no secondaries.
            var memberJoint = new LibraryJoint(Member(member.Member), Array.Empty<LibraryMember>(), plan.FromSelection);
            // Overrides pair with members by position. Members past the end of a shorter list get
            // none.
            var overrides = plan.Overrides != null && i < plan.Overrides.Count ? plan.Overrides[i] : null;
            // Side is always "same" here: per-member builds are never mirrored.
            var arguments = BuildArguments(plan.Entry, plan.Rule, memberJoint, target, dryRun, confirm, false, null,
                allowExisting, preview, overrides, member.ReferencePoint, null, "same", notes: null);
            // The check is made only on the first member's arguments. A misspelling ends the run
            // with no rows and names the field once.
            if (i == 0)
            {
                // Check the given fields once against the target tool's own declaration: a misspelling is named before a
                // long run repeats it on every member.
                var unknown = ToolArgumentCheck.FindUnknown(target, arguments.Keys);
                // An empty row list with a run error means nothing was tried.
                if (unknown != null) return (new List<BulkJointResultDto>(), $"Saved connection '{plan.Entry.Name}' in {plan.LibraryPath}: {unknown}");
            }
            // Progress shows i of total before the build and i+1 after, so member 0 of 5 reads
            // "building member 1 of 5" and then "built member 1 of 5".
            box.Progress(i, members.Count, ProgressText(dryRun, "member", i, members.Count));
            var row = await RunTarget(context, target, arguments, index: i, primary: Applied(member.Member),
                secondary: null, end: member.End, spansTwoPrimaries: false, existingComponents: null, dryRun: dryRun, tool: plan.Rule.Tool,
                what: MemberName(member), cancellationToken).ConfigureAwait(false);
            // Verified on work actually done, never on the dry run.
            var verification = !dryRun && row.Success
                ? VerifyInserted(plan.Entry, row.Result as JsonObject, member.Member.Profile, OverrideTexts(overrides))
                : null;
            // The overrides are kept on the row, so the answer shows what was set on each member.
            rows.Add(row with { AttributeOverrides = overrides?.Overrides, Verification = verification });
            box.Progress(i + 1, members.Count, ProgressDoneText(dryRun, "member", i, members.Count));
        }
        return (rows, null);
    }

    /// <summary>
    /// The progress text before an item: what is being done to which one, of how many.
    /// </summary>
    internal static string ProgressText(bool dryRun, string unit, int index, int total) =>
        string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} of {3}", dryRun ? "checking" : "building", unit, index + 1, total);

    /// <summary>
    /// The progress text after an item: what was done to which one, of how many.
    /// </summary>
    internal static string ProgressDoneText(bool dryRun, string unit, int index, int total) =>
        string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} of {3}", dryRun ? "checked" : "built", unit, index + 1, total);

    /// <summary>
    /// When the time budget stopped the run: how many were done of how many, and how many are left.
    /// </summary>
    internal static string StoppedProgressText(bool dryRun, string unit, int done, int total) =>
        string.Format(CultureInfo.InvariantCulture, "time budget spent: {0} {1} of {2} {3}s, {4} left{5}",
            dryRun ? "checked" : "built", done, total, unit, total - done, dryRun ? string.Empty : " for the next call");

    /// <summary>
    /// The same, with leftAfter, what remains overall after this call: when that is more than what this call left
    /// undone, the text names the overall count instead.
    /// </summary>
    internal static string StoppedProgressText(bool dryRun, string unit, int done, int total, int leftAfter)
    {
        // Example: 3 done of 10 in this call, so 7 were left undone here. If 12 remain overall,
        // the text gives "3 members this call, 12 left". If leftAfter is 7 or less, the shorter
        // text gives "3 of 10 members, 7 left".
        if (leftAfter > total - done)
            return string.Format(CultureInfo.InvariantCulture, "time budget spent: {0} {1} {2}s this call, {3} left{4}",
                dryRun ? "checked" : "built", done, unit, leftAfter, dryRun ? " unchecked" : " for the next calls");
        return StoppedProgressText(dryRun, unit, done, total);
    }
}
