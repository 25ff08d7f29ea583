/*
 * Plans and applies two edits on Tekla Structures members: splitting beams and polybeams at
 * explicit points, vertical grid lines and levels, and combining pairs of straight beams into one.
 * Each public entry point resolves its inputs and then, inside GlobalPlane.Run, builds a full plan
 * for every member or pair before touching the model. In a live run, a plan with problems stops
 * the whole call before any change; in a dry run, problems only show up as refused rows. Live
 * edits run member by member or pair by pair and are then checked against the plan, by end points
 * within small millimetre tolerances and by comparing the attached objects (bolts, welds,
 * components) read before and after. A commit, if requested, happens once through
 * ModelEditOperations.CommitIfRequested after every member or pair has been handled.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Model;
using Operation = Tekla.Structures.Model.Operations.Operation;
using Point = Tekla.Structures.Geometry3d.Point;
using TeklaMcpServer.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Splits and combines members. Split cuts each beam at planned positions and plans every member
/// before it changes one, because a split removes the reference line the next point measured
/// against.
/// </summary>
internal static class MemberSplitOperations
{
    /// <summary>
    /// Largest distance in millimetres between a piece end and the point it should lie on, used by
    /// CheckPieces for split pieces and by CombineOne for the combined beam's ends.
    /// </summary>
    private const double JoinCheckMm = 1.0;

    private const double CombinedCheckMm = 1.0;

    /// <summary>
    /// Largest bend in degrees between the two reference lines at a combine joint before PlanPair
    /// records a failure; a 0.5 degree bend passes and a 1.5 degree bend does not.
    /// </summary>
    private const double CombineAngleDegrees = 1.0;

    /// <summary>
    /// Largest difference in millimetres between two beams' plane, rotation or depth offsets before
    /// PlanPair records a mismatch; a difference of exactly 0.01 still passes, so only offsets
    /// equal up to rounding agree.
    /// </summary>
    private const double PositionOffsetMm = 0.01;

    /// <summary>
    /// Resolves the members, plans them all, applies the refusal and confirmation gates, and then
    /// builds one row per member, either describing the pieces (dry run) or splitting live.
    /// Polybeams are handed to PolyBeamSplitOperations and straight beams stay here; both kinds
    /// share the same gates and summary.
    /// </summary>
    public static SplitMembersResultDto SplitMembers(
        Tekla.Structures.Model.Model model,
        List<string> guids,
        ValidatedSplit request,
        bool confirm,
        bool dryRun,
        bool commit,
        string? commitMessage,
        ILogger logger)
    {
        // Filled by ResolveGuidsOrSelection and returned as Warnings on the result rather than
        // treated as errors.
        var duplicates = new List<string>();
        // Resolves the listed inputs, or the selection when none are listed, with 100 passed as
        // the limit for this edit.
        var resolvedGuids = ModelEditOperations.ResolveGuidsOrSelection(model, guids, 100, "split", "guids", duplicates);
        // A dry run skips the macro check because it changes nothing in the model.
        if (!dryRun)
        {
            MacroGuard.ThrowIfMacroRunning();
        }

        // Everything below, coordinate reading included, runs inside GlobalPlane.Run, so the
        // points used for planning and the points passed to Operation.Split are taken under the
        // same setting.
        return GlobalPlane.Run(model, () =>
        {
            // Explicit points and grid targets are resolved once and shared by every member; a
            // point or grid name that cannot be resolved throws here, before any member is read.
            var explicitPoints = ResolveExplicitPoints(model, request);
            (var verticalPlanes, var levels) = ResolveGridTargets(model, request);
            // Reading never throws for a bad member: an input that cannot be resolved, is not a
            // beam, or has an unreadable polybeam path carries a Refusal instead, so one bad input
            // does not hide the others.
            var members = resolvedGuids.Select(g => ReadMember(model, g)).ToList();

            // Polybeams (Path set) are planned along their whole path; members refused at read
            // time are skipped and keep a null Plan.
            foreach (var member in members.Where(m => m.Refusal is null && m.Path is not null))
            {
                // Collects the positions along the path where a vertical grid plane or a level
                // crosses it, each tagged "grid " or "level " plus its label so the row can name
                // the source of every split.
                var offLine = new List<(string Source, double T)>();
                foreach (var plane in verticalPlanes)
                {
                    // CrossVerticalPlane yields a sequence of positions for a path, and every one
                    // of them is added.
                    offLine.AddRange(PathSplitPlanner.CrossVerticalPlane(member.Path!, plane.Nx, plane.Ny, plane.D).Select(t => ("grid " + plane.Label, t)));
                }

                foreach (var level in levels)
                {
                    offLine.AddRange(PathSplitPlanner.CrossLevel(member.Path!, level.Z).Select(t => ("level " + level.Label, t)));
                }

                // PathSplitPlanner.Plan merges the explicit points with these crossings using
                // Tolerance and EndMargin; any problem it reports turns into the member's refusal.
                member.Plan = PathSplitPlanner.Plan(member.Path!, explicitPoints, offLine, request.Tolerance, request.EndMargin);
                if (member.Plan.Problems.Count > 0)
                {
                    // Each problem text gets its first letter upper-cased and the texts are joined
                    // with spaces, so the planner's lower-case phrases read as sentences.
                    member.Refusal = string.Join(" ", member.Plan.Problems.Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
                }
            }

            // Straight beams: a member with no refusal and no Path can only be a plain beam, and
            // ReadMember always sets Start and End for those, which is what the null-forgiving
            // reads below rely on.
            foreach (var member in members.Where(m => m.Refusal is null && m.Path is null))
            {
                var offLine = new List<(string Source, double T)>();
                foreach (var plane in verticalPlanes)
                {
                    // For a straight member CrossVerticalPlane returns at most one position, as a
                    // nullable value, instead of a sequence.
                    var t = MemberSplitPlanner.CrossVerticalPlane(member.Start!.Value, member.End!.Value, plane.Nx, plane.Ny, plane.D);
                    // InSpan keeps a crossing only when it lies on the member, allowing Tolerance
                    // past either end; for a 6000 mm member with tolerance 5, positions from -5 to
                    // 6005 pass.
                    if (t is { } value && InSpan(value, member.Length, request))
                    {
                        offLine.Add(("grid " + plane.Label, value));
                    }
                }

                foreach (var level in levels)
                {
                    // Levels are filtered the same way, so a level above or below the member adds
                    // nothing.
                    var t = MemberSplitPlanner.CrossLevel(member.Start!.Value, member.End!.Value, level.Z);
                    if (t is { } value && InSpan(value, member.Length, request))
                    {
                        offLine.Add(("level " + level.Label, value));
                    }
                }

                // Same planning as for polybeams, except that MemberSplitPlanner.Plan takes the
                // two end points instead of a path.
                member.Plan = MemberSplitPlanner.Plan(member.Start.Value, member.End.Value, explicitPoints, offLine, request.Tolerance, request.EndMargin);
                if (member.Plan.Problems.Count > 0)
                {
                    member.Refusal = string.Join(" ", member.Plan.Problems.Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
                }
            }

            // Explicit points that no member used are problems of the whole call, not of one
            // member, so they are gathered separately from the refusals.
            var unmatched = UnmatchedExplicit(members, explicitPoints, request);
            var refused = members.Where(m => m.Refusal is not null).ToList();
            // In a dry run refusals and unused points do not throw; they are reported in the rows
            // and in the message instead.
            if (refused.Count > 0 || unmatched.Count > 0)
            {
                if (!dryRun)
                {
                    var all = unmatched.Concat(refused.Select(m => m.Input + ": " + m.Refusal));
                    throw new ModelEditValidationException(
                        "Nothing was split: the plan was refused (all members are planned before any is split). " +
                        string.Join(" | ", all));
                }
            }

            // Only members with at least one planned split count toward the confirmation threshold
            // and the dry-run totals.
            var planned = members.Where(m => m.Refusal is null && m.Plan!.Splits.Count > 0).ToList();
            // Each target combines the member id with its number of splits as "id:count"; these
            // ids are passed both to ConfirmedByUser.Covers and to the confirmation exception.
            var targetIds = ConfirmTargets.Of(planned.Select(m => m.Id + ":" + m.Plan!.Splits.Count), "splitMembers");
            // More than three members in a live run need confirm=true or an earlier user
            // confirmation accepted by ConfirmedByUser.Covers; three or fewer run without either.
            if (!dryRun && planned.Count > 3 && !confirm && !ConfirmedByUser.Covers("splitMembers", planned.Count, targetIds))
            {
                // Preview lines read "<input> into <n> pieces"; Sample is given 6 and builds the
                // text shown in the confirmation prompt.
                var sample = ConfirmedByUser.Sample(planned.Select(m => m.Input + " into " + (m.Plan!.Splits.Count + 1) + " pieces").ToList(), 6);
                throw new ConfirmRequiredException(
                    $"Refusing to split {planned.Count} member(s) without confirm=true (more than 3). " +
                    $"Review with dryRun=true, then call again with confirm=true.",
                    "splitMembers",
                    planned.Count,
                    "Split members",
                    $"Split {planned.Count} member(s): {sample}? Each member becomes new pieces (new GUIDs except the first); the bolts, welds and cuts " +
                    "attached to a beam are not moved and may be left on one piece (a polybeam's welds and bolt groups are put on the piece they lie on). commit=false does not undo it.",
                    targetIds);
            }

            // One row per input member, in input order, whatever happened to it.
            var rows = new List<SplitMemberDto>();
            var succeeded = 0;
            var anyChanged = false;
            foreach (var member in members)
            {
                SplitMemberDto row;
                // Refused rows show geometry only when Beam is set, so polybeams and inputs that
                // could not be resolved report null ends and length.
                if (member.Refusal is not null)
                {
                    row = new SplitMemberDto(member.Guid, member.Id, "refused", member.Refusal, member.Name, member.Profile,
                        member.Beam is null ? null : member.Start!.Value.ToPoint(), member.Beam is null ? null : member.End!.Value.ToPoint(),
                        member.Beam is null ? null : Math.Round(member.Length, 1), null, null, null, null, null, null)
                    {
                        Notes = member.Plan?.Notes is { Count: > 0 } refusalNotes ? refusalNotes : null,
                    };
                }
                else if (member.Plan is not { Splits.Count: > 0 })
                {
                    // A member with no refusal but no split, including an empty plan, is reported
                    // as skipped and left unchanged.
                    row = new SplitMemberDto(member.Guid, member.Id, "skipped", "No split point applies to this member; it was left unchanged.",
                        member.Name, member.Profile, member.Start!.Value.ToPoint(), member.End!.Value.ToPoint(), Math.Round(member.Length, 1),
                        null, null, null, null, null, null)
                    {
                        Notes = member.Plan?.Notes is { Count: > 0 } skipNotes ? skipNotes : null,
                    };
                }
                else if (dryRun)
                {
                    // A dry run only describes the pieces: polybeams go to
                    // PolyBeamSplitOperations.PlanRow and straight beams to PlanRow below.
                    row = member.Poly is not null
                        ? PolyBeamSplitOperations.PlanRow(member.Poly, member.Guid, member.Id, member.Path!, member.Plan, logger)
                        : PlanRow(member, logger);
                }
                else
                {
                    // Set by the split routine to show whether the model was modified, which can
                    // be true even when the row reports a failure.
                    bool changed;
                    row = member.Poly is not null
                        ? PolyBeamSplitOperations.SplitOne(model, member.Guid, member.Id, member.Name, member.Profile, member.Path!, member.Plan, logger, out changed)
                        : SplitOne(model, member, logger, out changed);
                    // Any modification, from a failed or partial member included, makes anyChanged
                    // true so CommitIfRequested learns of it.
                    anyChanged |= changed;
                    // Only rows with outcome "split" count as succeeded; "partial" and "failed"
                    // rows do not.
                    succeeded += row.Outcome == "split" ? 1 : 0;
                }

                rows.Add(row);
            }

            var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "split_members", logger, out var commitProblem);
            // In a dry run both counts are the number of planned members; live, the attempted
            // count is the rows that reached a split (split, partial or failed), leaving refused
            // and skipped rows out.
            var summary = ModelEditValidation.Summarize(
                dryRun ? planned.Count : rows.Count(r => r.Outcome is "split" or "partial" or "failed"),
                dryRun ? planned.Count : succeeded, dryRun, commit, committed, anyChanged, commitProblem, 0);

            var message = BuildSplitMessage(rows, unmatched, dryRun);
            return new SplitMembersResultDto(summary, rows, message) { Warnings = duplicates };
        });
    }

    private static string BuildSplitMessage(List<SplitMemberDto> rows, List<string> globalProblems, bool dryRun)
        => MemberSplitSteps.CallMessage(rows, globalProblems, dryRun);

    /// <summary>
    /// Turns request.At into model points with GridOperations.Resolve, keeping their order so that
    /// index i in the plans and messages refers to at[i]; with no At entries it returns an empty
    /// list.
    /// </summary>
    private static List<Vec3?> ResolveExplicitPoints(Tekla.Structures.Model.Model model, ValidatedSplit request)
    {
        if (request.At.Count == 0)
        {
            return new();
        }

        var resolved = GridOperations.Resolve(model, request.At);
        // Every unresolved entry is reported with its index, as "at[i]: error", and all of them
        // are thrown together in one exception.
        var unresolved = resolved
            .Select((r, i) => (r, i))
            .Where(x => x.r.Point is null)
            .Select(x => $"at[{x.i}]: {x.r.Error}")
            .ToList();
        if (unresolved.Count > 0)
        {
            throw new ModelEditValidationException(string.Join(" ", unresolved));
        }

        // Every element is non-null here because any unresolved entry has already thrown, even
        // though the list is typed as nullable.
        return resolved.Select(r => (Vec3?)Vec3.From(r.Point!)).ToList();
    }

    /// <summary>
    /// The vertical grid lines and levels to split against, as planes. With gridLines only the named
    /// ones are kept, and a name that matches none is refused.
    /// </summary>
    private static (List<GridOperations.GridLinePlane> Planes, List<GridOperations.GridLevelPlane> Levels) ResolveGridTargets(
        Tekla.Structures.Model.Model model, ValidatedSplit request)
    {
        // Both lists start empty, so a request without AtGrid or AtLevels adds no crossings of
        // that kind.
        var planes = new List<GridOperations.GridLinePlane>();
        var levels = new List<GridOperations.GridLevelPlane>();
        if (request.AtGrid)
        {
            // Once AtGrid is set, a model without vertical grid lines is refused rather than
            // splitting at nothing.
            planes = GridOperations.GetVerticalGridPlanes(model);
            if (planes.Count == 0)
            {
                throw new ModelEditValidationException("The model has no vertical grid lines to split against; create a grid with obdedor_create_grid first.");
            }
        }

        if (request.AtLevels)
        {
            levels = GridOperations.GetLevels(model);
            if (levels.Count == 0)
            {
                throw new ModelEditValidationException("The model has no grid levels to split against; create a grid with levels first (obdedor_create_grid).");
            }
        }

        // gridLines narrows the gathered planes and levels by label, ignoring case; only labels
        // already gathered can match, so naming a level without AtLevels fails as missing.
        if (request.GridLines is { } wanted)
        {
            // Labels are deduplicated ignoring case for the error text, which lists at most 60 of
            // them.
            var available = planes.Select(p => p.Label).Concat(levels.Select(l => l.Label)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var missing = wanted.Where(w => !available.Contains(w, StringComparer.OrdinalIgnoreCase)).ToList();
            if (missing.Count > 0)
            {
                throw new ModelEditValidationException(
                    "gridLines " + string.Join(", ", missing.Select(m => $"'{m}'")) + " match no " +
                    (request.AtGrid && request.AtLevels ? "grid line or level" : request.AtGrid ? "vertical grid line" : "level") +
                    " in this model. Available: " + (available.Count == 0 ? "(none)" : string.Join(", ", available.Take(60))) + ".");
            }

            // Case-insensitive set, so "a1" keeps a grid line labelled "A1".
            var lines = new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
            planes = planes.Where(p => lines.Contains(p.Label)).ToList();
            levels = levels.Where(l => lines.Contains(l.Label)).ToList();
        }

        return (planes, levels);
    }

    private static bool InSpan(double t, double length, ValidatedSplit request)
        => t >= -request.Tolerance && t <= length + request.Tolerance;

    /// <summary>
    /// Per-member state shared by reading, planning and the result rows: ReadMember fixes the read
    /// fields, and the planning loops fill in Refusal and Plan afterwards. A member that can be
    /// split has exactly one of Beam and Poly set; a member refused at read time may have neither.
    /// </summary>
    private sealed class MemberPlan
    {
        public string Input { get; init; } = string.Empty;

        public string Guid { get; init; } = string.Empty;

        public Beam? Beam { get; init; }

        public PolyBeam? Poly { get; init; }

        /// <summary>
        /// Set only for a polybeam whose path was read without problem; whether it is set decides
        /// which planner and which split routine handle the member.
        /// </summary>
        public List<Vec3>? Path { get; init; }

        public int Id { get; init; }

        public string? Name { get; init; }

        public string? Profile { get; init; }

        public Vec3? Start { get; init; }

        public Vec3? End { get; init; }

        public double Length { get; init; }

        /// <summary>
        /// A non-null Refusal keeps the member out of planning and splitting and makes its row
        /// "refused"; planning problems set it too.
        /// </summary>
        public string? Refusal { get; set; }

        /// <summary>
        /// Null until planned, and it stays null for members refused at read time.
        /// </summary>
        public MemberSplitPlan? Plan { get; set; }
    }

    /// <summary>
    /// Reads one input into a MemberPlan, never throwing for a bad input; every outcome other than
    /// a readable beam or polybeam becomes a Refusal.
    /// </summary>
    private static MemberPlan ReadMember(Tekla.Structures.Model.Model model, string input)
    {
        var part = ModelEditOperations.Resolve(model, input, out var problem);
        if (part is null)
        {
            // The raw input is also used as Guid so the refused row can still name what was asked
            // for.
            return new MemberPlan { Input = input, Guid = input, Refusal = problem };
        }

        var id = part.Identifier.ID;
        // Falls back to the numeric id as text when the identifier's GUID is empty.
        var guid = GuidText(part.Identifier) ?? id.ToString(CultureInfo.InvariantCulture);
        if (part is PolyBeam poly)
        {
            // A polybeam with a path problem keeps that problem as its Refusal and gets no Poly or
            // Path, which sends it to the refused row; Start, End and Length still come from
            // whatever points were read.
            var (path, pathProblem) = PolyBeamSplitOperations.ReadPath(poly);
            return new MemberPlan
            {
                Input = input,
                Guid = guid,
                Id = id,
                Name = poly.Name,
                Profile = poly.Profile?.ProfileString,
                Refusal = pathProblem,
                Poly = pathProblem is null ? poly : null,
                Path = pathProblem is null ? path : null,
                Start = path.Count > 0 ? path[0] : default,
                End = path.Count > 0 ? path[^1] : default,
                Length = PathSplitPlanner.Length(path),
            };
        }

        if (part is not Beam beam)
        {
            // Any other part type is refused, naming its runtime type.
            return new MemberPlan { Input = input, Guid = guid, Id = id, Refusal = $"this is a {part.GetType().Name}, not a beam or column." };
        }

        var start = new Vec3(beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z);
        var end = new Vec3(beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z);
        // Length is the straight distance between the two reference points, used by InSpan and by
        // the rows.
        return new MemberPlan { Input = input, Beam = beam, Guid = guid, Id = id, Name = beam.Name, Profile = beam.Profile?.ProfileString, Start = start, End = end, Length = (end - start).Length };
    }

    /// <summary>
    /// Explicit points that no member was asked to split at: the member was named wrongly or the point
    /// is off every reference line. Refused unless dryRun, because a typo would otherwise pass silently.
    /// </summary>
    private static List<string> UnmatchedExplicit(List<MemberPlan> members, List<Vec3?> explicitPoints, ValidatedSplit request)
    {
        var problems = new List<string>();
        // Only members that reached planning can have used a point; members refused at read time
        // are not considered.
        var planned = members.Where(m => m.Plan is not null).ToList();
        // With no explicit points or no planned member there is nothing to report; a call where
        // every member was refused at read time already carries those refusals.
        if (explicitPoints.Count == 0 || planned.Count == 0)
        {
            return problems;
        }

        for (var i = 0; i < explicitPoints.Count; i++)
        {
            // A point counts as used when any member's plan matched it by its index.
            if (planned.Any(m => m.Plan!.MatchedExplicit.Contains(i)))
            {
                continue;
            }

            // For an unused point, ClosestOff holds each member's distance from the point to its
            // reference line, and the nearest member is named; with tolerance 5 and distances 12.3
            // and 40, the message names the member 12.3 mm away.
            var closest = planned
                .Where(m => m.Plan!.ClosestOff.ContainsKey(i))
                .OrderBy(m => m.Plan!.ClosestOff[i])
                .FirstOrDefault();
            // No member recorded a distance for this point, so no nearest member can be named.
            problems.Add(closest is null
                ? $"at[{i}] could not be placed on any member."
                : $"at[{i}] is not within {request.Tolerance.ToString("0.#", CultureInfo.InvariantCulture)} mm of any given member's reference line " +
                  $"(closest: {closest.Guid}, {closest.Plan!.ClosestOff[i].ToString("0.#", CultureInfo.InvariantCulture)} mm away).");
        }

        return problems;
    }

    /// <summary>
    /// Dry-run row for a straight beam: lays out the pieces from Start through each split point to
    /// End, in the order of Plan.Splits, and counts what is attached so the caller can see what may
    /// move.
    /// </summary>
    private static SplitMemberDto PlanRow(MemberPlan member, ILogger logger)
    {
        var splits = member.Plan!.Splits;
        var attached = member.Beam is null ? new List<(ModelObject Object, string Relation)>() : AttachedOf(member.Beam, logger);
        var pieces = new List<SplitPieceDto>();
        var position = member.Start!.Value;
        // Runs splits.Count + 1 times: piece i runs from the previous split point (or Start) to
        // split i (or End), so splits at 2000 and 4500 on a 6000 mm beam give pieces of 2000, 2500
        // and 1500 mm.
        for (var i = 0; i <= splits.Count; i++)
        {
            var end = i < splits.Count ? splits[i].Point : member.End!.Value;
            pieces.Add(new SplitPieceDto(i, position.ToPoint(), end.ToPoint(), Math.Round((end - position).Length, 1), null, null, null));
            position = end;
        }

        return new SplitMemberDto(member.Guid, member.Id, "would_split",
            $"Would be split into {pieces.Count} piece(s) at {splits.Count} point(s). " +
            $"Which piece keeps this GUID is not known until it runs live. " +
            (attached.Count > 0
                ? $"{attached.Count} attached object(s) (see attachedBefore) belong to this member; they stay with whichever piece Tekla assigns them to, or may be duplicated or lost: check after a real run."
                : "Nothing is attached to it."),
            member.Name, member.Profile, member.Start!.Value.ToPoint(), member.End!.Value.ToPoint(), Math.Round(member.Length, 1),
            splits.Select(s => new SplitPointDto(Math.Round(s.T, 1), s.Point.ToPoint(), s.Source, Math.Round(s.OffLine, 2))).ToList(), pieces, Count(attached), null, null, null)
        {
            Notes = member.Plan.Notes.Count > 0 ? member.Plan.Notes : null,
        };
    }

    /// <summary>
    /// Live split of one straight beam: cuts it at each planned point in turn through
    /// MemberSplitSteps.Run, then checks that the pieces span the original and meet at the split
    /// points, and compares what was attached before and after. changed comes from the step
    /// results, so it can be true when the row reports a failure.
    /// </summary>
    private static SplitMemberDto SplitOne(Tekla.Structures.Model.Model model, MemberPlan member, ILogger logger, out bool changed)
    {
        changed = false;
        var splits = member.Plan!.Splits;
        var requested = splits.Select(s => new SplitPointDto(Math.Round(s.T, 1), s.Point.ToPoint(), s.Source, Math.Round(s.OffLine, 2))).ToList();
        var notes = member.Plan.Notes.Count > 0 ? member.Plan.Notes : null;

        // Re-select the beam and cut it one point at a time, measuring each remaining piece by its end
        // nearest the original end point (pieces stay in order with consistent direction).
        var current = ModelEditOperations.Resolve(model, member.Guid, out var problem) as Beam;
        if (current is null)
        {
            return new SplitMemberDto(member.Guid, member.Id, "failed", "The member could no longer be selected: " + problem, member.Name, member.Profile, member.Start!.Value.ToPoint(), member.End!.Value.ToPoint(), Math.Round(member.Length, 1), requested, null, null, null, null, null)
            {
                Notes = notes,
            };
        }

        // Kept so PieceOf can flag which piece still carries the original GUID.
        var originalGuid = current.Identifier.GUID;
        // Snapshot taken before the first cut; the attachment comparison after the loop depends on
        // it.
        var beforeAttached = AttachedOf(current, logger);
        // Receives each cut-off piece in turn; the last remainder is appended after the loop, so
        // the list runs from the start toward the original end.
        var pieces = new List<Beam>();
        // Run gets the split count, the source labels and a step delegate called per index; the
        // second delegate logs an exception thrown by a step.
        var result = MemberSplitSteps.Run(splits.Count, splits.Select(s => s.Source).ToList(), i =>
        {
            var point = splits[i].Point;
            // Cuts current, the piece that still holds the remaining split points; a null return
            // means this cut was not made.
            var secondPart = Operation.Split(current, new Point(point.X, point.Y, point.Z));
            if (secondPart is null)
            {
                // The first argument reports whether the model changed: false here, since no cut
                // was made.
                return new MemberSplitSteps.StepResult(false,
                    "Operation.Split returned null at " + splits[i].Source + " (" + Format(splits[i].T) +
                    " mm from the start); that split was not made.");
            }

            // Both halves are selected again so their end points are read as they are after the
            // cut.
            var first = Reselect(model, current.Identifier);
            var second = Reselect(model, secondPart.Identifier);
            if (first is null || second is null)
            {
                // True because the cut did happen even though the halves can no longer be tracked.
                return new MemberSplitSteps.StepResult(true, "After the split at " + splits[i].Source + " the two pieces could not be selected again; the model HAS changed.");
            }

            // The half whose nearer end is closer to the original end point stays current for the
            // next cut, and the second half wins a tie; cutting (0,0,0)-(6000,0,0) at x=2000 keeps
            // the 2000-6000 half and stores 0-2000 as a piece.
            var remainder = DistanceToNearestEnd(second, member.End!.Value) <= DistanceToNearestEnd(first, member.End!.Value) ? second : first;
            var cut = ReferenceEquals(remainder, second) ? first : second;
            pieces.Add(cut);
            current = remainder;
            return new MemberSplitSteps.StepResult(true, null);
        }, (i, ex) => logger.LogWarning(ex, "split members: member={Guid} split {Index} threw.", member.Guid, i));

        changed = result.Changed;
        var failure = result.Failure;
        // Whatever is left, the last remainder or the uncut beam after a failed first step,
        // becomes the final piece.
        pieces.Add(current);

        var pieceDtos = pieces.Select((b, i) => PieceOf(model, b, i, originalGuid)).ToList();

        // The pieces must again be attached to whatever the original was attached to. An object that is
        // no longer attached counts as re-created when a new object of the same relation and type joins
        // the same other parts. The sets are compared by id, relation and type, never by name.
        var after = new Dictionary<int, (ModelObject Object, string Relation)>();
        // Pieces are selected again where possible so attachments are read from their current
        // state; an object attached to two pieces is counted once, under the relation seen first.
        foreach (var piece in pieces.Select(b => Reselect(model, b.Identifier) ?? b))
        {
            foreach (var (attached, relation) in AttachedOf(piece, logger))
            {
                if (!after.ContainsKey(attached.Identifier.ID))
                {
                    after[attached.Identifier.ID] = (attached, relation);
                }
            }
        }

        // Piece ids are removed from OtherParts results, so a bolt group or weld is recognised by
        // the parts it joins outside this member.
        var pieceIds = new HashSet<int>(pieces.Select(b => b.Identifier.ID));
        var beforeIds = new HashSet<int>(beforeAttached.Select(x => x.Object.Identifier.ID));
        // Objects attached after the split but not before are the candidates for objects
        // re-created in place of originals.
        var newOnes = after.Values.Where(x => !beforeIds.Contains(x.Object.Identifier.ID)).ToList();
        var lost = new List<(ModelObject Object, string Relation)>();
        var reAttached = new List<string>();
        // An original object that joins no outside part cannot be matched in this pass and goes to
        // lost, as does one with no candidate; each new object can be matched to at most one
        // original.
        foreach (var x in beforeAttached.Where(x => !after.ContainsKey(x.Object.Identifier.ID)))
        {
            var others = OtherParts(x.Object, pieceIds);
            var index = others.Count == 0
                ? -1
                : newOnes.FindIndex(f => f.Relation == x.Relation && f.Object.GetType() == x.Object.GetType() && OtherParts(f.Object, pieceIds).SetEquals(others));
            if (index < 0)
            {
                lost.Add(x);
            }
            else
            {
                reAttached.Add($"{x.Relation} {x.Object.Identifier.ID} -> {newOnes[index].Relation} {newOnes[index].Object.Identifier.ID}");
                newOnes.RemoveAt(index);
            }
        }

        // Second pass over a copy, because matched entries are removed from lost: an object
        // joining no outside part is paired with any new object of the same relation and type that
        // also joins none.
        foreach (var x in lost.ToList())
        {
            var index = newOnes.FindIndex(f => f.Relation == x.Relation && f.Object.GetType() == x.Object.GetType() && OtherParts(f.Object, pieceIds).Count == 0);
            // Only objects that join no outside part qualify; one that joined outside parts but
            // found no match in the first pass stays lost.
            if (index >= 0 && OtherParts(x.Object, pieceIds).Count == 0)
            {
                reAttached.Add($"{x.Relation} {x.Object.Identifier.ID} -> {newOnes[index].Relation} {newOnes[index].Object.Identifier.ID}");
                newOnes.RemoveAt(index);
                lost.Remove(x);
            }
        }

        // Lists at most ten pairings, as "relation oldId -> relation newId".
        var recreated = reAttached.Count == 0
            ? string.Empty
            : $" Tekla re-created {reAttached.Count} on a new piece (new id, same other parts): {string.Join(", ", reAttached.Take(10))}.";
        // Three results: nothing attached at all, every original kept or re-created (ok), or some
        // lost (WARNING); the kept count is before minus re-created, so 5 before with 2 re-created
        // reads "3 kept, 2 re-created".
        var attachedCheck = beforeAttached.Count == 0 && after.Count == 0
            ? "ok: nothing attached before or after."
            : lost.Count == 0
                ? $"{"ok"}: all {beforeAttached.Count} attached object(s) are on the pieces: " +
                  $"{beforeAttached.Count - reAttached.Count} kept, {reAttached.Count} re-created " +
                  $"({after.Count} counted after; a bolt group or weld that spans the cut may be attached to both). " +
                  "Whether each followed its piece is NOT checked." + recreated
                : $"WARNING: {lost.Count} attached object(s) are no longer attached to any piece: " +
                  string.Join(", ", lost.Take(10).Select(x => $"{x.Relation} {x.Object.Identifier.ID}")) +
                  (lost.Count > 10 ? ", ..." : "") + "." + recreated;
        // Only results that CutVerification.IsWarning reports as warnings are logged.
        if (CutVerification.IsWarning(attachedCheck))
        {
            logger.LogWarning("split members member={Guid}: {Check}", member.Guid, attachedCheck);
        }

        var piecesCheck = CheckPieces(pieceDtos, member, splits);
        // Outcome and message come from MemberSplitSteps, which knows how many steps succeeded; a
        // failure is also logged as a warning.
        var outcome = result.Outcome;
        var message = MemberSplitSteps.RowMessage(result, pieces.Count);
        if (failure is not null)
        {
            logger.LogWarning("split members member={Guid}: {Message}", member.Guid, message);
        }

        return new SplitMemberDto(member.Guid, member.Id, outcome, message, member.Name, member.Profile,
            member.Start!.Value.ToPoint(), member.End!.Value.ToPoint(), Math.Round(member.Length, 1),
            requested, pieceDtos, Count(beforeAttached), CountAfter(after.Values), attachedCheck, piecesCheck)
        {
            Notes = notes,
        };
    }

    /// <summary>A piece after a split, as data.</summary>
    private static SplitPieceDto PieceOf(Tekla.Structures.Model.Model model, Beam beam, int index, Guid originalGuid)
    {
        // Falls back to the beam object kept from the split when it can no longer be selected, so
        // the piece is still reported.
        var selected = Reselect(model, beam.Identifier) ?? beam;
        var start = new Vec3(selected.StartPoint.X, selected.StartPoint.Y, selected.StartPoint.Z);
        var end = new Vec3(selected.EndPoint.X, selected.EndPoint.Y, selected.EndPoint.Z);
        var guid = selected.Identifier.GUID;
        return new SplitPieceDto(index, start.ToPoint(), end.ToPoint(), Math.Round((end - start).Length, 1),
            GuidText(selected.Identifier), selected.Identifier.ID, guid != Guid.Empty && guid == originalGuid);
    }

    /// <summary>
    /// Checks the straight-beam pieces against the plan: the right number of pieces, the first
    /// touching the original start, the last touching the original end, and each neighbouring pair
    /// meeting at its split point, all within JoinCheckMm. Either end of a piece may match, since a
    /// piece's direction is not assumed.
    /// </summary>
    private static string CheckPieces(List<SplitPieceDto> pieces, MemberPlan member, List<PlannedSplit> splits)
    {
        // Returns early on a count mismatch, because pieces[i] and pieces[i + 1] below would no
        // longer line up with splits[i].
        if (pieces.Count != splits.Count + 1)
        {
            return $"WARNING: {pieces.Count} piece(s) exist but {splits.Count + 1} were planned (a split did not complete).";
        }

        var problems = new List<string>();
        var start = member.Start!.Value;
        var end = member.End!.Value;
        if (Math.Min(Dist(pieces[0].Start, start), Dist(pieces[0].End, start)) > JoinCheckMm)
        {
            problems.Add("the first piece does not start at the member's original start point");
        }

        if (Math.Min(Dist(pieces[pieces.Count - 1].Start, end), Dist(pieces[pieces.Count - 1].End, end)) > JoinCheckMm)
        {
            problems.Add("the last piece does not end at the member's original end point");
        }

        for (var i = 0; i < splits.Count; i++)
        {
            var point = splits[i].Point;
            var distA = Math.Min(DistTo(pieces[i].Start, point), DistTo(pieces[i].End, point));
            var distB = Math.Min(DistTo(pieces[i + 1].Start, point), DistTo(pieces[i + 1].End, point));
            // Both neighbours must reach the point: with distances of 0.2 and 1.6 mm the larger,
            // 1.6, exceeds 1 mm and the joint is reported.
            if (Math.Max(distA, distB) > JoinCheckMm)
            {
                problems.Add($"pieces {i} and {i + 1} do not meet at {splits[i].Source} (off by {Format(Math.Max(distA, distB))} mm)");
            }
        }

        return problems.Count == 0
            ? $"{"ok"}: the {pieces.Count} piece(s) span the original member and meet at each planned split point (within {Format(JoinCheckMm)} mm)."
            : $"WARNING: {string.Join("; ", problems)}.";
    }

    /// <summary>Brackets Operation.Combine the way Operation.Split needs it: see GlobalPlane.</summary>
    public static CombineMembersResultDto CombineMembers(
        Tekla.Structures.Model.Model model,
        List<string> guids,
        ValidatedCombine request,
        bool confirm,
        bool dryRun,
        bool commit,
        string? commitMessage,
        ILogger logger)
    {
        // Pairs come either from request.Pairs or from exactly two resolved inputs, which then
        // form one pair in the given order.
        List<(string First, string Second)> pairs;
        if (request.Pairs is { } given)
        {
            pairs = given.ToList();
        }
        else
        {
            // A limit of 2 is passed and no duplicate list is collected; any count other than two
            // is refused below.
            var resolved = ModelEditOperations.ResolveGuidsOrSelection(model, guids, 2, "combine", "guids", null);
            if (resolved.Count != 2)
            {
                throw new ModelEditValidationException(
                    $"A combine needs exactly two beams, but {resolved.Count} were given or selected. Pass guids with two entries, select two beams, or use pairs.");
            }

            pairs = [(resolved[0], resolved[1])];
        }

        // Each target is the trimmed first and second input joined with "+".
        var targetIds = ConfirmTargets.Of(pairs.Select(p => p.First.Trim() + "+" + p.Second.Trim()), "combineMembers");
        // A confirmation is needed from the second pair on, and it is checked before planning and
        // before the macro guard.
        if (!dryRun && pairs.Count > 1 && !confirm && !ConfirmedByUser.Covers("combineMembers", pairs.Count, targetIds))
        {
            var sample = ConfirmedByUser.Sample(pairs.Select(p => p.First + " + " + p.Second).ToList(), 6);
            throw new ConfirmRequiredException(
                $"Refusing to combine {pairs.Count} pair(s) without confirm=true: each combine deletes one beam. " +
                $"Review with dryRun=true, then call again with confirm=true.",
                "combineMembers",
                pairs.Count,
                "Combine members",
                $"Combine {pairs.Count} pair(s) of beams: {sample}? Each combine DELETES one beam of its pair (live, the second; the first keeps its GUID); " +
                "bolts, welds and cuts attached to the deleted beam can be lost.",
                targetIds);
        }

        if (!dryRun)
        {
            MacroGuard.ThrowIfMacroRunning();
        }

        return GlobalPlane.Run(model, () =>
        {
            // PlanPair resolves both beams and measures them without changing anything; resolution
            // errors go to fatal, while differences go into the plan.
            var plans = new List<PairPlan>();
            var fatal = new List<string>();
            for (var i = 0; i < pairs.Count; i++)
            {
                var plan = PlanPair(model, i, pairs[i].First, pairs[i].Second, request.Tolerance, fatal);
                if (plan is not null)
                {
                    plans.Add(plan);
                }
            }

            // Fatal problems stop a dry run too, since no row can be built for a beam that cannot
            // be resolved.
            if (fatal.Count > 0)
            {
                throw new ModelEditValidationException("Nothing was combined: " + string.Join(" | ", fatal));
            }

            // A plan with mismatches or geometry failures is refused unless Force is set; in a
            // live run a single refusal stops every pair before any combine.
            var refused = plans.Where(p => (p.Mismatches.Count > 0 || p.Failed.Count > 0) && !request.Force).ToList();
            if (refused.Count > 0 && !dryRun)
            {
                throw new ModelEditValidationException("Nothing was combined: " + string.Join(" | ", refused.Select(p => $"pair {p.Index}: {Refusal(p)}")) + " Pass force=true to combine anyway (check the dry run first).");
            }

            var rows = new List<CombinePairResultDto>();
            var succeeded = 0;
            var anyChanged = false;
            foreach (var plan in plans)
            {
                CombinePairResultDto row;
                // Only a dry run reaches here with refused plans, because a live run has already
                // thrown for them.
                if (refused.Contains(plan))
                {
                    row = Row(plan, "refused", Refusal(plan) + " Pass force=true to combine anyway.");
                }
                else if (dryRun)
                {
                    row = DryRunRow(plan, request.Force, logger);
                }
                else
                {
                    row = CombineOne(model, plan, request.Force, logger, out var planChanged);
                    anyChanged |= planChanged;
                    succeeded += row.Outcome == "combined" ? 1 : 0;
                }

                rows.Add(row);
            }

            var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "combine_members", logger, out var commitProblem);
            // In a dry run refused pairs are left out of the planned count; live, every row counts
            // because refusals have already thrown.
            var planned = dryRun ? rows.Count(r => r.Outcome != "refused") : rows.Count;
            var summary = ModelEditValidation.Summarize(planned, dryRun ? planned : succeeded, dryRun, commit, committed, anyChanged, commitProblem, 0);

            var message = dryRun
                ? $"DRY RUN: {rows.Count(r => r.Outcome == "would_combine")} of {rows.Count} pair(s) would be combined; nothing was changed. " +
                  "Tekla keeps one of each pair's two beams and deletes the other; which one is only known after a real run (survivorGuid / deletedGuid). " +
                  "Re-run with dryRun=false (and commit=true; confirm=true for more than one pair) to apply."
                : $"{succeeded} of {rows.Count} pair(s) combined.";
            if (rows.Any(r => r.Outcome == "refused"))
            {
                message += $" {rows.Count(r => r.Outcome == "refused")} pair(s) were refused (see their message); in a real run any refusal stops the whole call before anything changes.";
            }

            if (rows.Any(r => CutVerification.IsWarning(r.AttachedCheck)))
            {
                message += " WARNING: attached objects were lost or detached (see attachedCheck and lost).";
            }

            // The note on which beam survived is added only after a live run that combined at
            // least one pair.
            if (!dryRun && succeeded > 0)
            {
                message += " Which beam survived is in each pair's result (live, 2026-10-08: the FIRST beam kept its GUID and the second was deleted); what happened to the deleted beam's bolts, welds and cuts is in lost.";
            }

            return new CombineMembersResultDto(summary, rows, message);
        });
    }

    /// <summary>
    /// Builds the refusal text from both lists, property mismatches first and then geometry
    /// failures; it is empty when both lists are empty.
    /// </summary>
    private static string Refusal(PairPlan p)
    {
        var parts = new List<string>();
        if (p.Mismatches.Count > 0)
        {
            parts.Add("the beams differ: " + string.Join("; ", p.Mismatches) + ".");
        }

        if (p.Failed.Count > 0)
        {
            parts.Add("they do not form one straight member: " + string.Join("; ", p.Failed) + ".");
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Everything measured for one pair before any change: both beams with their end points, the
    /// gap, offset and bend at the joint, the combined end points, and two problem lists.
    /// Mismatches holds property differences and Failed holds geometry problems; either one refuses
    /// the pair unless Force is set.
    /// </summary>
    private sealed class PairPlan
    {
        public int Index { get; init; }

        public Beam First { get; init; } = null!;

        public Beam Second { get; init; } = null!;

        public CombineBeamDto FirstDto { get; init; } = null!;

        public CombineBeamDto SecondDto { get; init; } = null!;

        public Vec3 FirstStart { get; init; }

        public Vec3 FirstEnd { get; init; }

        public Vec3 SecondStart { get; init; }

        public Vec3 SecondEnd { get; init; }

        public double Gap { get; set; }

        public double OffLine { get; set; }

        public double Angle { get; set; }

        public Vec3 CombinedStart { get; set; }

        public Vec3 CombinedEnd { get; set; }

        public List<string> Mismatches { get; } = new();

        public List<string> Failed { get; } = new();
    }

    /// <summary>
    /// Resolves and measures one pair. Returns null with the reason in fatal when a beam cannot be
    /// resolved, is not a straight beam, or both inputs name the same beam; otherwise it returns a
    /// plan whose problem lists may be empty.
    /// </summary>
    private static PairPlan? PlanPair(Tekla.Structures.Model.Model model, int index, string firstInput, string secondInput, double tolerance, List<string> fatal)
    {
        // Both inputs are resolved before the null check, so both problems of a pair are reported
        // in the same call.
        var first = ResolveBeam(model, firstInput, $"pair {index} first", fatal);
        var second = ResolveBeam(model, secondInput, $"pair {index} second", fatal);
        if (first is null || second is null)
        {
            return null;
        }

        if (first.Identifier.ID == second.Identifier.ID)
        {
            fatal.Add($"pair {index}: first and second are the same beam.");
            return null;
        }

        var (firstStart, firstEnd) = Ends(first);
        var (secondStart, secondEnd) = Ends(second);
        var plan = new PairPlan
        {
            Index = index,
            First = first,
            Second = second,
            FirstDto = BeamDto(first, firstStart, firstEnd),
            SecondDto = BeamDto(second, secondStart, secondEnd),
            FirstStart = firstStart,
            FirstEnd = firstEnd,
            SecondStart = secondStart,
            SecondEnd = secondEnd,
        };

        // Compares two property texts ignoring case and surrounding spaces, with null read as
        // empty, so "HEA200 " and "hea200" agree.
        void Compare(string what, string? x, string? y)
        {
            if (!string.Equals((x ?? string.Empty).Trim(), (y ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                plan.Mismatches.Add($"{what} '{x}' vs '{y}'");
            }
        }

        Compare("profile", first.Profile?.ProfileString, second.Profile?.ProfileString);
        Compare("material", first.Material?.MaterialString, second.Material?.MaterialString);
        Compare("class", first.Class, second.Class);
        // Enum and position values are compared through their text.
        Compare("type", first.Type.ToString(), second.Type.ToString());
        Compare("position plane", first.Position.Plane.ToString(), second.Position.Plane.ToString());
        Compare("position rotation", first.Position.Rotation.ToString(), second.Position.Rotation.ToString());
        Compare("position depth", first.Position.Depth.ToString(), second.Position.Depth.ToString());
        foreach (var (what, x, y) in new[]
        {
            ("plane offset", first.Position.PlaneOffset, second.Position.PlaneOffset),
            ("rotation offset", first.Position.RotationOffset, second.Position.RotationOffset),
            ("depth offset", first.Position.DepthOffset, second.Position.DepthOffset),
        })
        {
            if (Math.Abs(x - y) > PositionOffsetMm)
            {
                plan.Mismatches.Add($"{what} {Format(x)} vs {Format(y)} mm");
            }
        }

        // The four ways the beams can meet: a1 is the first beam's end at the joint, e1 its far
        // end, s2 the second beam's end at the joint and e2 its far end.
        var ends = new (Vec3 a1, Vec3 e1, Vec3 s2, Vec3 e2)[]
        {
            (firstStart, firstEnd, secondStart, secondEnd),
            (firstStart, firstEnd, secondEnd, secondStart),
            (firstEnd, firstStart, secondStart, secondEnd),
            (firstEnd, firstStart, secondEnd, secondStart),
        };
        // The arrangement with the shortest joint is used; beams 0-3000 and 3001-6000 along x give
        // first end to second start with a 1 mm gap.
        var pair = ends.OrderBy(c => (c.a1 - c.s2).Length).First();
        plan.Gap = (pair.a1 - pair.s2).Length;
        if (plan.Gap > tolerance)
        {
            plan.Failed.Add($"the closest ends are {Format(plan.Gap)} mm apart (tolerance {Format(tolerance)} mm): they do not meet end to end");
        }

        // dirFirst points from the first beam's far end toward the joint and dirSecond from the
        // joint toward the second beam's far end, so two collinear beams share a direction and
        // give an angle of 0.
        var dirFirst = (pair.a1 - pair.e1).Normalized();
        var dirSecond = (pair.e2 - pair.s2).Normalized();
        // Clamped to [-1, 1] so rounding cannot push the dot product outside Math.Acos's domain
        // and produce NaN.
        var cos = Math.Max(-1.0, Math.Min(1.0, dirFirst.Dot(dirSecond)));
        plan.Angle = Math.Acos(cos) * 180.0 / Math.PI;
        // The larger of each beam's far end measured from the other beam's line; a second beam
        // whose far end sits 3 mm to the side of the first beam's line gives at least 3.
        plan.OffLine = Math.Max(DistanceToLine(pair.e2, pair.e1, dirFirst), DistanceToLine(pair.e1, pair.e2, dirSecond));
        if (plan.OffLine > tolerance)
        {
            plan.Failed.Add($"the far end of one beam is {Format(plan.OffLine)} mm off the other's reference line (tolerance {Format(tolerance)} mm): they are not collinear");
        }

        if (plan.Angle > CombineAngleDegrees)
        {
            plan.Failed.Add($"the reference lines bend by {Format(plan.Angle)} degrees at the joint (more than {Format(CombineAngleDegrees)})");
        }

        // The combined member would run from the first beam's far end to the second beam's far
        // end.
        plan.CombinedStart = pair.e1;
        plan.CombinedEnd = pair.e2;
        return plan;
    }

    /// <summary>
    /// Each failure adds a labelled reason to fatal and returns null; only a Beam that is not a
    /// polybeam is returned.
    /// </summary>
    private static Beam? ResolveBeam(Tekla.Structures.Model.Model model, string input, string what, List<string> fatal)
    {
        var obj = ModelEditOperations.Resolve(model, input, out var problem);
        switch (obj)
        {
            case null:
                fatal.Add($"{what} ({input}): {problem}");
                return null;
            case PolyBeam:
                fatal.Add($"{what} ({input}) is a polybeam; only straight beams and columns can be combined here.");
                return null;
            case Beam beam:
                return beam;
            default:
                fatal.Add($"{what} ({input}) is a {obj.GetType().Name}, not a beam or column.");
                return null;
        }
    }

    /// <summary>
    /// Base result row carrying the plan's rounded measurements; callers fill the trailing nulls
    /// through with-expressions.
    /// </summary>
    private static CombinePairResultDto Row(PairPlan p, string outcome, string message)
        => new(p.Index, p.FirstDto, p.SecondDto, outcome, message, Math.Round(p.Gap, 2), Math.Round(p.OffLine, 2), Math.Round(p.Angle, 3), p.Mismatches,
            null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Dry-run row: lists every object attached to either beam under lost, because which beam gets
    /// deleted is not known before a real run, and prefixes any refusals that Force is overriding.
    /// </summary>
    private static CombinePairResultDto DryRunRow(PairPlan p, bool force, ILogger logger)
    {
        var firstAttached = AttachedItems(p.First, "first", logger);
        var secondAttached = AttachedItems(p.Second, "second", logger);
        var refusals = p.Mismatches.Concat(p.Failed).ToList();
        var message = "Would be combined into one beam from " + Format3(p.CombinedStart) + " to " + Format3(p.CombinedEnd) + ". " +
            "Tekla keeps one of the two beams and deletes the other (which is only known after a real run); the objects listed in lost are " +
            "attached to EACH beam and the deleted beam's may be deleted with it or re-attached.";
        if (refusals.Count > 0 && force)
        {
            message = "FORCED over: " + string.Join("; ", refusals) + ". " + message;
        }

        var lost = firstAttached.Concat(secondAttached).Select(x => new AttachedObjectDto(x.Id, x.Guid, x.Type, x.Relation, "attached to the " + x.Owner + " beam")).ToList();
        return Row(p, "would_combine", message) with
        {
            Forced = refusals.Count > 0 && force ? refusals : null,
            Combined = new SplitPieceDto(0, p.CombinedStart.ToPoint(), p.CombinedEnd.ToPoint(), Math.Round((p.CombinedEnd - p.CombinedStart).Length, 1), null, null, null),
            AttachedFirst = CountItems(firstAttached),
            AttachedSecond = CountItems(secondAttached),
            Lost = lost.Count > 0 ? lost : null,
        };
    }

    /// <summary>
    /// Live combine of one pair: selects both beams again, snapshots their attachments, calls
    /// Operation.Combine, then works out which beam survived, checks the combined ends against the
    /// plan and compares attachments. changed is derived from which beams still exist, so a failed
    /// row can still report a modified model.
    /// </summary>
    private static CombinePairResultDto CombineOne(Tekla.Structures.Model.Model model, PairPlan p, bool force, ILogger logger, out bool changed)
    {
        changed = false;
        var refusals = p.Mismatches.Concat(p.Failed).ToList();
        List<string>? forced = refusals.Count > 0 && force ? refusals : null;

        // Selected again so the combine works on the beams as they are now, not as they were
        // during planning.
        var first = Reselect(model, p.First.Identifier);
        var second = Reselect(model, p.Second.Identifier);
        if (first is null || second is null)
        {
            return Row(p, "failed", "One of the beams could no longer be selected; nothing was combined.");
        }

        var firstId = first.Identifier;
        var secondId = second.Identifier;
        var beforeFirst = AttachedItems(first, "first", logger);
        var beforeSecond = AttachedItems(second, "second", logger);
        // An object attached to both beams is kept once by id, with the owner of its first entry,
        // which is "first".
        var beforeAll = beforeFirst.Concat(beforeSecond).GroupBy(x => x.Id).Select(g => g.First()).ToList();

        Beam? combined;
        try
        {
            combined = Operation.Combine(first, second);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "combine members pair={Pair} threw.", p.Index);
            // After an exception the state is read back: if either beam is gone the model has
            // changed even though the call failed.
            var survived = Exists(model, firstId) && Exists(model, secondId);
            changed = !survived;
            return Row(p, "failed", "Operation.Combine threw: " + ex.Message + ". " + (survived ? "Both beams still exist; nothing changed." : "One of the beams is gone: the model HAS changed.")) with { Forced = forced };
        }

        var firstExists = Exists(model, firstId);
        var secondExists = Exists(model, secondId);
        // Combine deletes one of the two beams and returns the survivor. A null survivor with both
        // beams still present means Tekla refused the combine and nothing changed; a null survivor
        // with a beam missing is the partial state that must never pass as success.
        changed = !firstExists || !secondExists || combined is not null;
        if (combined is null)
        {
            return Row(p, "failed", "Operation.Combine returned null: Tekla did not combine the beams. " + (firstExists && secondExists ? "Both beams still exist; nothing changed." : "One beam is gone: the model HAS changed.")) with { Forced = forced };
        }

        // The returned beam is selected again so its end points and GUID are read from the model.
        var survivor = Reselect(model, combined.Identifier);
        if (survivor is null)
        {
            return Row(p, "failed", "Operation.Combine returned a beam that could not be selected afterwards; check the model.") with { Forced = forced };
        }

        var survivorGuid = GuidText(survivor.Identifier);
        var (start, end) = Ends(survivor);
        // Flags whether the survivor carries either original GUID.
        var combinedDto = new SplitPieceDto(0, start.ToPoint(), end.ToPoint(), Math.Round((end - start).Length, 1), survivorGuid, survivor.Identifier.ID, survivor.Identifier.GUID == p.First.Identifier.GUID || survivor.Identifier.GUID == p.Second.Identifier.GUID);
        string? deletedGuid = null;
        var markers = new List<string>();
        // Which original is missing decides deletedGuid; both present or both missing are
        // unexpected and become warning markers instead.
        if (!firstExists && secondExists)
        {
            deletedGuid = GuidText(firstId);
        }
        else if (firstExists && !secondExists)
        {
            deletedGuid = GuidText(secondId);
        }
        else if (firstExists && secondExists)
        {
            markers.Add("both original beams still exist after Combine, so the result is a third object or the combine did nothing: check the model");
        }
        else
        {
            markers.Add("both original GUIDs no longer exist: Tekla replaced them with a new beam");
        }

        // Each planned end must lie within JoinCheckMm of one of the survivor's ends, in either
        // direction.
        if (!(Math.Min(Dist(start.ToPoint(), p.CombinedStart), Dist(end.ToPoint(), p.CombinedStart)) <= JoinCheckMm &&
              Math.Min(Dist(start.ToPoint(), p.CombinedEnd), Dist(end.ToPoint(), p.CombinedEnd)) <= JoinCheckMm))
        {
            markers.Add("the combined beam runs " + Format3(start) + " to " + Format3(end) + ", not the planned " + Format3(p.CombinedStart) + " to " + Format3(p.CombinedEnd));
        }

        var afterAll = AttachedItems(survivor, "combined", logger);
        var afterIds = new HashSet<int>(afterAll.Select(x => x.Id));
        // For each object attached before but not to the survivor, Exists tells whether it was
        // deleted or only detached.
        var lost = beforeAll.Where(x => !afterIds.Contains(x.Id)).Select(x => new AttachedObjectDto(x.Id, x.Guid, x.Type, x.Relation, (Exists(model, new Identifier(x.Id)) ? "still in the model but no longer attached to the combined beam" : "deleted") + " (was attached to the " + x.Owner + " beam)")).ToList();
        // Counted by the "deleted" prefix of the fate text built on the line above.
        var deletedLost = lost.Count(l => l.Fate.StartsWith("deleted", StringComparison.Ordinal));
        var attachedCheck = beforeAll.Count == 0 && afterAll.Count == 0
            ? "ok: nothing attached before or after."
            : lost.Count == 0
                ? $"{"ok"}: all {beforeAll.Count} object(s) attached to either beam are attached to the combined beam."
                : $"WARNING: {lost.Count} of {beforeAll.Count} attached object(s) are no longer attached to the combined beam ({deletedLost} deleted).";
        if (CutVerification.IsWarning(attachedCheck))
        {
            logger.LogWarning("combine members pair={Pair}: {Check}", p.Index, attachedCheck);
        }

        var message = "Combined. Surviving beam " + survivorGuid + (deletedGuid is null ? "." : "; " + deletedGuid + " no longer exists.");
        if (markers.Count > 0)
        {
            message += " WARNING: " + string.Join("; ", markers) + ".";
        }

        if (forced is not null)
        {
            message = "FORCED over: " + string.Join("; ", forced) + ". " + message;
        }

        return Row(p, "combined", message) with
        {
            Forced = forced,
            SurvivorGuid = survivorGuid,
            DeletedGuid = deletedGuid,
            Combined = combinedDto,
            AttachedFirst = CountItems(beforeFirst),
            AttachedSecond = CountItems(beforeSecond),
            AttachedAfter = CountItems(afterAll),
            AttachedCheck = attachedCheck,
            Lost = lost.Count > 0 ? lost : null,
        };
    }

    private static (Vec3 Start, Vec3 End) Ends(Beam beam)
        => (new Vec3(beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z), new Vec3(beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z));

    private static CombineBeamDto BeamDto(Beam beam, Vec3 start, Vec3 end)
    {
        var guid = GuidText(beam.Identifier);
        return new CombineBeamDto(guid ?? beam.Identifier.ID.ToString(CultureInfo.InvariantCulture), beam.Identifier.ID, beam.Name, beam.Profile?.ProfileString, beam.Material?.MaterialString, beam.Class, start.ToPoint(), end.ToPoint(), Math.Round((end - start).Length, 1));
    }

    /// <summary>
    /// Perpendicular distance from p to the line through onLine along dir, where dir must be a unit
    /// vector; for p=(0,3,0), onLine at the origin and dir=(1,0,0), w·dir is 0 and the result is 3.
    /// </summary>
    private static double DistanceToLine(Vec3 p, Vec3 onLine, Vec3 dir)
    {
        var w = p - onLine;
        return (w - dir * w.Dot(dir)).Length;
    }

    /// <summary>
    /// Distance from target to whichever end of the beam is closer.
    /// </summary>
    private static double DistanceToNearestEnd(Beam beam, Vec3 target)
    {
        var (start, end) = Ends(beam);
        return Math.Min((start - target).Length, (end - target).Length);
    }

    /// <summary>
    /// Selects the object again by its identifier; returns null when it is not a Beam or when
    /// selecting throws.
    /// </summary>
    private static Beam? Reselect(Tekla.Structures.Model.Model model, Identifier id)
    {
        try
        {
            return model.SelectModelObject(id) as Beam;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The object must be found and Select() must return true; any exception counts as not
    /// existing.
    /// </summary>
    private static bool Exists(Tekla.Structures.Model.Model model, Identifier id)
    {
        try
        {
            var found = model.SelectModelObject(id);
            return found is not null && found.Select();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Everything attached to a part, as (object, relation): what ModelEditOperations.AttachedTo finds,
    /// plus the part's components from GetComponents (at most 100), deduplicated by id. A failure while
    /// reading the components is logged and leaves the list as it is.
    /// </summary>
    private static List<(ModelObject Object, string Relation)> AttachedOf(Part part, ILogger logger)
    {
        List<(ModelObject Object, string Relation)> result = ModelEditOperations.AttachedTo(part, new HashSet<int>(), logger);
        try
        {
            var components = part.GetComponents();
            var seen = new HashSet<int>(result.Select(x => x.Object.Identifier.ID));
            var kept = 0;
            // Stops after 100 added components; components already found by AttachedTo are skipped
            // and do not count toward the limit.
            while (components is not null && components.MoveNext() && kept < 100)
            {
                var attached = components.Current;
                if (attached is not null && seen.Add(attached.Identifier.ID))
                {
                    result.Add((attached, "component"));
                    kept++;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "split/combine: reading the components of part {Id} threw.", part.Identifier.ID);
        }

        return result;
    }

    /// <summary>The ids of the other real parts an attached object joins (a bolt group or a weld has two ends), not counting the pieces themselves.</summary>
    private static HashSet<int> OtherParts(ModelObject obj, HashSet<int> pieceIds)
    {
        var ids = new HashSet<int>();
        try
        {
            switch (obj)
            {
                case BaseWeld wd:
                    // A missing end is recorded as id 0, which is removed below.
                    ids.Add(wd.MainObject?.Identifier.ID ?? 0);
                    ids.Add(wd.SecondaryObject?.Identifier.ID ?? 0);
                    break;
                case BoltGroup bolt:
                    ids.Add(bolt.PartToBoltTo?.Identifier.ID ?? 0);
                    ids.Add(bolt.PartToBeBolted?.Identifier.ID ?? 0);
                    break;
            }
        }
        catch (Exception)
        {
            // If reading the ends throws, the set is emptied, so the object counts as joining no
            // outside part.
            ids.Clear();
        }

        ids.Remove(0);
        // The pieces themselves are removed, so a weld between two pieces of the split member
        // yields an empty set.
        ids.ExceptWith(pieceIds);
        return ids;
    }

    /// <summary>
    /// Flattens attachments into records tagged with the owner passed in ("first", "second" or
    /// "combined").
    /// </summary>
    private static List<AttachedItem> AttachedItems(Part part, string owner, ILogger logger)
        => AttachedOf(part, logger).Select(x => new AttachedItem(x.Object.Identifier.ID, GuidText(x.Object.Identifier), x.Object.GetType().Name, x.Relation, owner)).ToList();

    /// <summary>Relations and types both, so a counter-check can tell <em>what</em> was lost, not only how many.</summary>
    private sealed record AttachedItem(int Id, string? Guid, string Type, string Relation, string Owner);

    /// <summary>
    /// Counts attached objects per relation name.
    /// </summary>
    private static Dictionary<string, int> Count(List<(ModelObject Object, string Relation)> attached)
        => attached.GroupBy(x => x.Relation).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>Counts of what is attached after an edit, by relation.</summary>
    private static Dictionary<string, int> CountAfter(IEnumerable<(ModelObject Object, string Relation)> attached)
        => attached.GroupBy(x => x.Relation).ToDictionary(g => g.Key, g => g.Count());

    private static Dictionary<string, int> CountItems(List<AttachedItem> items)
        => items.GroupBy(x => x.Relation).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Null for an empty GUID, otherwise the hyphenated "D" format.
    /// </summary>
    private static string? GuidText(Identifier id)
        => id.GUID == Guid.Empty ? null : id.GUID.ToString("D");

    private static double Dist(PointDto a, Vec3 b) => (Vec3.From(a) - b).Length;

    private static double Dist(PointDto a, PointDto b) => (Vec3.From(a) - Vec3.From(b)).Length;

    private static double DistTo(PointDto a, Vec3 b) => (Vec3.From(a) - b).Length;

    /// <summary>
    /// At most one decimal, in the invariant culture: 12.34 becomes "12.3" and 5.0 becomes "5".
    /// </summary>
    private static string Format(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes a point as "(x, y, z)" with each coordinate formatted by Format.
    /// </summary>
    private static string Format3(Vec3 v)
        => "(" + Format(v.X) + ", " + Format(v.Y) + ", " + Format(v.Z) + ")";

}
