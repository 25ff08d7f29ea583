/*
 * ModifyHandles first resolves what the edits refer to once for the whole call: grid locations and
 * the solids of clear-from members. It then plans every part without touching the model, sharing
 * one EditStats so each edit is judged against all parts together. Only after RefuseUnmatched
 * passes and the attached objects of the parts to change are read does it apply the open plans one
 * by one, then commit and build a summary and message from all rows. Planning runs through Plan to
 * PlanBeam or PlanContour and ends in Finish, which either settles the part's row or hands a
 * PartPlan to Apply. Apply writes the points, calls Modify and reads the part back, putting it
 * back with RestorePoints when it loses its solid; MeasureClearances and CornerClashes serve the
 * clear-from edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using static TeklaMcpServer.Services.ModelEditValidation;
using SolidType = Tekla.Structures.Model.Solid.SolidCreationTypeEnum;

namespace TeklaMcpServer.Services;

// Moves the stored points of contour plates and polybeams, and the two points of beams, in place on
// the parts that already exist, so each part keeps its identity. Every part is planned and checked
// first: an edit that cannot be resolved, lands on or next to an arc point, or gives an invalid shape
// refuses that part unchanged. After Modify the points, chamfers, attached objects, evaluated outline
// and area are read back and compared with the plan; a part whose solid can no longer be built is
// restored to its previous points.
internal static class PartHandleOperations
{
    // Read-back and no-move thresholds, in mm.
    private const double ReadBackMm = 0.1;
    /// <summary>
    /// A point that moves no more than this counts as unmoved: Finish uses it to report an
    /// unchanged part, Apply to skip writing a contour point, and the mutation log to list only
    /// moved points.
    /// </summary>
    private const double NoMoveMm = 1e-3;
    /// <summary>
    /// A near match is ambiguous when the second-best candidate is also within nearTolerance and
    /// less than this much farther than the best.
    /// </summary>
    private const double AmbiguityMm = 1.0;
    /// <summary>
    /// Each clearance ray starts this far inside the edge, so a surface the plate already overlaps
    /// is still found, at a negative distance.
    /// </summary>
    private const double OverlapSearchMm = 10.0;
    /// <summary>
    /// Samples within this of the median agree with it; MeasureClearances needs three agreeing
    /// samples, and also uses this margin to flag one end coming closer.
    /// </summary>
    private const double AgreeMm = 1.0;
    /// <summary>
    /// An edge offset smaller than this means the edge already has the gap; CornerClashes uses it
    /// as the least reach or shortfall worth reporting.
    /// </summary>
    private const double AtGapMm = 0.05;

    /// <summary>
    /// One instance is shared by every Plan call of a ModifyHandles call, filled while parts are
    /// planned and read by RefuseUnmatched before any part is applied.
    /// </summary>
    private sealed class EditStats
    {
        // True once any guid of the call resolved to a model object, so "this edit matched
        // nothing" can be told apart from "nothing in the call was found".
        public bool AnyResolved { get; set; }
        // Edits that apply to the kind of at least one part of the call.
        public HashSet<int> KindMatched { get; } = new();
        // Edits that matched a point or an edge on some part of the call.
        public HashSet<int> Matched { get; } = new();
        // The closest near match seen for each edit, across every part of the call: distance,
        // part guid and handle index. Only for the refusal message.
        public Dictionary<int, (double Distance, string Part, int Handle)> Closest { get; } = new();
    }
    /// <summary>
    /// Works in two passes: every resolved part is first planned, which reads the model but changes
    /// nothing, and only when no edit is left unmatched does a second pass call Apply on each plan
    /// still open. A part whose outcome planning already decided (skipped, refused, failed,
    /// unchanged or a dry-run result) carries its row in plan.Done and never reaches Apply. The
    /// commit, summary and message are built from the rows of both passes, and the answer may be
    /// cut down to the rows that need a look.
    /// </summary>
    public static PartHandleResultDto ModifyHandles(Model model, List<string> guids,
        IReadOnlyList<ValidatedHandleEdit> edits, double nearTolerance, bool dryRun, bool commit,
        string commitMessage, ILogger logger)
    {
        // Resolution runs before the macro check, so its errors are raised even on the apply path
        // during a macro.
        var resolved = ModelEditOperations.ResolveGuidsOrSelection(
            model, guids, 10000, "modify the handles of", "guids");
        // A dry run changes nothing in the model, so only the apply path must refuse during a
        // macro.
        if (!dryRun)
            MacroGuard.ThrowIfMacroRunning();

        // Everything below runs on the global work plane, so resolved locations, target solids and
        // stored points are compared in one coordinate system.
        return GlobalPlane.Run(model, () =>
        {
            // Locations given by grid lines, resolved once for the whole call.
            var locations = ResolveLocations(model, edits);
            // Clear-from solids, read once instead of once per selected part.
            var targets = ResolveClearTargets(model, edits);
            // Shared by all parts: each Plan call records what its edits matched, so matching is
            // judged over the whole call rather than per part.
            var stats = new EditStats();
            var plans = new List<PartPlan>(resolved.Count);
            for (var i = 0; i < resolved.Count; i++)
            {
                // A guid that does not resolve becomes a failed row from Plan instead of stopping
                // the loop.
                plans.Add(Plan(model, resolved[i], edits, locations, targets, nearTolerance, dryRun, stats, logger));
                ReportProgress(i + 1, resolved.Count, 0, "planned");
            }

            // An edit that applies to no part in the call, or a near edit that found nothing on
            // any part, refuses the whole call.
            RefuseUnmatched(edits, stats, nearTolerance);

            // Attached objects are read after planning and before any Modify, for the parts that
            // will be changed.
            var contactReader = dryRun ? null : new AttachedContactReader(model, logger);
            // Only open plans with a part are passed, each with what
            // AttachedContactCheck.MovedHandles derives from its planned before and after points,
            // and all of this happens before the first Modify.
            if (contactReader != null)
                foreach (var plan in plans.Where(p => p.Done == null && p.Part != null))
                    contactReader.Before(plan.Part!, AttachedContactCheck.MovedHandles(plan.Before, plan.After));

            var parts = new List<PartHandlePartDto>();
            var changedCount = 0;
            var attemptedCount = 0;
            var anyChanged = false;
            var done = 0;
            foreach (var plan in plans)
            {
                var planChanged = false;
                // planChanged stays false for a plan decided during planning; otherwise it is
                // whether Modify reported success for this part.
                var part = plan.Done ?? Apply(model, plan, commit, logger, out planChanged);
                ReportProgress(++done, plans.Count, 50, dryRun ? "checked" : "applied");
                parts.Add(part);
                anyChanged |= planChanged;
                // The reader is told which parts Modify changed, for its Finish call after the
                // loop.
                if (planChanged && plan.Part != null)
                    contactReader?.MarkEdited(plan.Part.Identifier.ID);
                // attemptedCount leaves out skipped parts; changedCount counts would_modify,
                // modified and unchanged as ending well, so a part the edits did not move still
                // counts.
                if (part.Outcome != "skipped")
                    attemptedCount++;
                if (part.Outcome is "would_modify" or "modified" or "unchanged")
                    changedCount++;
            }

            // anyChanged is true only when at least one Modify succeeded, so a call whose parts
            // were all refused, failed or unchanged passes false here.
            var commitState = ModelEditOperations.CommitIfRequested(
                model, dryRun, commit, anyChanged, commitMessage, "modify_part_handles", logger,
                out var commitMessageResult);
            var summary = Summarize(attemptedCount, changedCount, dryRun, commit, commitState,
                anyChanged, commitMessageResult);

            // The dry-run and apply wordings count different outcomes: would_modify rows before a
            // dry run, modified rows after applying.
            var message = dryRun
                ? $"DRY RUN: {parts.Count(p => p.Outcome == "would_modify")} of {parts.Count} part(s) would be " +
                    "modified in place; nothing was changed. Re-run with dryRun=false (and commit=true) to apply."
                : $"{parts.Count(p => p.Outcome == "modified")} of {parts.Count} part(s) modified in place and read back.";
            var refused = parts.Count(p => p.Outcome == "refused");
            if (refused > 0)
                message += $" {refused} part(s) were refused and left unchanged (see their message).";
            var skipped = parts.Count(p => p.Outcome == "skipped");
            if (skipped > 0)
                message += $" {skipped} part(s) were skipped: no edit in this call applies to them.";
            // A part that Modify changed but that did not read back as planned is still in the
            // model, so the caller is told to check it.
            var unconfirmed = parts.Count(p => p.Outcome == "unconfirmed" ||
                (p.Outcome == "failed" && p.PointsReadBack != null));
            // A failed row that still has read-back points is a part that Modify changed but whose
            // points came back off the plan, so it is counted with the unconfirmed ones; a part
            // whose undo did not work has no read-back points and is not counted here.
            if (unconfirmed > 0)
            {
                // commitState true means the commit ran and succeeded; any other state with commit
                // requested sends the caller to summary.status.
                var note = commit
                    ? (commitState == true ? "and were committed with the rest of this call" : "and were meant to be committed with this call (see summary.status)")
                    : "and are pending in the model with the rest of this call (commit=false)";
                message += $" NOTE: {unconfirmed} part(s) ARE modified in the model (Modify succeeded) {note}, but did not read back as planned; " +
                    "check them with obdedor_get_part_geometry (outline=true), or undo in Tekla.";
                // The prefix puts the unconfirmed count in front of whatever status the commit
                // produced.
                summary = summary with
                {
                    Status = $"UNCONFIRMED: {unconfirmed} part(s) ARE modified but did not read back as planned. " + summary.Status
                };
            }
            // A warned part may still be modified; warnings do not change any outcome, they only
            // add this sentence.
            var warned = parts.Count(IsWarned);
            if (warned > 0)
                message += $" WARNING on {warned} part(s): see attachedCheck, areaCheck, outlineCheck, guidAfter and each part's message.";

            // The reader exists only on the apply path, so a dry run never gets a verification
            // here; when Finish gives none, modified parts that had attached objects get the fixed
            // sentence below instead.
            var contactVerification = contactReader?.Finish();
            if (contactVerification != null)
                message += AttachedContactCheck.Sentence(contactVerification);
            else if (!dryRun && parts.Any(p => p.Outcome == "modified" && p.AttachedBefore is { Count: > 0 }))
                message += " Attached bolt groups, welds and cuts are not re-positioned; " +
                    "none lies near a moved handle.";
            if (string.IsNullOrWhiteSpace(message))
                message = $"{parts.Count(p => p.Outcome == "modified")} of {parts.Count} part(s) modified; {summary.Status}";
            var result = new PartHandleResultDto(summary, parts, message) { Verification = contactVerification };
            // The test given to BulkAnswer.Cut is true for rows that need no look; when Cut
            // reports rows not listed, the answer carries only the listed rows plus a note with
            // the counts.
            var (listed, notListed) = BulkAnswer.Cut(
                "obdedor_modify_part_handles", result, parts, p => !NeedsLook(p));
            return notListed.HasValue
                ? result with { Parts = listed, RowsNotListed = notListed,
                                Message = message + " " + BulkAnswer.Note(
                                    parts.Count, listed.Count, notListed.Value) }
                : result;
        });
    }

    /// <summary>
    /// A part counts as warned when any of its three check strings is a warning by
    /// CutVerification's test, or its message contains "WARNING:", as the identity and chamfer
    /// warnings from Apply do.
    /// </summary>
    internal static bool IsWarned(PartHandlePartDto part) =>
        CutVerification.IsWarning(part.AttachedCheck) || CutVerification.IsWarning(part.AreaCheck) ||
        CutVerification.IsWarning(part.OutlineCheck) || part.Message.Contains("WARNING:");

    // A part needs a look unless it ended in an ordinary outcome without any warning.
    private static bool NeedsLook(PartHandlePartDto part)
    {
        // refused, failed and unconfirmed fall outside this set, so such a part needs a look
        // whether or not it is warned.
        var inRange = part.Outcome is "would_modify" or "modified" or "unchanged" or "skipped";
        return !inRange || IsWarned(part);
    }

    // Only loops long enough to matter report progress: every 25 parts and at the end, from 50 parts.
    private static void ReportProgress(int done, int total, int offset, string what)
    {
        // With 60 parts progress is reported after parts 25, 50 and 60; with 40 parts not at all.
        if (total < 50 || (done % 25 != 0 && done != total)) return;
        // Planning fills 0 to 50 % and applying, called with offset 50, fills 50 to 100 %:
        // applying the 30th of 60 parts reports 50 + 25 = 75 %.
        ToolProgress.Percent(offset + (int)(50.0 * done / total),
            $"{done.ToString(System.Globalization.CultureInfo.InvariantCulture)} of " +
            $"{total.ToString(System.Globalization.CultureInfo.InvariantCulture)} parts {what}");
    }

    // Refuses the whole call when an edit applies to no part's kind, or a near edit found nothing
    // on any part. Nothing is refused when no guid resolved at all.
    private static void RefuseUnmatched(IReadOnlyList<ValidatedHandleEdit> edits, EditStats stats,
        double nearTolerance)
    {
        // Without any resolved guid, every row is already a failed lookup, so the unmatched test
        // is left out.
        if (!stats.AnyResolved) return;
        var refusals = new List<string>();
        foreach (var edit in edits)
            if (!stats.KindMatched.Contains(edit.Edit))
            {
                // An edit whose kind matched no part gets only this message; the near test below
                // is for edits that did reach a part of their kind.
                refusals.Add($"edits[{edit.Edit}] ({edit.Kind}) applies to {edit.KindsText}, " +
                             "and no part in this call is one.");
            }
            // A near edit that resolved nothing on any part.
            else if (edit.Near != null && !stats.Matched.Contains(edit.Edit))
            {
                var shape = edit.Kind == "edge" ? "an edge" : "a contour point";
                // stats.Closest holds the best candidate seen on any plate or polybeam of the
                // call, even beyond nearTolerance, so the message names its handle, the part's
                // guid and the distance to one decimal.
                var closest = stats.Closest.TryGetValue(edit.Edit, out var c)
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        " The closest was {0} {1} of part {2}, {3:0.#} mm away.",
                        edit.Kind == "edge" ? "edge" : "point", c.Handle, c.Part, c.Distance)
                    : string.Empty;
                refusals.Add(FormattableString.Invariant(
                    $"edits[{edit.Edit}].{edit.Kind}.near: no part in this call has {shape} within ") +
                    FormattableString.Invariant($"nearTolerance {nearTolerance:0.#} mm of the point.{closest}"));
            }
        // Thrown after planning and before any Modify, so the call ends with the model as it was;
        // every refusal appears in the one message.
        if (refusals.Count > 0)
            throw new ModelEditValidationException(string.Join(" ", refusals) +
                " Nothing was changed. Run with dryRun=true to see each part's stored points, or use index.");
    }

    /// <summary>
    /// Gathers every near and moveTo location of the call into one list so GridOperations.Resolve
    /// runs once, then maps its answers back by position to the key (edit number, "near" or
    /// "moveTo"). Later lookups with that key rely on the entry being present, which holds because
    /// any location that fails to resolve throws here for the whole call.
    /// </summary>
    private static Dictionary<(int Edit, string Which), Vec3> ResolveLocations(
        Model model, IReadOnlyList<ValidatedHandleEdit> edits)
    {
        var wanted = new List<(int Edit, string Which, LocationDto Location)>();
        foreach (var edit in edits)
        {
            if (edit.Near != null)
                wanted.Add((edit.Edit, "near", edit.Near));
            if (edit.MoveTo != null)
                wanted.Add((edit.Edit, "moveTo", edit.MoveTo));
        }

        var map = new Dictionary<(int, string), Vec3>();
        // An edit using only moveBy, extend, offset or index needs no location.
        if (wanted.Count == 0) return map;
        var resolved = GridOperations.Resolve(model, wanted.Select(w => w.Location).ToList());
        var errors = new List<string>();
        // Resolve's answers are read by the same index as wanted, so its list is taken to be in
        // the order given.
        for (var i = 0; i < wanted.Count; i++)
        {
            var point = resolved[i].Point;
            if (point != null)
                map[(wanted[i].Edit, wanted[i].Which)] = Vec3.From(point);
            else
            {
                var edit = edits.First(e => e.Edit == wanted[i].Edit);
                // The field name follows the input shape: a near error reads like
                // edits[2].edge.near, a moveTo error like edits[2].moveTo.
                var field = wanted[i].Which == "near" ? edit.Kind + ".near" : "moveTo";
                errors.Add($"edits[{wanted[i].Edit}].{field}: {resolved[i].Error}");
            }
        }
        // All failed locations are reported together, and no part has been planned yet.
        if (errors.Count > 0)
            throw new ModelEditValidationException(string.Join(" ", errors));
        return map;
    }

    // Everything a clear-from edit measures against, read from its solid once for the whole call.
    // RootRadius is the catalog root radius of an I profile, null for every other member.
    private sealed record ClearTarget(string Identifier, int Id, string Describe, Solid Solid,
        double? RootRadius = null);

    // Resolves every clear-from edit's member and reads its solid before any part is touched.
    private static Dictionary<int, ClearTarget> ResolveClearTargets(
        Model model, IReadOnlyList<ValidatedHandleEdit> edits)
    {
        // Keyed by edit number; PlanContour looks a target up by that number for every clearFrom
        // edit, and a member that cannot serve throws here before any part is planned.
        var targets = new Dictionary<int, ClearTarget>();
        foreach (var edit in edits.Where(e => e.Kind == "clearFrom"))
        {
            var label = $"edits[{edit.Edit}].clearFrom.part";
            var modelObject = ModelEditOperations.Resolve(model, edit.ClearPart, out var refusal);
            if (modelObject == null)
                throw new ModelEditValidationException(label + ": " + refusal);
            // A clearance is measured against a part's solid, so a resolved object that is not a
            // part refuses the whole call.
            if (modelObject is not Part part)
                throw new ModelEditValidationException($"{label} is " +
                    $"{ModelEditOperations.NotAPart(modelObject)}; clearFrom measures against a part's solid.");
            Solid? solid;
            // The NORMAL solid is read once here and used for every part the edit is planned on.
            try { solid = part.GetSolid(SolidType.NORMAL); }
            catch (Exception ex)
            { throw new ModelEditValidationException(label + ": the part's solid could not be read (" +
                ex.Message + ")."); }
            if (solid == null || !solid.IsValid())
                throw new ModelEditValidationException(label + ": the part has no valid solid to " +
                    "measure the clearance against.");
            var profile = part.Profile?.ProfileString;
            var describe = $"{part.GetType().Name} {part.Identifier.ID}" +
                (string.IsNullOrEmpty(profile) ? "" : " (" + profile + ")");
            // Only an I profile gets a root radius, looked up in the profile catalog.
            double? rootRadius = null;
            // Any exception from the property read or the catalog lookup leaves rootRadius null,
            // and CornerClashes then probes the corner along its bisector instead.
            try
            {
                var profileType = string.Empty;
                if (!string.IsNullOrEmpty(profile) &&
                    part.GetReportProperty("PROFILE_TYPE", ref profileType) &&
                    profileType == "I")
                    rootRadius = MemberFrameOperations.CatalogDimensions(profile!).FilletRadius;
            }
            catch (Exception) { /* no catalog entry: no root radius */ }
            targets[edit.Edit] = new ClearTarget(
                edit.ClearPart, part.Identifier.ID, describe, solid, rootRadius);
        }
        return targets;
    }

    /// <summary>
    /// Turns one guid into a PartPlan without changing the model: an unresolved object fails, an
    /// object that is not a contour plate, polybeam or beam, or a part no edit applies to, is
    /// skipped, and the rest go to PlanBeam or PlanContour. Notes about edits of another kind
    /// travel with the part into its row.
    /// </summary>
    private static PartPlan Plan(Model model, string guid, IReadOnlyList<ValidatedHandleEdit> edits,
        Dictionary<(int Edit, string Which), Vec3> locations,
        Dictionary<int, ClearTarget> targets, double nearTolerance, bool dryRun, EditStats stats,
        ILogger logger)
    {
        var modelObject = ModelEditOperations.Resolve(model, guid, out var refusal);
        if (modelObject == null)
            return Done(new PartHandlePartDto(guid, 0, null, "failed", refusal!,
                Array.Empty<PartHandleEditResultDto>(), null, null, null, null));
        // The call matched this guid to a real object, whatever its kind.
        stats.AnyResolved = true;
        var type = modelObject.GetType().Name;
        var id = modelObject.Identifier.ID;
        // Maps the object's class to the kind that ValidatedHandleEdit.AppliesTo tests; any other
        // class gives null and a skipped row.
        var kind = modelObject switch
        {
            ContourPlate => "plate",
            PolyBeam => "polybeam",
            Beam => "beam",
            _ => null,
        };
        if (kind == null)
        {
            // An assembly gets a hint on how to reach its parts; every other class is named in the
            // skip message.
            var why = modelObject is Assembly
                ? "Object is an assembly, not a part; give its parts " +
                  "(obdedor_get_assembly lists them), or obdedor_get_objects typeName PART."
                : $"Object is a {type}; this tool edits the handles of contour plates, " +
                  "polybeams and beams/columns only.";
            return Done(new PartHandlePartDto(guid, id, type, "skipped", why,
                Array.Empty<PartHandleEditResultDto>(), null, null, null, null));
        }

        var applying = new List<string>();
        var appliedEdits = new List<ValidatedHandleEdit>();
        foreach (var edit in edits)
        {
            // KindMatched is filled from every part of the call, so an edit applying to beams only
            // is not refused just because this part is a plate.
            if (edit.AppliesTo(kind))
            {
                appliedEdits.Add(edit);
                stats.KindMatched.Add(edit.Edit);
            }
            else
                // One note per edit that does not apply to this part's kind.
                applying.Add($"edits[{edit.Edit}] ({edit.Kind}) applies to {edit.KindsText}, " +
                    $"not to this {type}; it was not applied here.");
        }
        // No edit applies to this part's kind; the notes list each edit that was of another kind.
        if (appliedEdits.Count == 0)
            return Done(new PartHandlePartDto(guid, id, type, "skipped",
                $"No edit in this call applies to a {type}.",
                Array.Empty<PartHandleEditResultDto>(), null, null, null, null) with { Notes = applying });

        // Validation and work-plane errors end the whole call; any other planning error fails only
        // this part, and ModifyHandles goes on with the next one.
        try
        {
            return kind == "beam"
                ? PlanBeam((Beam)modelObject, guid, type, appliedEdits, locations, dryRun, stats, applying)
                : PlanContour((Part)modelObject, kind, guid, type, appliedEdits, locations, targets, nearTolerance, dryRun,
                    stats, applying, logger);
        }
        catch (WorkPlaneRestoreException) { throw; }
        catch (ModelEditValidationException) { throw; }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "modify part handles: planning part {Guid} threw.", guid);
            return Done(new PartHandlePartDto(guid, id, type, "failed",
                $"Planning the edits threw: {ex.Message}. Nothing on this part was changed.",
                Array.Empty<PartHandleEditResultDto>(), null, null, null, null) with { Notes = NullIfEmpty(applying) });
        }
    }

    // A beam has exactly two points; "end" start/end selects which. An extension runs along the
    // beam's axis.
    private static PartPlan PlanBeam(Beam beam, string guid, string type, List<ValidatedHandleEdit> edits,
        Dictionary<(int Edit, string Which), Vec3> locations, bool dryRun, EditStats stats, List<string> notes)
    {
        // before holds start then end, so index 0 is the start handle and 1 the end handle
        // throughout; planned starts as a copy and each edit builds on the previous one's result.
        var id = beam.Identifier.ID;
        var before = new List<Vec3> { SolidProbe.ToVec3(beam.StartPoint), SolidProbe.ToVec3(beam.EndPoint) };
        var planned = new List<Vec3>(before);
        var rows = new List<PartHandleEditResultDto>();
        foreach (var edit in edits)
        {
            // A beam edit names its end directly and needs no near lookup, so it counts as matched
            // here.
            stats.Matched.Add(edit.Edit);
            // Any End other than "start" selects the end point.
            var i = edit.End == "start" ? 0 : 1;
            var old = planned[i];
            if (edit.MoveTo != null)
                planned[i] = locations[(edit.Edit, "moveTo")];
            else if (edit.MoveBy is { } delta)
                planned[i] = old + delta;
            else
            {
                // The axis comes from the current planned points, so an extend after an earlier
                // move follows the moved axis. A positive Extend pushes the chosen end away from
                // the other: extending the start of (0,0,0)-(1000,0,0) by 50 gives a start of
                // (-50,0,0) and a length of 1050 mm; a negative value shortens.
                var axis = (planned[1] - planned[0]).Normalized();
                planned[i] = old + (i == 1 ? axis : -axis) * edit.Extend!.Value;
            }
            var verb = edit.MoveTo != null ? "moved to the given point"
                : edit.MoveBy.HasValue ? "moved by moveBy"
                : FormattableString.Invariant(
                    $"{(edit.Extend!.Value > 0 ? "extended" : "shortened")} by {Math.Abs(edit.Extend!.Value):0.###} mm along the axis");
            rows.Add(new PartHandleEditResultDto(edit.Edit, "end", edit.End, dryRun ? "would_apply" : "planned",
                (dryRun ? $"DRY RUN: would be {verb}." : char.ToUpperInvariant(verb[0]) + verb.Substring(1) + "."),
                [new HandlePointChangeDto(i, old.ToPoint(), planned[i].ToPoint(), null)], null));
        }
        // Checked once after all edits, on the final planned points against the stored ones; a
        // problem refuses the beam and shows the planned points.
        var problems = PartHandleGeometry.BeamProblems(before[0], before[1], planned[0], planned[1]);
        if (problems.Count > 0)
            return Done(RefusedPart(guid, id, type, rows, "The planned member is invalid: " +
                string.Join(" ", problems), before, planned, notes));
        // A beam has no chamfers, stored contour list or area, hence the two null chamfers, the
        // null stored list and the null area change.
        return Finish(beam, "beam", guid, type, before, planned, new List<string?> { null, null },
            rows, new List<string>
            {
                FormattableString.Invariant(
                    $"length {(before[1] - before[0]).Length:0.#} -> {(planned[1] - planned[0]).Length:0.#} mm (at least 1 mm)"),
                "direction not reversed"
            }, notes, null, dryRun, null);
    }

    /// <summary>
    /// Plans the edits of a contour plate (closed outline) or polybeam (open path) in three stages:
    /// near handles are resolved on the stored points, then every edit is applied in turn to a
    /// working copy, and last the result is reordered if its winding flipped and checked as a
    /// shape. Any refusal leaves the part unchanged and marks all its edits refused together.
    /// </summary>
    private static PartPlan PlanContour(Part part, string kind, string guid, string type,
        List<ValidatedHandleEdit> edits, Dictionary<(int Edit, string Which), Vec3> locations,
        Dictionary<int, ClearTarget> targets,
        double nearTolerance, bool dryRun, EditStats stats, List<string> notes, ILogger logger)
    {
        var id = part.Identifier.ID;
        var plate = part as ContourPlate;
        // The raw list is kept for Apply, which writes the new coordinates into these same
        // ContourPoint objects so each keeps its chamfer.
        System.Collections.ArrayList? raw = plate != null ? plate.Contour?.ContourPoints : (part as PolyBeam)?.Contour?.ContourPoints;
        // A plate needs at least a triangle, a polybeam at least one segment.
        var minimum = plate != null ? 3 : 2;
        if (raw == null || raw.Count < minimum)
            return Done(new PartHandlePartDto(guid, id, type, "failed", $"The part has {raw?.Count ?? 0} stored contour point(s); " +
                $"a {(plate != null ? "contour plate" : "polybeam")} needs at least {minimum}.",
                Array.Empty<PartHandleEditResultDto>(), null, null, null, null));

        var before = new List<Vec3>();
        var arc = new List<bool>();
        // Per stored point: its chamfer as text (null for none), kept with the point and compared
        // on read-back.
        var chamfers = new List<string?>();
        foreach (var item in raw)
        {
            // Every entry must be a ContourPoint, since Apply and RestorePoints cast the stored
            // entries by index.
            if (item is not ContourPoint contourPoint)
                return Done(new PartHandlePartDto(guid, id, type, "failed",
                    "A contour entry is a " + (item?.GetType().Name ?? "null") + ", not a ContourPoint.",
                    Array.Empty<PartHandleEditResultDto>(), null, null, null, null));
            before.Add(new Vec3(contourPoint.X, contourPoint.Y, contourPoint.Z));
            // An arc point is a contour point whose chamfer is CHAMFER_ARC_POINT.
            arc.Add(contourPoint.Chamfer?.Type == Chamfer.ChamferTypeEnum.CHAMFER_ARC_POINT);
            chamfers.Add(ChamferText(contourPoint.Chamfer));
        }

        // For a closed plate the neighbours wrap around (Prev(0) is n - 1); for an open polybeam
        // they run past the ends to -1 and n, where Arc returns false, so an end point has no
        // neighbour to block it.
        var n = before.Count;
        bool closed = plate is not null;
        int Prev(int i) => closed ? (i + n - 1) % n : i - 1;
        int Next(int i) => closed ? (i + 1) % n : i + 1;
        bool Arc(int i) => i >= 0 && i < n && arc[i];
        // The Newell normal of the stored points gives the plate's plane and its winding, and sets
        // the inward and outward sides for edge offsets and clearance rays; a polybeam leaves it
        // at its default.
        var normal = closed ? SectionGeometry.Newell(before) : default;
        if (closed) normal = normal.Normalized();
        // A normal normalized to length 1 cannot fall below 0.5, so a shorter one marks stored
        // points that enclose no area.
        if (closed && normal.Length < 0.5)
            return Done(new PartHandlePartDto(guid, id, type, "failed",
                "The stored contour points enclose no area (degenerate plate).",
                Array.Empty<PartHandleEditResultDto>(), null, null, null, null));

        // A plate's outline edges run Points[i] to Points[(i+1) % n]; a polybeam contour is open,
        // so its last point has no outgoing edge.
        var segments = closed ? n : n - 1;

        // Resolve each near edit against the stored outline, before any edit is applied, so a second
        // edit in the same call does not shift where the first one finds its handle.
        var near = new Dictionary<int, (int Handle, double Distance, string? Note)>();
        // Point edits measure to each stored point and edge edits to each segment; with at least
        // two points there is always a first candidate.
        foreach (var edit in edits.Where(e => e.Near != null))
        {
            var target = locations[(edit.Edit, "near")];
            var candidates = edit.Kind == "edge"
                ? Enumerable.Range(0, segments)
                    .Select(i => (Handle: i, Distance: PartHandleGeometry.SegmentDistance(target, before[i], before[(i + 1) % n])))
                    .OrderBy(c => c.Distance).ToList()
                : before.Select((p, i) => (Handle: i, Distance: (p - target).Length)).OrderBy(c => c.Distance).ToList();
            // Kept across parts: the smallest distance seen for this edit over the whole call,
            // which RefuseUnmatched reports when no part matches.
            if (!stats.Closest.TryGetValue(edit.Edit, out var best) || candidates[0].Distance < best.Distance)
                stats.Closest[edit.Edit] = (candidates[0].Distance, guid, candidates[0].Handle);
            var shape = edit.Kind == "edge" ? "edge" : "contour point";
            // Beyond tolerance the edit is simply not applied to this part; the call is refused
            // only when no part matched it.
            if (candidates[0].Distance > nearTolerance)
            {
                notes.Add(FormattableString.Invariant($"edits[{edit.Edit}].{edit.Kind}.near: no {shape} of this part is within ") +
                    FormattableString.Invariant($"nearTolerance {nearTolerance:0.#} mm (the nearest, ") +
                    FormattableString.Invariant($"{candidates[0].Handle}, is {candidates[0].Distance:0.#} mm away), so this edit changes nothing here."));
                continue;
            }
            stats.Matched.Add(edit.Edit);
            // Ambiguous when the runner-up is also within tolerance and less than AmbiguityMm
            // farther: candidates 0.4 mm and 1.1 mm away (0.7 mm apart) with a 5 mm tolerance give
            // a note, which later refuses the part. An index edit never goes through this test.
            var note = candidates.Count > 1 &&
                candidates[1].Distance <= nearTolerance &&
                candidates[1].Distance - candidates[0].Distance < AmbiguityMm
                    ? FormattableString.Invariant($"edits[{edit.Edit}].{edit.Kind}.near is ambiguous on this part: {shape}s ") +
                      FormattableString.Invariant($"{candidates[0].Handle} and {candidates[1].Handle} are both about {candidates[0].Distance:0.#} mm away; ") +
                      "use index" + (edit.Kind == "edge" ? " or a point nearer the middle of the edge." : ".")
                    : null;
            near[edit.Edit] = (candidates[0].Handle, candidates[0].Distance, note);
        }
        // An edit without near needs no lookup, so it counts as matched on any part of its kind,
        // even if its index later proves out of range there.
        foreach (var edit in edits.Where(e => e.Near == null))
            stats.Matched.Add(edit.Edit);

        // Edits apply in their given order to current, so a later edit sees the points an earlier
        // one moved; before stays the stored outline.
        var current = new List<Vec3>(before);
        var rows = new List<PartHandleEditResultDto>();
        var planned = dryRun ? "would_apply" : "planned";

        // Every edit on the part is refused together with the one that could not be planned.
        PartPlan Refused(string why) =>
            Done(RefusedPart(guid, id, type, rows, why, before, null, notes));

        try
        {
            foreach (var edit in edits)
            {
                int handle;
                string handleText;
                if (edit.Kind is "point" or "edge")
                {
                    if (edit.Index is int explicitHandle)
                    {
                        var handleCount = edit.Kind == "edge" ? segments : n;
                        // Only the upper bound is tested here, and the same index is used for
                        // every part of the call.
                        if (explicitHandle >= handleCount)
                        {
                            return Refused($"edits[{edit.Edit}].{edit.Kind}.index {explicitHandle} is out of range: " +
                                $"this part has {handleCount} {edit.Kind}s (0 to {handleCount - 1}). " +
                                "An index applies to every part in the call, so give parts with different point counts " +
                                "in separate calls, or use near.");
                        }
                        handle = explicitHandle;
                        handleText = $"{edit.Kind} {handle} (index)";
                    }
                    else
                    {
                        // A near edit beyond tolerance on this part has no entry and is passed
                        // over; its note was already added.
                        if (!near.TryGetValue(edit.Edit, out var resolved)) continue;
                        if (resolved.Note != null)
                            return Refused(resolved.Note);
                        handle = resolved.Handle;
                        handleText = FormattableString.Invariant($"{edit.Kind} {handle} (near, {resolved.Distance:0.#} mm)");
                    }
                }
                else
                {
                    // A clearFrom edit acts on every edge it finds, so it has no single handle and
                    // -1 is never read for it.
                    handle = -1;
                    handleText = edit.Kind == "clearFrom" ? "clear " + targets[edit.Edit].Describe : string.Empty;
                }

                switch (edit.Kind)
                {
                    case "point":
                    {
                        var note = string.Empty;
                        // The check spans the point and both neighbours, because moving any point
                        // of an arc's three points reshapes the arc. A near edit is refused here;
                        // an explicit index goes ahead with a note.
                        if (Arc(handle) || Arc(Prev(handle)) || Arc(Next(handle)))
                        {
                            if (edit.Index == null)
                                return Refused($"edits[{edit.Edit}]: contour point {handle} is an arc point or next to one (on a curved edge); moving it changes the arc. " +
                                    "Name it by index if that is really wanted.");
                            note = " NOTE: this point is an arc point or next to one, so the curved edge through it changes shape.";
                        }
                        var old = current[handle];
                        // moveTo sets the point, otherwise MoveBy is added to it; the stored
                        // chamfer stays with the index, as the change row records.
                        current[handle] = edit.MoveTo != null ? locations[(edit.Edit, "moveTo")] : old + edit.MoveBy!.Value;
                        var moved = current[handle] - old;
                        rows.Add(new PartHandleEditResultDto(edit.Edit, "point", handleText, planned,
                            FormattableString.Invariant(
                                $"{(dryRun ? "DRY RUN: would move" : "Moved")} point {handle} by {moved.Length:0.###} mm; its chamfer is kept.") + note,
                            [new HandlePointChangeDto(handle, old.ToPoint(), current[handle].ToPoint(), chamfers[handle])], null));
                        break;
                    }
                    case "edge":
                    {
                        // For a polybeam the handle is below n - 1, so the modulo changes nothing;
                        // for a plate, edge n - 1 closes back to point 0.
                        var next = (handle + 1) % n;
                        // The offset is found by intersecting straight lines, so an arc point at
                        // either end of the edge or at the far end of either neighbouring edge
                        // blocks it.
                        if (Arc(Prev(handle)) || Arc(handle) || Arc(next) || Arc(Next(next)))
                            return Refused($"edits[{edit.Edit}]: edge {handle} is curved or next to a curved edge " +
                                $"(an arc point among points {Prev(handle)}, {handle}, {next}, {Next(next)}), " +
                                "so it cannot be offset by intersecting straight lines. Move its points with point edits instead.");
                        // OffsetOrRefuse throws PartRefusal when PartHandleGeometry cannot offset
                        // the edge; the catch below turns that into a refusal of the part.
                        var offsetted = OffsetOrRefuse(current, normal, handle, edit.Offset!.Value, edit.Edit);
                        // The change row pairs each of the two moved points before and after, read
                        // from current before it is replaced.
                        var changes = new[] { handle, next }.Select(i => new HandlePointChangeDto(i, current[i].ToPoint(), offsetted[i].ToPoint(), chamfers[i])).ToList();
                        current = offsetted;
                        rows.Add(new PartHandleEditResultDto(edit.Edit, "edge", handleText, planned,
                            FormattableString.Invariant(
                                $"{(dryRun ? "DRY RUN: would offset" : "Offset")} edge {handle} (point {handle} to {next}) {Math.Abs(edit.Offset!.Value):0.###} mm {(edit.Offset.Value > 0 ? "INWARD (the plate shrinks)" : "OUTWARD (the plate grows)")}; ") +
                            $"points {handle} and {next} slide along the adjacent edges, whose directions are kept.", changes, null));
                        break;
                    }
                    case "clearFrom":
                    {
                        // Global coordinates throughout: the call runs on the global work plane, so
                        // the solid, the sample rays and the outline points share one system.
                        var target = targets[edit.Edit];
                        // The member measured against must be a different part from the plate
                        // being edited.
                        if (target.Id == id)
                            return Refused($"edits[{edit.Edit}].clearFrom.part is this plate itself.");
                        // Measured on current, so point or edge edits earlier in the same call are
                        // taken into account.
                        var how = MeasureClearances(plate!, current, arc, normal, target.Solid, edit.SearchDistance,
                            edit.Gap, logger);
                        var matched = how.Where(e => e.Status == "matched").ToList();
                        // Finding neither an edge to offset nor one already at the gap refuses the
                        // part; the edit's own row is added as refused first, so RefusedPart keeps
                        // its edge table in the answer.
                        if (matched.Count == 0 && !how.Any(e => e.Status == "at_gap"))
                        {
                            rows.Add(new PartHandleEditResultDto(edit.Edit, "clearFrom", handleText, "refused",
                                "No outline edge lies against the part (see edges).",
                                Array.Empty<HandlePointChangeDto>(), how));
                            return Refused(FormattableString.Invariant(
                                    $"edits[{edit.Edit}]: no outline edge of this plate lies against {target.Describe} within ") +
                                FormattableString.Invariant($"searchDistance {edit.SearchDistance:0.#} mm ") +
                                "(each edge is sampled at 20-80 % of its length, along its outward in-plane normal; see the edge table). " +
                                "Raise searchDistance, or offset the edge you mean with an edge edit.");
                        }
                        // moved keeps each corner's position before its first offset, so a corner
                        // shared by two matched edges is listed once with its original and final
                        // position.
                        var moved = new Dictionary<int, PointDto>();
                        foreach (var clearance in matched)
                        {
                            foreach (var corner in new[] { clearance.From, clearance.To })
                                if (!moved.ContainsKey(corner))
                                    moved[corner] = current[corner].ToPoint();
                            // Each matched edge is offset in turn from the result of the previous
                            // one. Offset is gap minus the measured distance, positive inward: a
                            // surface 3 mm outside with a 10 mm gap gives 7 mm inward, and a plate
                            // reaching 2 mm into the part gives 12 mm inward.
                            current = OffsetOrRefuse(current, normal, clearance.Edge, clearance.Offset!.Value, edit.Edit);
                        }
                        var alreadyClear = how.Count(e => e.Status == "at_gap");
                        // Where two offset edges meet, the shared corner may still run into the
                        // part; that is reported rather than changed.
                        var note = CornerClashes(
                            current, normal, matched, target.Solid, edit.Gap, target.RootRadius);
                        if (note.Length > 0) notes.Add(note.Trim());
                        // With nothing matched but some edge already at the gap, the row is
                        // unchanged rather than refused.
                        rows.Add(new PartHandleEditResultDto(edit.Edit, "clearFrom", handleText,
                            matched.Count == 0 ? "unchanged" : planned,
                            FormattableString.Invariant(
                                $"{matched.Count} edge(s) lie against {target.Describe} and {(dryRun ? "would be" : "were")} offset to a {edit.Gap:0.###} mm clearance") +
                            (alreadyClear > 0 ? $"; {alreadyClear} edge(s) already have it" : "") +
                            ". See edges for every edge and why it matched or not." + note,
                            moved.OrderBy(m => m.Key)
                                .Select(m => new HandlePointChangeDto(m.Key, m.Value, current[m.Key].ToPoint(), chamfers[m.Key])).ToList(),
                            how));
                        break;
                    }
                }
            }
        }
        catch (PartRefusal refusal)
        {
            // planned is null here, as the offsets never reached a complete outline.
            return Done(RefusedPart(guid, id, type, rows, refusal.Message, before, null, notes));
        }

        // A plate whose planned outline runs the other way round is stored in reverse order, so its
        // front side stays where it was; a chamfer that cannot be reversed refuses the part.
        int[]? reversed = closed ? PartHandleGeometry.WindingKeepingOrder(before, current) : null;
        // A permutation comes back only when the winding flipped; with n = 4 the stored order, per
        // the note below, is 0, 3, 2, 1, so stored point 1 is planned point 3.
        if (reversed != null)
        {
            // ChamferBlocksReversal returns a reason when a stored chamfer stops the reversed
            // order; the part is then refused with that reason and the planned points.
            var blocked = PartHandleGeometry.ChamferBlocksReversal(chamfers);
            if (blocked != null)
                return Done(RefusedPart(guid, id, type, rows,
                    "The planned outline runs the other way round (its winding flips, e.g. a corner moved across " +
                    "the opposite edge). It could be stored in reverse to keep the plate's side, but " + blocked +
                    ". Change that chamfer first, or move the points so the outline keeps its direction.",
                    before, current, notes));
            // Points and chamfers are permuted together so each chamfer stays on its point; the
            // same order goes through Finish to Apply and RestorePoints.
            current = reversed.Select(k => current[k]).ToList();
            chamfers = reversed.Select(k => chamfers[k]).ToList();
            notes.Add("The planned outline runs the other way round (its winding flips, e.g. a corner moved across " +
                "the opposite edge). Tekla takes either winding, but the plate's front side follows it, so the " +
                "points are stored in reverse order to keep the plate on the same side: point 0 stays, stored " +
                "point k (from 1) is planned point " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "-k. pointsPlanned is in the stored order; the edit rows keep the indices you gave.");
        }

        // A plate is checked against its stored outline, a polybeam as a path on its planned
        // points alone.
        var problems = closed
            ? PartHandleGeometry.PlateProblems(before, current)
            : PartHandleGeometry.PathProblems(current);
        if (problems.Count > 0)
            return Done(RefusedPart(guid, id, type, rows,
                "The planned shape is invalid: " + string.Join(" ", problems), before, current, notes));
        var checks = closed
            ? new List<string>
            {
                "every edge at least 1 mm",
                "points coplanar within 0.5 mm",
                reversed == null ? "winding not flipped" : "winding kept: the mirrored outline is stored in reverse order",
                "no crossing edges"
            }
            : new List<string> { "every segment at least 1 mm" };
        // Planned change of outline area, rounded to 0.1 mm2, which AreaCheck later compares with
        // the evaluated outline's change; a polybeam has none.
        var area = closed ? Math.Round(PartHandleGeometry.Area(current) - PartHandleGeometry.Area(before), 1) : (double?)null;
        return Finish(part, kind, guid, type, before, current, chamfers, rows, checks, notes,
            raw, dryRun, area, reversed);
    }

    /// <summary>
    /// Offsets one edge by inward mm (negative grows the outline) or throws PartRefusal with
    /// PartHandleGeometry's reason, which PlanContour catches.
    /// </summary>
    private static List<Vec3> OffsetOrRefuse(List<Vec3> points, Vec3 normal, int edge, double inward, int editIndex)
    {
        var result = PartHandleGeometry.OffsetEdge(points, normal, edge, inward, out var why);
        return result ?? throw new PartRefusal($"edits[{editIndex}]: {why}");
    }

    /// <summary>
    /// Last step of both planners: settles the unchanged and dry-run outcomes here and only
    /// otherwise returns an open plan for Apply. Points are compared by index, and a point counts
    /// as moved only beyond NoMoveMm.
    /// </summary>
    private static PartPlan Finish(Part part, string kind, string guid, string type, List<Vec3> before, List<Vec3> after,
        List<string?> chamfers,
        List<PartHandleEditResultDto> rows, List<string> checks, List<string> notes, System.Collections.IList? stored, bool dryRun,
        double? areaChange, int[]? order = null)
    {
        var id = part.Identifier.ID;
        // No rows means every applied edit was a near edit with nothing within tolerance on this
        // part.
        if (rows.Count == 0)
            return Done(new PartHandlePartDto(guid, id, type, "unchanged",
                "No edit applies to this part (see notes); nothing to change.", rows, Points(before), null, null, null, null)
                with { Notes = NullIfEmpty(notes) });
        // A call that moves nothing would otherwise commit an empty save.
        if (before.Select((p, i) => (after[i] - p).Length).All(d => d <= NoMoveMm))
            return Done(new PartHandlePartDto(guid, id, type, "unchanged",
                "The edits move nothing on this part; nothing to change.", rows.Select(r => r with { Outcome = "unchanged" }).ToList(),
                Points(before), null, null, checks.ToList(), null) with { Notes = NullIfEmpty(notes) });
        // A dry run stops here with the planned points; Apply is reached only without dryRun.
        if (dryRun)
            return Done(new PartHandlePartDto(guid, id, type, "would_modify",
                $"{rows.Count} edit(s) would modify this part in place (same GUID); the " +
                "planned shape passed every check.", rows, Points(before), Points(after), null, checks,
                null, null, null, null, null, null, areaChange) with { Notes = NullIfEmpty(notes) });
        return new PartPlan
        {
            Part = part,
            Guid = guid,
            Type = type,
            Kind = kind,
            Stored = stored,
            Before = before,
            After = after,
            Chamfers = chamfers,
            Rows = rows,
            Checks = checks,
            Notes = NullIfEmpty(notes),
            PlannedAreaChange = areaChange,
            Order = order,
        };
    }

    // Where two clear-from edges meet, the shared corner can still run into the other part. A right
    // angle corner of an I profile with a known root radius gets the chamfer that clears the radius;
    // any other corner is probed along its bisector and the line chamfer that clears it is reported.
    private static string CornerClashes(List<Vec3> points, Vec3 normal,
        List<EdgeClearanceDto> matched, Solid? solid, double gap, double? rootRadius)
    {
        // A clash needs two matched edges meeting, so with fewer than two, or no solid, there is
        // nothing to report.
        if (solid is null || matched.Count < 2) return string.Empty;
        var n = points.Count;
        var warnings = new List<string>();
        foreach (var row in matched)
        {
            // Each matched edge's end point is a candidate corner, but it counts only when the
            // edge leaving it was matched too.
            var corner = row.To;
            // Only a corner whose following edge was offset too.
            if (!matched.Any(e => e.From == corner)) continue;
            var v = points[corner];
            // Unit vectors to both neighbours; their sum bisects the smaller angle between the two
            // edges.
            var toBefore = (points[(corner - 1 + n) % n] - v).Normalized();
            var toAfter = (points[(corner + 1) % n] - v).Normalized();
            var bisector = (toBefore + toAfter).Normalized();
            // The sum is shorter than 0.5 only when the edges open wider than about 151 degrees,
            // where there is no corner to clear.
            if (bisector.Length < 0.5) continue;
            // Half the corner angle; the cosine is clamped to [-1, 1] so rounding cannot push Acos
            // out of range.
            var angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, toBefore.Dot(toAfter)))) / 2.0;
            // ReadBackMm serves here as a cosine tolerance: an absolute cosine below 0.1 takes a
            // corner between about 84 and 96 degrees as square.
            if (rootRadius is double root && root > 0 && Math.Abs(toBefore.Dot(toAfter)) < ReadBackMm)
            {
                // With the plate corner at gap g from both faces it lies g·√2 from their inside
                // corner along the bisector, while the root arc lies r·(√2 − 1) from it; the
                // shortfall is the arc distance plus g minus g·√2. Example: r = 20, g = 5 gives
                // 8.28 + 5 − 7.07 = 6.21 mm.
                var deficit = root * (Math.Sqrt(2) - 1) + gap - gap * Math.Sqrt(2);
                if (deficit > AtGapMm)
                {
                    // A 45-degree line chamfer with legs x cuts the corner back x / √2 along the
                    // bisector, so x = shortfall · √2, rounded up: 6.21 · 1.414 = 8.79, so 9.
                    var chamfer = Math.Ceiling(deficit * Math.Sqrt(2));
                    warnings.Add(FormattableString.Invariant($"point {corner} sits in the profile's {root:0.#} mm root radius, ") +
                        FormattableString.Invariant($"which Tekla's solid and clash check do not model: clip it at least {chamfer:0} x {chamfer:0} ") +
                        FormattableString.Invariant($"(e.g. obdedor_set_plate_corner_chamfers index {corner} type line x {chamfer:0} y {chamfer:0}; ") +
                        FormattableString.Invariant($"stiffeners usually take r + 5 = {root + 5:0})"));
                    continue;
                }
            }
            // The probe runs from gap + 1 mm behind the corner, outside the plate, to at most 80
            // mm or 45 % of the shorter adjacent edge into it, so it stays between the corner's
            // own edges.
            var walk = Math.Min(80.0, 0.45 * Math.Min((points[(corner - 1 + n) % n] - v).Length, (points[(corner + 1) % n] - v).Length));
            var hits = SolidProbe.Hits(solid, SolidProbe.ToPoint(v - bisector * (gap + 1.0)),
                SolidProbe.ToPoint(v + bisector * walk));
            // How deep the part reaches into the corner along the bisector.
            var interior = hits is null
                ? 0.0
                : hits.Select(h => (SolidProbe.ToVec3(h) - v).Dot(bisector)).Where(t => t > AtGapMm).DefaultIfEmpty(0.0).Max();
            // Nothing reaches more than AtGapMm past the corner point, so the corner is clear.
            if (interior <= AtGapMm) continue;
            // A line chamfer with equal legs x cuts the corner back x·cos(angle) along the
            // bisector, so x = (reach + gap) / cos(angle), rounded up: a 3 mm reach at a square
            // corner with a 5 mm gap gives 8 / 0.707 = 11.3, so 12.
            var chord = Math.Ceiling((interior + gap) / Math.Cos(angle));
            warnings.Add(FormattableString.Invariant($"point {corner} still runs {interior:0.#} mm into the part ") +
                FormattableString.Invariant($"(a root radius or fillet; a line chamfer of {chord:0} x {chord:0} clears it by {gap:0.#} mm, ") +
                FormattableString.Invariant($"e.g. obdedor_set_plate_corner_chamfers index {corner} type line x {chord:0} y {chord:0})"));
        }
        // The leading space lets it be appended to a row message; PlanContour trims it for the
        // notes.
        return warnings.Count == 0 ? string.Empty : " WARNING: corner " + string.Join("; corner ", warnings) + ".";
    }

    /// <summary>
    /// Five sample positions from 20 % to 80 % of an edge, clear of its corners; three must agree
    /// for an edge to count as lying against the part.
    /// </summary>
    private static readonly double[] Stations = [0.2, 0.35, 0.5, 0.65, 0.8];

    /// <summary>
    /// Classifies every edge of the plate as curved, unreadable, not_against, not_parallel, at_gap
    /// or matched by casting rays outward from sample points along the edge into the target solid.
    /// Only matched edges carry an offset, gap minus the median distance; PlanContour applies them
    /// and keeps the whole list as the edge table.
    /// </summary>
    private static List<EdgeClearanceDto> MeasureClearances(ContourPlate plate, List<Vec3> points,
        List<bool> arc, Vec3 normal, Solid target, double searchDistance, double gap, ILogger logger)
    {
        // Sample through the plate's thickness where it can be measured, else on the contour plane.
        var throughZ = new List<Vec3> { new Vec3(0, 0, 0) };
        try
        {
            var device = plate.GetSolid(SolidType.NORMAL);
            // Thickness is read from the plate's own solid: at 1.5 mm or less one ray at the
            // middle, otherwise also 0.5 mm in from each face, all along the measured outline
            // normal.
            if (device is { } && device.IsValid() && PartSectionOperations.MeasurePlate(plate, device) is { } thickness)
            {
                var toOutline = thickness.OutlineNormal;
                throughZ = thickness.Thickness <= 1.5 ? new List<Vec3> { toOutline * thickness.MidOffset }
                    : new List<Vec3> { toOutline * thickness.MidOffset, toOutline * (thickness.From + 0.5),
                       toOutline * (thickness.To - 0.5) };
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "modify part handles: measuring the plate's thickness threw; sampling on the contour plane only.");
        }

        var count = points.Count;
        var how = new List<EdgeClearanceDto>();
        // A plate is closed, so there are as many edges as points and the last edge runs back to
        // point 0.
        for (var edge = 0; edge < count; edge++)
        {
            var from = edge;
            var to = (edge + 1) % count;
            if (arc[from] || arc[to])
            {
                how.Add(new EdgeClearanceDto(edge, from, to, "curved",
                    "The edge is curved (an arc point at one end); clearFrom offsets straight edges only.", null, null, null));
                continue;
            }
            if (arc[(from + count - 1) % count] || arc[(to + 1) % count])
            {
                how.Add(new EdgeClearanceDto(edge, from, to, "curved",
                    "An adjacent edge is curved (an arc point next to this edge); offsetting it would " +
                    "reshape the arc, so clearFrom leaves it alone.", null, null, null));
                continue;
            }
            var origin = points[from];
            var direction = points[to] - origin;
            if (direction.Length < 1.0)
            {
                how.Add(new EdgeClearanceDto(edge, from, to, "unreadable", "The edge is shorter than 1 mm.", null, null, null));
                continue;
            }
            // The edge's outward in-plane normal.
            var along = normal.Cross(direction.Normalized());
            // The cross product points to the left of the edge, which is inside for the winding
            // the Newell normal follows; its negation points outward in the plate's plane.
            var outward = -along.Normalized();
            var misses = new List<double?>();
            var partial = false;
            foreach (var t in Stations)
            {
                double? face = null;
                // The nearest face found from any sample through the thickness.
                foreach (var offset in throughZ)
                {
                    var anchor = origin + direction * t + offset;
                    // Each ray starts OverlapSearchMm inside the edge and ends 1 mm past
                    // searchDistance outside, so a surface the plate already overlaps is found at
                    // a negative distance.
                    var hits = SolidProbe.Hits(target, SolidProbe.ToPoint(anchor - outward * OverlapSearchMm),
                        SolidProbe.ToPoint(anchor + outward * (searchDistance + 1.0)));
                    // A null from Hits marks this sample as unreadable rather than as finding
                    // nothing.
                    if (hits is null) { partial = true; continue; }
                    foreach (var hit in hits)
                    {
                        var toHit = SolidProbe.ToVec3(hit) - anchor;
                        var distance = toHit.Dot(outward);
                        // The smallest signed distance within the window wins, so a face the plate
                        // overlaps beats one farther out; the 1e-6 margins keep values on the
                        // window's ends.
                        if (distance >= -OverlapSearchMm - 1e-6 && distance <= searchDistance + 1e-6 &&
                            (face is not { } prior || distance < prior))
                            face = distance;
                    }
                }
                // Each station keeps its nearest face over all thickness offsets, rounded to 0.01
                // mm, or null when none was found.
                misses.Add(face is { } d ? Math.Round(d, 2) : null);
            }
            var reading = misses.Where(s => s.HasValue).Select(s => s!.Value).OrderBy(s => s).ToList();
            if (reading.Count == 0)
            {
                // With no reading at all, a single failed intersection is enough to call the edge
                // unreadable instead of not_against.
                how.Add(new EdgeClearanceDto(edge, from, to, partial ? "unreadable" : "not_against",
                    partial
                        ? "The other part's solid could not be intersected along this edge."
                        : FormattableString.Invariant($"No surface of the part within {searchDistance:0.#} mm outside this edge."),
                    null, null, misses));
                continue;
            }
            // The middle of the sorted readings, the upper one for an even count: readings 2.0,
            // 2.1, 2.1 and 9.5 give 2.1.
            var median = reading[reading.Count / 2];
            // The part must lie at one distance along most of the edge.
            var inBand = reading.Count(s => Math.Abs(s - median) <= AgreeMm);
            // Three of the five stations must lie within AgreeMm of the median; in the example
            // above 2.0, 2.1 and 2.1 do, so the 9.5 outlier does not stop the match.
            if (inBand < 3)
            {
                how.Add(new EdgeClearanceDto(edge, from, to, "not_parallel", FormattableString.Invariant($"The part is near only ") +
                    FormattableString.Invariant($"part of this edge, or not at one distance along it ({reading.Count} of ") +
                    FormattableString.Invariant($"{Stations.Length} samples found it, {inBand} within {AgreeMm} mm of the median ") +
                    FormattableString.Invariant($"{median:0.##} mm); not offset."), Math.Round(median, 2), null, misses));
                continue;
            }
            // Positive moves the edge inward: a surface 3 mm out with a 10 mm gap gives 7 mm
            // inward, one 15 mm out gives 5 mm outward.
            var offsetValue = gap - median;
            // A reading more than AgreeMm nearer than the median is reported: with median 3 mm,
            // nearest 1 mm and gap 5 mm, the clearance there is about 3 mm.
            var note = reading[0] < median - AgreeMm
                ? FormattableString.Invariant($" Near one end the part comes closer ({reading[0]:0.##} mm; a root radius or fillet?), ") +
                  FormattableString.Invariant($"so there the clearance will be about {gap - (median - reading[0]):0.##} mm.")
                : string.Empty;
            var profile = median < 0
                ? FormattableString.Invariant($"The plate runs {-median:0.##} mm into the part along this edge")
                : FormattableString.Invariant($"The part's surface is {median:0.##} mm outside this edge");
            // Within AtGapMm of the wanted gap the edge is left alone and reported as at_gap with
            // a zero offset.
            if (Math.Abs(offsetValue) < AtGapMm)
                how.Add(new EdgeClearanceDto(edge, from, to, "at_gap",
                    profile + FormattableString.Invariant($": already the {gap:0.###} mm gap; not offset.") + note,
                    Math.Round(median, 2), 0, misses));
            else
                how.Add(new EdgeClearanceDto(edge, from, to, "matched", profile +
                    FormattableString.Invariant($": offset {Math.Abs(offsetValue):0.###} mm {(offsetValue > 0 ? "inward" : "outward")} for a {gap:0.###} mm clearance.") + note,
                    Math.Round(median, 2), Math.Round(offsetValue, 3), misses));
        }

        return how;
    }

    // Whether Tekla can build a valid solid for the part; any failure counts as no solid.
    private static bool HasValidSolid(Part? part)
    {
        try
        {
            // A null part gives a null solid and so false.
            var solid = part?.GetSolid();
            return solid != null && solid.IsValid();
        }
        catch (Exception) { return false; }
    }

    // Puts the stored points back where they were, after a Modify whose part Tekla could not build
    // a solid for.
    private static bool RestorePoints(Part part, List<Vec3> before, int[]? order = null)
    {
        try
        {
            // A beam goes back by its two points.
            if (part is Beam beam && before.Count == 2)
            {
                beam.StartPoint = SolidProbe.ToPoint(before[0]);
                beam.EndPoint = SolidProbe.ToPoint(before[1]);
                return beam.Modify();
            }
            var contour = (part is ContourPlate p ? p.Contour?.ContourPoints : (part as PolyBeam)?.Contour?.ContourPoints);
            // A contour is restored only while its stored point count still equals the plan's
            // before list.
            if (contour == null || contour.Count != before.Count) return false;
            // After a reversed winding, stored point k came from original position order[k];
            // restoring puts each point back in its original position.
            if (order is { Length: int n } && n == before.Count && part is ContourPlate plate)
            {
                // unpermuted[order[k]] takes stored point k back to its original index, with its
                // chamfer; since before is in original order, each object then gets its own old
                // coordinates. With order 0, 3, 2, 1, stored point 1 returns to index 3.
                var unpermuted = new ContourPoint[n];
                for (var k = 0; k < n; k++) unpermuted[order[k]] = (ContourPoint)contour[k]!;
                var saved = new Contour();
                for (var k = 0; k < n; k++)
                {
                    var point = unpermuted[k];
                    point.X = before[k].X; point.Y = before[k].Y; point.Z = before[k].Z;
                    saved.AddContourPoint(point);
                }
                plate.Contour = saved;
                return part.Modify();
            }
            // Without a reversal the point objects are already in their original order and are
            // updated in place.
            for (var i = 0; i < before.Count; i++)
                if (contour[i] is ContourPoint point)
                {
                    point.X = before[i].X; point.Y = before[i].Y; point.Z = before[i].Z;
                }
            return part.Modify();
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Writes one plan to the model and reads it back. It captures solid state, attached objects
    /// and outline area first, sets the points and calls Modify, then selects the part again and
    /// compares points, chamfers, attachments, outline and area with the plan. A rejected Modify
    /// leaves the part as it was; a part that loses its solid is put back with RestorePoints;
    /// read-back differences make the part failed or unconfirmed while it stays modified.
    /// </summary>
    private static PartHandlePartDto Apply(Model model, PartPlan plan, bool commit, ILogger logger, out bool changed)
    {
        changed = false;
        var part = plan.Part;
        var guid = plan.Guid;
        var type = plan.Type;
        var id = part.Identifier.ID;
        var createdGuid = part.Identifier.GUID;
        // Used in every message about a part that Modify did change, so the caller knows the
        // change is in the model.
        var committed = commit ? "it IS in the model and part of this call's commit (see summary.status for whether the commit succeeded)" : "it IS in the model and pending with the rest of this call's changes (commit=false)";
        // Captured before Modify, since afterwards they describe the new shape: hadSolid decides
        // the rollback below, and the attached objects and area are compared with the read-back.
        var hadSolid = HasValidSolid(part);
        var attachedBefore = ModelEditOperations.AttachedTo(part, new HashSet<int>(), logger);
        var areaBefore = plan.Kind == "plate" ? TryOutlineArea(((ContourPlate)part).Contour) : null;
        string? applyError = null;
        try
        {
            if (part is Beam beam)
            {
                beam.StartPoint = SolidProbe.ToPoint(plan.After[0]);
                beam.EndPoint = SolidProbe.ToPoint(plan.After[1]);
            }
            else if (plan.Order is { } order && part is ContourPlate plate)
            {
                // After a reversed winding, the stored point at order[k] becomes point k.
                var contour = new Contour();
                // Builds a fresh contour from the stored point objects in the new order, each
                // keeping its chamfer and taking its planned coordinates; for order 0, 3, 2, 1 the
                // new point 1 is the old stored point 3.
                for (var k = 0; k < order.Length; k++)
                {
                    var sp = (ContourPoint)plan.Stored[order[k]]!;
                    sp.X = plan.After[k].X; sp.Y = plan.After[k].Y; sp.Z = plan.After[k].Z;
                    contour.AddContourPoint(sp);
                }
                plate.Contour = contour;
            }
            else
            {
                // Only points that move beyond NoMoveMm are written; the other stored objects stay
                // as read.
                for (var i = 0; i < plan.After.Count; i++)
                {
                    if ((plan.After[i] - plan.Before[i]).Length <= NoMoveMm) continue;
                    var point = (ContourPoint)plan.Stored[i]!;
                    point.X = plan.After[i].X; point.Y = plan.After[i].Y; point.Z = plan.After[i].Z;
                }
            }
            // changed is Modify's own answer; the read-back below decides whether the plan really
            // took.
            changed = part.Modify();
        }
        catch (Exception ex)
        {
            changed = false;
            applyError = ex.Message;
        }
        // Modify returned false or threw, so the row says nothing changed and keeps the planned
        // points for reference.
        if (!changed)
        {
            var why = applyError != null ? $"Modify threw: {applyError}." : "Tekla rejected the change (Modify returned false).";
            logger.LogWarning("modify part handles part={Part}: {Why}", guid, why);
            return new PartHandlePartDto(guid, id, type, "failed",
                why + " Nothing on this part was changed.",
                plan.Rows.Select(r => r with { Outcome = "failed", Message = why }).ToList(),
                Points(plan.Before), Points(plan.After), null, plan.Checks, null) with { Notes = plan.Notes };
        }

        // Only the moved points are logged, each with its index and old and new coordinates.
        logger.LogInformation("MUTATION modify part handles part={Part} type={Type} points={Points}.", guid, type,
            string.Join("; ", plan.Before.Select((p, i) => (Vec3: p, Index: i)).Where(x => (plan.After[x.Index] - x.Vec3).Length > NoMoveMm)
                .Select(x => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}: ({1:0.###},{2:0.###},{3:0.###}) -> ({4:0.###},{5:0.###},{6:0.###})",
                    x.Index, x.Vec3.X, x.Vec3.Y, x.Vec3.Z, plan.After[x.Index].X, plan.After[x.Index].Y, plan.After[x.Index].Z))));
        // The part is selected again by its identifier, so the checks read the model's state
        // rather than the object that was just written.
        var after = model.SelectModelObject(part.Identifier) as Part;
        if (after == null)
        {
            var why = $"Modify reported success, but part {id} could not be selected again to read it back.";
            logger.LogWarning("modify part handles part={Part}: {Why}", guid, why);
            return new PartHandlePartDto(guid, id, type, "unconfirmed", why + " The part WAS modified: " + committed + ".",
                plan.Rows.Select(r => r with { Outcome = "unconfirmed" }).ToList(),
                Points(plan.Before), Points(plan.After), null, plan.Checks, null) with { Notes = plan.Notes };
        }
        // A part that had a solid before and has none now is put back to its previous points, and
        // the caller learns the edit was rolled back.
        if (hadSolid && !HasValidSolid(after))
        {
            // The undo counts as done only when RestorePoints' Modify succeeds and a fresh
            // selection builds a valid solid; a part that had no solid before Modify is not rolled
            // back.
            var restored = RestorePoints(after, plan.Before, plan.Order) && HasValidSolid(model.SelectModelObject(part.Identifier) as Part);
            var why = "Tekla could not build the part's solid with the new points (e.g. an arc whose end point left the plane of " +
                "its neighbours), so the part would show no geometry and be missing from exports. " +
                (restored ? "The change was undone: the part is as it was." : "Undoing it did NOT work: " + committed + "; fix the points in Tekla.");
            logger.LogWarning("modify part handles part={Part}: {Why}", guid, why);
            return new PartHandlePartDto(guid, id, type, "failed", why,
                plan.Rows.Select(r => r with { Outcome = "failed", Message = why }).ToList(),
                Points(plan.Before), Points(plan.After), null, plan.Checks, null) with { Notes = plan.Notes };
        }
        var guidAfter = after.Identifier.GUID;
        var identityWarning = new List<string>();
        // An empty GUID before Modify gives nothing to compare, so the identity check is left out.
        if (createdGuid != System.Guid.Empty && guidAfter != createdGuid)
            identityWarning.Add($"WARNING: the GUID read back is {guidAfter}, not {createdGuid}: Tekla did not keep the object's identity.");

        List<Vec3>? pointsAfter = null;
        List<string?>? chamfersAfter = null;
        // A beam reads back its two points and has no chamfers; a contour reads back its points
        // and chamfer texts in stored order.
        if (after is Beam back) pointsAfter = [SolidProbe.ToVec3(back.StartPoint), SolidProbe.ToVec3(back.EndPoint)];
        else
        {
            var contour = (after as ContourPlate)?.Contour?.ContourPoints ?? (after as PolyBeam)?.Contour?.ContourPoints;
            if (contour != null)
            {
                pointsAfter = [];
                chamfersAfter = [];
                foreach (var c in contour)
                    if (c is Tekla.Structures.Model.ContourPoint p)
                    {
                        pointsAfter.Add(new Vec3(p.X, p.Y, p.Z));
                        chamfersAfter.Add(ChamferText(p.Chamfer));
                    }
            }
        }
        // Three read-back problems, tested in order: no points, a different point count, or a
        // point more than ReadBackMm from the plan, e.g. one 0.25 mm off.
        string? readBackProblem = null;
        if (pointsAfter is null) readBackProblem = "the points could not be read back.";
        else if (pointsAfter.Count != plan.After.Count) readBackProblem = $"the part now has {pointsAfter.Count} stored points instead of {plan.After.Count}.";
        else
        {
            // The worst point decides; plan.After is in stored order, the same order the points
            // are read back in.
            var worst = pointsAfter.Select((p, i) => (Index: i, Distance: (p - plan.After[i]).Length)).OrderByDescending(x => x.Distance).First();
            if (worst.Distance > ReadBackMm)
                readBackProblem = FormattableString.Invariant(
                    $"point {worst.Index} reads back {worst.Distance:0.###} mm from the plan (tolerance {ReadBackMm} mm).");
        }
        // Chamfers are compared only when both lists have the same length; a difference adds a
        // warning but does not fail the part.
        if (chamfersAfter is { Count: var cn } && cn == plan.Chamfers.Count)
        {
            var moved = Enumerable.Range(0, cn).Where(i => chamfersAfter[i] != plan.Chamfers[i]).ToList();
            if (moved.Count > 0)
                identityWarning.Add($"WARNING: the chamfer of point(s) {string.Join(", ", moved)} reads back differently (" +
                    string.Join("; ", moved.Select(i => $"{i}: {plan.Chamfers[i] ?? "none"} -> {chamfersAfter[i] ?? "none"}")) + ").");
        }
        // Attached objects are matched by ID; one present before and missing after counts as
        // detached, while one newly attached is not flagged.
        var attachedAfter = ModelEditOperations.AttachedTo(after, new HashSet<int>(), logger);
        var afterIds = new HashSet<int>(attachedAfter.Select(x => x.Item1.Identifier.ID));
        var detached = attachedBefore.Where(x => !afterIds.Contains(x.Item1.Identifier.ID)).ToList();
        // Three wordings: nothing attached either time, all still attached, or a WARNING listing
        // the detached ones with relationship and ID.
        var attachedCheck = attachedBefore.Count == 0 && attachedAfter.Count == 0 ? "ok: nothing attached before or after."
            : detached.Count == 0 ? $"{"ok"}: all {attachedBefore.Count} attached object(s) are still attached (whether they followed the new geometry is NOT checked)."
            : $"WARNING: {detached.Count} attached object(s) are no longer attached after Modify: " +
              string.Join(", ", detached.Select(g => $"{g.Item2} {g.Item1.Identifier.ID}")) + ".";
        if (CutVerification.IsWarning(attachedCheck))
            logger.LogWarning("modify part handles part={Part}: {Check}", guid, attachedCheck);

        double? areaAfter = null;
        string? areaCheck = null, outlineCheck = null;
        if (after is ContourPlate afterPlate)
        {
            List<Vec3>? polygon = null;
            try { polygon = PlateOutlineOperations.ReadPolygon(afterPlate.Contour).Select(Vec3.From).ToList(); }
            catch (Exception ex) { outlineCheck = "not checked: the outline could not be evaluated (" + ex.Message + ")."; }
            if (polygon != null)
            {
                areaAfter = Math.Round(PartHandleGeometry.Area(polygon), 1);
                // Only planned points without a chamfer are looked for on the evaluated outline;
                // each must lie within ReadBackMm of one of its vertices.
                var unchamfered = Enumerable.Range(0, plan.After.Count).Where(i => plan.Chamfers[i] == null).ToList();
                var missing = unchamfered.Where(i => !polygon.Any(q => (q - plan.After[i]).Length <= ReadBackMm)).ToList();
                outlineCheck = missing.Count == 0 ? $"{"ok"}: every unchamfered stored point ({unchamfered.Count}) lies on the evaluated outline."
                    : "WARNING: the evaluated outline does not pass through planned point(s) " + string.Join(", ", missing) + ".";
                areaCheck = AreaCheck(plan.PlannedAreaChange, areaBefore, areaAfter, plan.Chamfers.Any(c => c != null));
            }
        }

        // Only the point read-back decides the outcome; identity, chamfer, attachment, outline and
        // area warnings leave a part modified. Unreadable points make it unconfirmed and differing
        // points failed, though Modify did change it in both cases.
        var success = readBackProblem is null;
        var outcome = success ? "modified" : pointsAfter is null ? "unconfirmed" : "failed";
        var resultRows = plan.Rows.Select(r => r with
        {
            Outcome = success ? "applied" : outcome,
            Message = success ? r.Message :
                "Modify succeeded, but " + readBackProblem + " The part WAS modified: " + committed + "."
        }).ToList();
        var message = success
            ? $"Modified in place and read back within {ReadBackMm} mm." + (identityWarning.Count > 0 ? " " + string.Join(" ", identityWarning) : string.Empty)
            : "Modify succeeded, but " + readBackProblem + " The part WAS modified: " +
                committed + "." + (identityWarning.Count > 0 ? " " + string.Join(" ", identityWarning) : string.Empty);
        // Read-back points are listed only for a failed read-back that has points, which is how
        // ModifyHandles tells that case from a rejected Modify.
        return new PartHandlePartDto(guid, id, type, outcome, message, resultRows, Points(plan.Before),
                Points(plan.After), pointsAfter is null || success ? null : Points(pointsAfter),
                plan.Checks, guidAfter == Guid.Empty ? null : guidAfter.ToString(), Count(attachedBefore), Count(attachedAfter), attachedCheck,
                areaBefore, areaAfter, plan.PlannedAreaChange, areaCheck, outlineCheck) with { Notes = plan.Notes };
    }

    // Compares the evaluated outline's area change with the planned one, within 3 % (at least 1 mm2).
    private static string AreaCheck(double? planned, double? before, double? after, bool chamfered)
    {
        // Any missing area leaves the check undone.
        if (planned is null || before is null || after is null)
            return "not checked: the outline area before or after could not be measured.";
        var change = after.Value - before.Value;
        // A planned change of -2000 mm2 allows 60 mm2, so a measured -2040 mm2 passes; a planned
        // change of 10 mm2 still allows 1 mm2.
        var tolerance = Math.Max(1.0, 0.03 * Math.Abs(planned.Value));
        var reading = FormattableString.Invariant(
            $"evaluated outline area changed {change:0.#} mm2; planned {planned.Value:0.#} mm2 (tolerance {tolerance:0.#}).");
        return Math.Abs(change - planned.Value) <= tolerance
            ? "ok: " + reading
            : "area change differs from the plan: " + reading + (chamfered
                ? " The plate has chamfered corners; a corner whose angle changed changes its chamfer's area too."
                : string.Empty);
    }

    /// <summary>
    /// Area of the evaluated outline rounded to 0.1 mm2, or null when it cannot be evaluated, which
    /// makes AreaCheck report not checked.
    /// </summary>
    private static double? TryOutlineArea(Contour contour)
    {
        try { return Math.Round(PartHandleGeometry.Area(PlateOutlineOperations.ReadPolygon(contour).Select(Vec3.From).ToList()), 1); }
        catch { return null; }
    }

    /// <summary>
    /// Counts attached objects per relationship name, for the before and after counts on the part's
    /// row.
    /// </summary>
    private static Dictionary<string, int> Count(List<(ModelObject Model, string Relationship)> attached) =>
        attached.GroupBy(x => x.Relationship).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Rows already refused, such as a clearFrom row with its edge table, keep their own message;
    /// every other row of the part is marked refused with the shared reason, and the read-back slot
    /// stays null.
    /// </summary>
    private static PartHandlePartDto RefusedPart(string guid, int id, string type, List<PartHandleEditResultDto> rows,
        string why, List<Vec3> before, List<Vec3>? planned, List<string> notes) =>
        new PartHandlePartDto(guid, id, type, "refused", why + " Nothing on this part was changed.",
            rows.Select(r => r.Outcome == "refused" ? r : r with { Outcome = "refused", Message = "Refused with every other edit on this part: " + why }).ToList(),
            Points(before), planned is null ? null : Points(planned), null, null) with { Notes = NullIfEmpty(notes) };

    // A part whose outcome is already decided during planning.
    private static PartPlan Done(PartHandlePartDto result) => new() { Done = result };

    /// <summary>
    /// Empty note lists are left out of the answer as null.
    /// </summary>
    private static List<string>? NullIfEmpty(List<string> notes) =>
        notes.Count == 0 ? null : notes;

    private static List<PointDto> Points(List<Vec3> points) => points.Select(p => p.ToPoint()).ToList();

    // The text form of a stored point's chamfer, so the read-back comparison can test for equality.
    // Null means none; an arc point gives its type only, any other chamfer its type and size.
    private static string? ChamferText(Chamfer? chamfer)
    {
        // A CHAMFER_NONE chamfer reads as null like no chamfer at all, so the two compare equal on
        // read-back.
        if (chamfer == null || chamfer.Type == Chamfer.ChamferTypeEnum.CHAMFER_NONE) return null;
        var name = chamfer.Type.ToString();
        name = name.StartsWith("CHAMFER_", StringComparison.Ordinal)
            ? name.Substring("CHAMFER_".Length).ToLowerInvariant()
            : name.ToLowerInvariant();
        return chamfer.Type == Chamfer.ChamferTypeEnum.CHAMFER_ARC_POINT
            ? name
            : FormattableString.Invariant($"{name} {chamfer.X:0.###} x {chamfer.Y:0.###}");
    }

    // The planned change of one part, or its outcome when planning already decided it.
    private sealed class PartPlan
    {
        public string Guid { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public string Kind { get; init; } = string.Empty;
        /// <summary>
        /// Set when planning already decided the outcome; ModifyHandles then uses it as the row and
        /// never calls Apply.
        /// </summary>
        public PartHandlePartDto? Done { get; init; }
        /// <summary>
        /// The part Apply writes to; null only in plans made by Done.
        /// </summary>
        public Part? Part { get; init; }
        /// <summary>
        /// The raw contour list read while planning, whose ContourPoint objects Apply writes into;
        /// null for beams.
        /// </summary>
        public System.Collections.IList? Stored { get; init; }
        /// <summary>
        /// The stored points in their original order.
        /// </summary>
        public List<Vec3> Before { get; init; } = [];
        /// <summary>
        /// The planned points in the order they will be stored; when Order is set this differs from
        /// the order of Before.
        /// </summary>
        public List<Vec3> After { get; init; } = [];
        /// <summary>
        /// Chamfer text per point in the same order as After, compared with the chamfers read back
        /// after Modify.
        /// </summary>
        public List<string?> Chamfers { get; init; } = [];
        public List<PartHandleEditResultDto> Rows { get; init; } = [];
        public List<string> Checks { get; init; } = [];
        public List<string>? Notes { get; init; }
        /// <summary>
        /// The planned change of outline area, for plates only.
        /// </summary>
        public double? PlannedAreaChange { get; init; }
        /// <summary>
        /// Set only when the winding flipped: stored point k is taken from Stored[Order[k]].
        /// </summary>
        public int[]? Order { get; init; }
    }

    // Thrown where a plate's planned shape cannot be produced; PlanContour turns it into a refusal
    // of that part.
    private sealed class PartRefusal(string message) : Exception(message);
}
