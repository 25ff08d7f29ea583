using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Tools;

public sealed partial class ConnectionLibraryTools
{
    /// <summary>Merges a later round into this one: the joints run by both, the later round's
    /// skips, and the rows, the later ones shifted past this round's.</summary>
    internal static (BulkPlanView Merged, List<BulkJointResultDto> Rows) MergeRoundView(
        BulkPlanView first,
        List<BulkJointResultDto> rows,
        BulkPlanView more,
        List<BulkJointResultDto> moreRows)
    {
        // A joint the later round skipped but this round ran exists now - built by this
        // round - so its skip is dropped wherever a ran joint names the same two members
        // and end; the joint keeps its built row and its count.
        var ran = new HashSet<string>(
            first.ToRun.Select(j => ApplySearchCache.JointKey(j.Primary.Id, j.Secondary.Id, j.End)),
            StringComparer.Ordinal);
        // A later skip with no secondary member has no joint key, so it is always kept. A missing
        // end is keyed as an empty string, so it matches only a ran joint whose end is also empty.
        var skipped = more.Skipped
            .Where(s => s.Secondary == null || !ran.Contains(
                ApplySearchCache.JointKey(s.Primary.Id, s.Secondary.Id, s.End ?? string.Empty)))
            .ToList();

        // The later round's rows, shifted past this round's joints.
        var shiftedRows = moreRows.Select(r => r with { Index = r.Index + first.ToRun.Count })
            .ToList();

        // Left, LeftByTime and Sized come from the later round only, because it ran last and its
        // counts describe the work still open. The first round's values are dropped.
        var merged = new BulkPlanView(
            first.ToRun.Concat(more.ToRun).ToList(),
            skipped,
            more.Left,
            more.LeftByTime,
            more.Sized);
        // This round's rows keep their indices. The later rows follow them, so with 4 joints run
        // here a later row 0 becomes row 4.
        return (merged, rows.Concat(shiftedRows).ToList());
    }

    /// <summary>The whole plan's merge of two rounds: MergeRoundView's joints, skips and rows,
    /// the later round's Left and LeftByTime, and the overrides and plan targets of both
    /// rounds, so the merged table still runs each joint with its own overrides.</summary>
    private static (BulkPlan Plan, List<BulkJointResultDto> Rows) MergeRound(
        BulkPlan first, List<BulkJointResultDto> rows, BulkPlan more, List<BulkJointResultDto> moreRows)
    {
        // Both plans are narrowed to views, so the joint and skip merge follows one rule for plans
        // and views alike.
        var (merged, mergedRows) = MergeRoundView(
            new BulkPlanView(first.ToRun, first.Skipped, first.Left, first.LeftByTime, first.SizedSecondsPerJoint), rows,
            new BulkPlanView(more.ToRun, more.Skipped, more.Left, more.LeftByTime, more.SizedSecondsPerJoint), moreRows);
        // The merged plan starts from the later round, so every field not set here, such as Rule,
        // Entry and Connected, is the later round's.
        var plan = more with
        {
            ToRun = merged.ToRun,
            Skipped = merged.Skipped,
            Left = merged.Left,
            LeftByTime = merged.LeftByTime,
            SizedSecondsPerJoint = merged.Sized,
            Overrides = MergeOverrides(first.Overrides, first.ToRun.Count, more.Overrides),
        };
        // PlanTargets line up with ToRun by position. They are joined only when both rounds have
        // them; otherwise the later round's list, which may be null, stands.
        plan = plan with { PlanTargets = first.PlanTargets != null && more.PlanTargets != null
            ? first.PlanTargets.Concat(more.PlanTargets).ToList()
            : more.PlanTargets };
        // The search counts stay those of the first round, which did the search.
        plan = plan with { SearchReused = first.SearchReused, SearchMiss = first.SearchMiss };
        return (plan, mergedRows);
    }

    /// <summary>The progress line of a call that leaves work for later calls: how many units
    /// it built (a dry run checked them instead) and how many are left.</summary>
    internal static string LeftProgressText(bool dryRun, string unit, int done, int left) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "{0}: {1} {2} {3}s this call, {4} left{5}",
            dryRun ? "dry run done" : "done",
            dryRun ? "checked" : "built",
            done,
            unit,
            left,
            dryRun ? " unchecked" : " for the next calls");

    /// <summary>The text a member shows in the question's message - profile and id</summary>
    private static string MemberName(DetailMemberTarget m) =>
        DetailBatch.MemberName(m.Member.Profile, m.Member.Id, m.At);

    /// <summary>Runs the resolved joints one after another with the resolved overrides, building
    /// each (or checking it in a dry run). A joint's own failure lands on its row; only a tool
    /// that no longer takes the arguments the rule writes stops the run with a failure text.
    /// A plan's PlanTargets give each joint its extra members and its plan variant.</summary>
    private async Task<(List<BulkJointResultDto>? Rows, string? Failure)> RunJoints(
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
        int doneBefore = 0, int asideBefore = 0)
    {
        // Rows hold only the joints this call reached. A stop by the time box leaves the rest out.
        var rows = new List<BulkJointResultDto>();
        bool isPlan = plan.Rule.Tool == "obdedor_run_plan";
        box.BeginWork();

        // The progress total is this call's planned share plus the joints left for later
        // calls; doneBefore counts the joints an earlier set of the same pass already did, so
        // the count goes on from there instead of starting over at 0 for every set.
        int planned = doneBefore + plan.ToRun.Count;
        // For example, 10 done in earlier sets, 5 planned now and 20 left gives a total of 35 and
        // a planned count of 15.
        int progressTotal = planned + plan.Left;
        for (int i = 0; i < plan.ToRun.Count; i++)
        {
            // A cancel ends the whole run with an exception rather than a stop text.
            cancellationToken.ThrowIfCancellationRequested();

            // When the time box runs out, the call reports the joints it finished and how many
            // are left instead of being cut off: a joint that has not begun cannot have written.
            if (box.ShouldStop(doneBefore + rows.Count))
            {
                // This counts the rows found already connected, earlier ones included. It is taken
                // off both the done count and the planned count, so joints that were not attempted
                // do not show as work. For example, with 1 set aside before and 5 rows of which 2
                // are connected, it is 3.
                int attempted = asideBefore + rows.Count - Attempted(rows);
                // The bar is set full on a stop. The text carries the real counts.
                box.Progress(progressTotal, progressTotal,
                    StoppedProgressText(dryRun, "joint",
                        doneBefore + rows.Count - attempted,
                        planned - attempted,
                        plan.ToRun.Count - rows.Count + plan.Left));
                // The loop is left without running the joint at i. Rows hold only finished joints.
                break;
            }

            var joint = plan.ToRun[i];
            // Overrides are matched to joints by position. A joint past the end of the list runs
            // with none.
            var overrides = plan.Overrides != null && i < plan.Overrides.Count ? plan.Overrides[i] : null;
            var notes = new List<string>();
            var planTarget = plan.PlanTargets != null && i < plan.PlanTargets.Count ? plan.PlanTargets[i] : null;
            var frame = Member(joint.Primary);
            // The secondary member always comes first among the other members, ahead of any extra
            // members from the plan.
            var others = new List<LibraryMember> { Member(joint.Secondary) };
            others.AddRange((planTarget?.Others ?? Array.Empty<PlanExtra>())
                .Select(o => new LibraryMember(o.Id, o.NumericId, o.Profile)));
            var joinTarget = new LibraryJoint(frame, others, plan.FromSelection);
            var arguments = BuildArguments(plan.Entry, plan.Rule, joinTarget, target, dryRun, confirm, false, null, allowExisting, preview, overrides, null, planTarget, side, notes);

            // Every joint of one batch builds the same argument names, so a tool that no longer
            // takes one of them is caught at the first joint. The check reads the tool's own
            // table, so no rule's spelling can drift out of sync with it.
            if (i == 0 && ToolArgumentCheck.FindUnknown(target, arguments.Keys) is { } stale)
            {
                // The failure comes with an empty row list, so no row of this batch is reported.
                return (new List<BulkJointResultDto>(),
                    "Saved connection '" + plan.Entry.Name + "' in " + plan.LibraryPath + ": " + stale);
            }

            // Progress is sent before the joint runs and again after it. A long joint then shows
            // which one is under way.
            box.Progress(doneBefore + i, progressTotal, ProgressText(dryRun, "joint", doneBefore + i, planned));
            var result = await RunJoint(context, target, arguments, i, joint, dryRun, plan.Rule.Tool, cancellationToken).ConfigureAwait(false);

            // A plan run is checked against the plan, any other tool against the saved
            // connection's attributes; dry runs and failures are not checked.
            string sizes = joint.Primary.Profile + "/" + joint.Secondary.Profile;
            // Verification stays null for dry runs and failed joints.
            var verification = !dryRun && result.Success
                ? isPlan
                    ? VerifyPlan(result.Result as JsonObject, arguments, sizes, EntryProfiles(plan.Entry))
                    : VerifyInserted(plan.Entry, result.Result as JsonObject, sizes, OverrideTexts(overrides))
                : null;

            // Per joint: the attribute overrides it ran with, the verification, and the notes
            // the argument building made, added to the run's message.
            rows.Add(result with
            {
                AttributeOverrides = overrides?.Overrides,
                Verification = verification,
                Message = notes.Count == 0 ? result.Message : result.Message + " " + string.Join(" ", notes),

                // The plan variant the joint belongs to.
                Variant = isPlan && planTarget != null
                    ? JointPlans.VariantOfSeveral(plan.Entry.Plan, planTarget.Frame, side, planTarget.Others)
                    : null,
            });
            // The text names the joint by its index before the step, while the count moves one
            // past it.
            box.Progress(doneBefore + i + 1, progressTotal, ProgressDoneText(dryRun, "joint", doneBefore + i, planned));
        }

        // A null failure means the run ended normally or by the time box.
        return (rows, null);
    }

    /// <summary>A joint's own label in a question: the saved label when the saving user gave
    /// one, else the member pair it joins - the ids of both next to it</summary>
    private static string JointName(FoundJointDto joint) =>
        (string.IsNullOrWhiteSpace(joint.Name)
            ? "the " + joint.Secondary.Profile + " into the " + joint.Primary.Profile
            : joint.Name)
        + string.Format(CultureInfo.InvariantCulture, " ({0} into {1})",
            joint.Secondary.Id, joint.Primary.Id);

    /// <summary>A member's label in a question and the setup read: profile and id.</summary>
    private static string Named(LibraryMember member) =>
        member.Profile + " (" + member.Id.ToString(CultureInfo.InvariantCulture) + ")";

    /// <summary>The refusal the apply sends back when a real run is not confirmed: the refusal
    /// text, with the typed confirm record - kind, joint count, title, question and targets -
    /// the host reads instead of the text.</summary>
    private static McpException AskFirst(int joints, string question, string targets) =>
        new(
            "obdedor_apply_connection: " + ApplyConfirmRefusal,
            new ConfirmRequiredException(
                ApplyConfirmRefusal, ApplyConfirmKind,
                joints,
                "Apply saved connection",
                question,
                targets));

    /// <summary>The ids of the objects the user has selected, for the question's targets. A
    /// failure to read them is logged and a fallback text stands in, so the user gets a
    /// question either way.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private IEnumerable<string> SelectionIds()
    {
        // Only non-cancel failures are caught, so a cancel still ends the call.
        try
        {
            return _modelService.Execute("obdedor_apply_connection selection", _ =>
                JointFinderOperations.ReadSelection().Select(o => o.Identifier.ID.ToString(CultureInfo.InvariantCulture)).ToList());
        }
        catch (Exception ex) when (IsNotCancel(ex))
        {
            _logger.LogInformation("obdedor_apply_connection: the selection was not read for the question's targets: {Message}", ex.Message);
            // The question still lists a target line when the selection cannot be read.
            return new[] { "(selection unread)" };
        }
    }

    /// <summary>Any failure but a cancel</summary>
    private static bool IsNotCancel(Exception ex) => ex is not OperationCanceledException;

    /// <summary>A headline for a builder's planned message: a leading "DRY RUN:" cut, only the
    /// first sentence, trailing full stops and a trailing " planned" cut; long texts cut with
    /// an ellipsis</summary>
    internal static string PlannedText(string message)
    {
        // A null, empty or blank message gives a fixed pointer to the result instead of an empty
        // headline.
        if (string.IsNullOrWhiteSpace(message))
        {
            return "see its result";
        }

        string text = message.Trim();
        if (text.StartsWith("DRY RUN:", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix match ignores case, but the cut goes by the prefix's length, so "dry
            // run:" is cut the same way.
            text = text.Substring("DRY RUN:".Length).Trim();
        }

        // The first sentence: only the first one goes to a headline that is itself a sentence.
        int sentenceEnd = text.IndexOf(". ", StringComparison.Ordinal);
        // A sentence ends at ". " only. A full stop at the end or inside a number does not split
        // it. ". " at position 0 keeps the whole text. For example, "DRY RUN: Plate P1 planned.
        // Bolts added." gives "Plate P1".
        text = (sentenceEnd > 0 ? text.Substring(0, sentenceEnd) : text).TrimEnd('.');
        if (text.EndsWith(" planned", StringComparison.Ordinal))
        {
            // The cut is case-sensitive and happens once, after the full stops are trimmed.
            text = text.Substring(0, text.Length - " planned".Length);
        }

        // At most 300 characters are kept, plus "..."; a 301-character text becomes 303
        // characters.
        return text.Length <= 300 ? text : text.Substring(0, 300) + "...";
    }

    /// <summary>The centroid of the corners of the first planned plate, or null when the result
    /// carries no plate or a corner without x, y and z.</summary>
    private static double[]? PlannedPoint(JsonObject result)
    {
        var geometry = Prop(result, "plannedGeometry") as JsonObject;
        // Only the first plate is read. Later plates never move the point.
        if (geometry == null || Prop(geometry, "plates") is not JsonArray plates || plates.Count == 0
            || plates[0] is not JsonObject plate
            || Prop(plate, "corners") is not JsonArray corners || corners.Count == 0)
        {
            return null;
        }

        // The mean of the plate's corners.
        double x = 0, y = 0, z = 0;
        foreach (var corner in corners)
        {
            if (corner is not JsonObject c || Number(c, "x") is not double cx || Number(c, "y") is not double cy
                || Number(c, "z") is not double cz)
            {
                // One corner without a number for x, y or z makes the whole point null rather than
                // a mean of the rest.
                return null;
            }

            x += cx;
            y += cy;
            z += cz;
        }

        // The corners were checked to be non-empty, so there is no division by zero. For example,
        // corners (0,0,0), (2,0,0), (2,2,0) and (0,2,0) give (1,1,0).
        return new[] { x / corners.Count, y / corners.Count, z / corners.Count };
    }

    /// <summary>
    /// A missing property or a value that does not read as a double gives null.
    /// </summary>
    private static double? Number(JsonObject obj, string name) =>
        Prop(obj, name) is JsonValue v && v.TryGetValue<double>(out double d) ? d : null;

    /// <summary>Calls a tool with the same context and turns an explained refusal into a text to
    /// show next to the plan; any other failure is logged and comes back as a failure.</summary>
    private async Task<(CallToolResult? Result, string? Explained)> InvokeExplained(
        RequestContext<CallToolRequestParams> context,
        McpServerTool target,
        Dictionary<string, JsonElement> arguments,
        string tool,
        CancellationToken cancellationToken)
    {
        try
        {
            return (await Invoke(context, target, arguments, cancellationToken).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            string? explained = Explained(ex);
            if (explained != null)
            {
                // An explained refusal comes back as text with no result. It is not logged as an
                // error.
                return (null, explained);
            }

            _logger.LogError(ex, "obdedor_apply_connection: {Tool} failed.", tool);
            // Any other failure ends the call, unlike in RunTarget, where it lands on a row.
            throw new McpException($"obdedor_apply_connection: {tool} failed: {ex.Message}", ex);
        }
    }

    /// <returns>a finished run's row</returns>
    private Task<BulkJointResultDto> RunJoint(
        RequestContext<CallToolRequestParams> context,
        McpServerTool target,
        Dictionary<string, JsonElement> arguments,
        int index,
        FoundJointDto joint,
        bool dryRun,
        string tool,
        CancellationToken cancellationToken)
    {
        // Each existing component reads as name, number and Guid, or the numeric id when it has no
        // Guid. A joint with none passes null rather than an empty list.
        var ids = joint.ExistingComponents is { Count: > 0 } existing
            ? existing.Select(c => string.Format("{0} ({1}) {2}", c.Name, c.Number, c.Guid ?? c.Id.ToString(CultureInfo.InvariantCulture))).ToList()
            : null;
        // The label names the index and both member ids, so log lines can be traced to one joint.
        return RunTarget(context, target, arguments, index, Applied(joint.Primary), Applied(joint.Secondary),
            joint.End, joint.SpansTwoPrimaries, ids, dryRun, tool,
            "joint " + index.ToString(CultureInfo.InvariantCulture) + " (" + joint.Primary.Id.ToString(CultureInfo.InvariantCulture) + "/" + joint.Secondary.Id.ToString(CultureInfo.InvariantCulture) + ")",
            cancellationToken, joint.MainBy);
    }

    /// <summary>The rows of a run that were really attempted: all but those the builder found
    /// already connected.</summary>
    internal static int Attempted(IEnumerable<BulkJointResultDto> rows) =>
        rows.Count(r => r.Status != ConnectedStatus);

    /// <summary>A round's rows split into the joints that were attempted and the skipped lines
    /// of the joints found already connected.</summary>
    internal static (List<BulkJointResultDto> Attempted, List<BulkSkippedJointDto> Skipped)
        SplitConnected(IReadOnlyList<BulkJointResultDto> rows)
    {
        var attempted = new List<BulkJointResultDto>();
        var skipped = new List<BulkSkippedJointDto>();
        foreach (var r in rows)
        {
            // The already-connected status is the only one moved. Failed and refused rows stay
            // attempted.
            if (r.Status == ConnectedStatus)
            {
                skipped.Add(new BulkSkippedJointDto(r.Primary, r.Secondary, r.End,
                    ConnectedStatus, r.Message));
            }
            else
            {
                attempted.Add(r);
            }
        }
        return (attempted, skipped);
    }

    /// <summary>Runs one target's tool and turns the answer into one row: built, dry run, failed,
    /// refused, or already connected when the builder only found plates or bolts already there.
    /// A target's own refusal or failure lands on that row only.</summary>
    private async Task<BulkJointResultDto> RunTarget(
        RequestContext<CallToolRequestParams> context,
        McpServerTool target,
        Dictionary<string, JsonElement> arguments,
        int index,
        AppliedMemberDto primary,
        AppliedMemberDto? secondary,
        string end,
        bool spansTwoPrimaries,
        IReadOnlyList<string>? existingComponents,
        bool dryRun,
        string tool,
        string what,
        CancellationToken cancellationToken,
        string? mainBy = null)
    {
        // The watch is open for the whole call, so it gathers the lines the builder wrote during
        // this joint. It is disposed when the row is made, on every path.
        using var existing = ExistingConnectionSignal.Watch();
        try
        {
            NotePictureJoint(primary.Guid, secondary?.Guid);
            var result = await Invoke(context, target, arguments, cancellationToken).ConfigureAwait(false);
            var inner = FirstObject(result);
            // A result with no IsError, or an inner object with no success flag, counts as
            // success. Only an explicit false fails it.
            bool success = result.IsError != true && (InnerSuccess(inner) ?? true);
            var lines = existing.Lines;

            // A plan run is never read as already connected.
            if (!success && tool != "obdedor_run_plan" && ExistingConnectionSignal.OnlyExisting(inner, lines))
            {
                return new BulkJointResultDto(index, primary, secondary, end, ConnectedStatus, false,
                    "Already connected (the builder found its plates or bolts there): " + ExistingConnectionSignal.Short(lines),
                    spansTwoPrimaries, existingComponents, null, null, null, null);
            }

            // A blank runId is kept as null rather than as an empty text.
            string? runId = Prop(inner, "runId") is JsonValue runValue
                && runValue.TryGetValue<string>(out string? id) && !string.IsNullOrWhiteSpace(id) ? id : null;
            StripRepeatedHints(inner);
            // Hints are stripped from the inner object before its message is read. The fallback
            // chain always yields a message, even with no text in the answer.
            string message = StripHintSentences(InnerMessage(inner) ?? TextOf(result) ?? (success ? "Done." : tool + " reported a failure."));

            // The first row and failed rows keep the whole result; later rows keep a reduced one,
            // and a dry run's later rows none unless it carries notes.
            return new BulkJointResultDto(index, primary, secondary, end,
                !success ? "failed" : dryRun ? "dry-run" : "built",
                success, message, spansTwoPrimaries, existingComponents,
                index == 0 || !success ? inner : dryRun && !HasNotes(inner) ? null : Reduce(inner),
                null, null, runId)
            {
                MainBy = mainBy,
                Reason = success ? null : ApplyFailureReasons.Short(inner, message),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A refusal explained by the builder becomes a refused row and a warning. Anything
            // else becomes a failed row.
            string? explained = Explained(ex);
            if (explained != null)
            {
                _logger.LogWarning("obdedor_apply_connection {What}: {Tool} refused: {Message}", what, tool, explained);
                return new BulkJointResultDto(index, primary, secondary, end, "refused", false, explained,
                    spansTwoPrimaries, existingComponents, null, null, null, null)
                {
                    MainBy = mainBy,
                    Reason = ApplyFailureReasons.Short(null, explained),
                };
            }

            _logger.LogError(ex, "obdedor_apply_connection {What}: {Tool} failed.", what, tool);
            string failure = tool + " failed: " + ex.Message;
            return new BulkJointResultDto(index, primary, secondary, end, "failed", false, failure,
                spansTwoPrimaries, existingComponents, null, null, null, null)
            {
                MainBy = mainBy,
                Reason = ApplyFailureReasons.Short(null, failure),
            };
        }
    }

    /// <summary>Moves a round's already-connected rows into the plan's skipped joints and counts
    /// them as connected; the attempted rows stay.</summary>
    private static (BulkPlan Plan, List<BulkJointResultDto> Rows) SetConnectedAside(
        BulkPlan plan, List<BulkJointResultDto> rows)
    {
        var (attempted, aside) = SplitConnected(rows);
        // With nothing connected, the same plan and the same row list come back unchanged.
        if (aside.Count == 0)
        {
            return (plan, rows);
        }

        // Connected grows by exactly the rows moved. The attempted rows replace the input list.
        plan = plan with
        {
            Skipped = plan.Skipped.Concat(aside).ToList(),
            Connected = plan.Connected + aside.Count,
        };
        return (plan, attempted);
    }

    /// <summary>Strips the commit hint, the "NOT committed" note and the undo record from a row's
    /// message, sentence by sentence; the row keeps its other sentences, and a message made of
    /// nothing but such sentences stays as it is.</summary>
    internal static string StripHintSentences(string text)
    {
        // Messages without any marker come back as the same string, with no split.
        if (text.IndexOf("obdedor_commit_changes", StringComparison.Ordinal) < 0
            && text.IndexOf("NOT committed", StringComparison.Ordinal) < 0 && text.IndexOf("Recorded for undo", StringComparison.Ordinal) < 0)
        {
            return text;
        }

        // The hint sentences are recognised by their own markers.
        var kept = Regex.Split(text, @"(?<=\.)\s+").Where(s =>
            s.IndexOf("obdedor_commit_changes", StringComparison.Ordinal) < 0
            && s.IndexOf("NOT committed", StringComparison.Ordinal) < 0 && s.IndexOf("Recorded for undo", StringComparison.Ordinal) < 0).ToList();
        // If every sentence is a hint, the original text stays, so a row is never left with an
        // empty message.
        return kept.Count == 0 ? text : string.Join(" ", kept);
    }
}
