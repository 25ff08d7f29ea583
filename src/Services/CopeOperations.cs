/*
 * Adds copes to I/H members: each validated entry becomes one row per flange, and each row's
 * member is measured, checked and planned through CopePlanner before anything in the model
 * changes. Any refusal or planner problem stops the whole call with nothing cut, and a dry run
 * returns only the plans. Otherwise the rows are cut in order by CutOne, which subtracts a cutter
 * through CopeCutting and then compares the area, the VOLUME and the section height with the plan.
 * The first failure deletes everything the call created. The Row objects carry each flange's state
 * from planning through cutting to Result, and all of the work runs inside GlobalPlane.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services;

/// <summary>Cuts copes at the flange ends of I/H members. Each cope is planned on the member's section, cut with a cutter solid
/// subtracted from the member, and verified by the section through the cutter losing area or by a VOLUME drop. Modifies the model;
/// dry runs change nothing.</summary>
internal static class CopeOperations
{
    /// <summary>
    /// Allowed difference between the measured and expected section height, and between the
    /// measured and expected flange-side edge, in CompareSection; the messages print these values
    /// in mm.
    /// </summary>
    private const double SectionTolerance = 1;
    /// <summary>
    /// Relative tolerance on the ratio of lost area or volume to the plan's expectation: a ratio of
    /// 0.8 passes (|0.8 - 1| = 0.2), while 0.7 becomes a warning.
    /// </summary>
    private const double VolumeTolerance = 0.25;
    /// <summary>
    /// Section checks run only while the stopwatch started just before the cut loop reads under
    /// this budget, so every row of one call shares these 60 seconds.
    /// </summary>
    private static readonly TimeSpan SectionBudget = TimeSpan.FromSeconds(60);

    /// <summary>
    /// All-or-nothing: refusals and planner problems are collected for every entry before any cut,
    /// and a failed cut rolls back the cuts made earlier in the same call.
    /// </summary>
    public static AddCopeResultDto AddCopes(Model model, IReadOnlyList<ValidatedCope> entries, bool dryRun, bool commit, string? commitMessage, ILogger logger) =>
        GlobalPlane.Run(model, () =>
        {
            List<Row> rows = [];
            List<string> problems = [];
            List<string> warnings = [];
            // Keys have the form "memberId|end|flange" and map to the entry number that first
            // claimed that flange end, so a repeated cope can name the entry it collides with.
            Dictionary<string, int> couplings = new(StringComparer.Ordinal);

            foreach (ValidatedCope entry in entries)
            {
                // "both" expands to a top row and a bottom row that are planned and cut
                // separately. The rows are added before measuring, so refused entries still appear
                // in the result.
                List<Row> entryRows = (entry.Flange == "both" ? new[] { "top", "bottom" } : new[] { entry.Flange })
                    .Select(f => new Row(entry, f)).ToList();
                rows.AddRange(entryRows);
                string where = $"members[{entry.Entry}]";

                // A null frame comes with refusal set, either from a failed resolve, a member that
                // is not a Beam, or a validation exception from Measure.
                MemberFrame? frame = MeasureMember(model, entry, where, out string? refusal);
                if (frame is null)
                {
                    Refuse(entryRows, refusal!, problems);
                    continue;
                }
                if (!frame.IsISection)
                {
                    Refuse(entryRows, where + " (" + frame.Profile + ") cannot be coped: " + frame.MissingForISection()
                        + ". obdedor_add_cope copes I/H sections (IPE, HEA, HEB, UB, UC, ...).", problems);
                    continue;
                }
                // Keys are registered only after the member is measured and found to be an
                // I-section, so an entry refused earlier does not block a later entry on the same
                // member.
                string? coupled = entryRows
                    .Select(r => $"{frame.Id}|{entry.End}|{r.Flange}")
                    .FirstOrDefault(couplings.ContainsKey);
                if (coupled is not null)
                {
                    Refuse(entryRows, $"{where} copes the same flange at the same end of the {frame.Profile} ({frame.Guid}) as members[{couplings[coupled]}]; give each cope once.", problems);
                    continue;
                }
                foreach (Row row in entryRows) couplings[$"{frame.Id}|{entry.End}|{row.Flange}"] = entry.Entry;

                // The axis direction is negated for the end face, so the planner sees the same
                // orientation relative to whichever face is coped.
                bool start = entry.End == "start";
                CopeMemberPlan plan = CopePlanner.Plan(
                    new CopeMemberSection(frame.Profile,
                        start ? frame.StartFace : frame.EndFace,
                        start ? frame.Along : -frame.Along,
                        frame.Up, frame.Side,
                        frame.Height!.Value, frame.Width!.Value, frame.FlangeThickness!.Value, frame.WebThickness!.Value,
                        frame.RootRadius ?? 0, frame.Length),
                    entry.Flange, entry.Depth, entry.Length, entry.Radius);
                // The planner was given 0 for the missing radius, so its area and warnings leave
                // the root fillet out.
                if (frame.RootRadius is null)
                {
                    plan.Warnings.Add("The root radius could not be read from the catalog and was taken as 0; the expected area and the tf + r warning ignore it.");
                }
                if (frame.Sources.Length > 0) plan.Checks.Add($"Dimensions: {frame.Sources}.");
                foreach (Row row in entryRows)
                {
                    row.Frame = frame;
                    row.MemberPlan = plan;
                    // The plan is null when the planner produced no cut for this flange. Checks
                    // and warnings are still copied so that refused rows report what was planned.
                    row.Plan = plan.Cuts.FirstOrDefault(c => c.Flange == row.Flange);
                    row.Checks.AddRange(plan.Checks);
                    if (row.Plan is not null) row.Checks.Add(row.Plan.Description);
                    row.Warnings.AddRange(plan.Warnings);
                }
                // Both rows of the entry are refused together. Their plans stay attached so the
                // result still shows the cutter geometry.
                if (plan.Problems.Count > 0)
                {
                    Refuse(entryRows, $"{where} ({frame.Profile}, {StructureWording.EndPhrase(entry.End)}): " + string.Join(" ", plan.Problems), problems);
                }
            }

            // Counts rows, not entries: an entry with "both" counts as two cuts.
            int total = rows.Count;
            if (problems.Count > 0)
            {
                // Rows already marked "refused" keep their own reason; only rows that were still
                // "planned" become "not_run".
                foreach (Row row in rows.Where(r => r.Outcome == "planned"))
                {
                    row.Outcome = "not_run";
                    row.Message = "Not cut: another entry was refused, and one refusal cuts nothing.";
                }
                return Result(rows, ModelEditValidation.Summarize(total, succeeded: 0, dryRun, commit, commitResult: null, anyChanged: false), false, false, warnings, problems,
                    "Refused: fix every item in problems and call again; nothing was changed.");
            }
            if (dryRun)
            {
                // Example: two entries with "both" give 4 planned cuts, so the message also asks
                // for confirm=true.
                return Result(rows, ModelEditValidation.Summarize(total, total, true, commit, commitResult: null, anyChanged: false), true, false, warnings, problems,
                    $"DRY RUN: {total} cope cut(s) planned. Check each cut's topDirection, cutterCorners and expected drop, then run again with dryRun=false" +
                    (total > 3 ? " and confirm=true." : "."));
            }

            MacroGuard.ThrowIfMacroRunning();
            // Collects every object the cuts create so Rollback can delete them if a later cut
            // fails.
            CreatedObjects created = new();
            Stopwatch clock = Stopwatch.StartNew();
            string? failure = null;
            Row? failedRow = null;
            foreach (Row row in rows)
            {
                // Exceptions become failure text, and the first failure stops the loop so no
                // further row is cut.
                try { failure = CutOne(model, row, created, clock, logger); }
                catch (Exception ex) { logger.LogWarning(ex, "add cope threw."); failure = "The cut threw: " + ex.Message; }
                if (failure is not null)
                {
                    failedRow = row;
                    break;
                }
            }
            if (failure is not null)
            {
                // Returns how many created objects could not be deleted.
                int unremoved = EndPlateConnectionOperations.Rollback(created, logger, "add cope");
                failedRow!.Outcome = "failed";
                failedRow.Message = failure;
                // Rows cut before the failure become "rolled_back", and rows after it become
                // "not_run".
                foreach (Row row in rows.Where(r => r != failedRow))
                {
                    if (row.Outcome == "cut") { row.Outcome = "rolled_back"; row.Message = "Cut, then removed again because a later cut failed."; }
                    else if (row.Outcome == "planned") { row.Outcome = "not_run"; row.Message = "Not cut: an earlier cut failed."; }
                }
                problems.Add($"members[{failedRow.Entry.Entry}] ({failedRow.Flange}): {failure}");
                if (unremoved > 0)
                {
                    problems.Add($"WARNING: {unremoved} object(s) created before the failure could not be deleted; check the model." +
                                 (created.Untracked.Count > 0 ? " Not re-readable: " + string.Join(", ", created.Untracked) + "." : string.Empty));
                }
                // rolledBack is reported true only when every created object was deleted again.
                return Result(rows, EndPlateConnectionOperations.FailureSummary(total, commit, unremoved), false, unremoved == 0, warnings, problems,
                    "Failed; everything this call created was deleted again" + (unremoved > 0 ? " except what is listed in problems." : "."));
            }

            // Commits only after every row was cut without a failure.
            bool? committedOk = ModelEditOperations.CommitIfRequested(model, false, commit, true, commitMessage, "add_cope", logger, out string? commitMessageOut);
            return Result(rows, ModelEditValidation.Summarize(total, total, false, commit, committedOk, true, commitMessageOut, 0), true, false, warnings, problems,
                $"Cut {total} cope(s); each was verified by its solid section through the cutter losing area or by a VOLUME drop (verifiedBy per cut). Read the warnings (section check and the drop against the plan).");
        });

    // ---------------------------------------------------------------- measuring

    private static MemberFrame? MeasureMember(Model model, ValidatedCope entry, string name, out string? refusal)
    {
        refusal = null;
        // On failure, Resolve's message becomes the refusal text with the entry's name in front.
        ModelObject? found = ModelEditOperations.Resolve(model, entry.Member, out string? message);
        if (found is null) { refusal = name + ": " + message; return null; }
        // Only Beam objects are accepted; any other resolved type is refused with its runtime type
        // name.
        if (found is not Beam)
        {
            refusal = name + " (" + entry.Member + ") is a " + found!.GetType().Name + "; obdedor_add_cope copes straight beams and columns only.";
            return null;
        }
        // Only ModelEditValidationException becomes a refusal; any other exception from Measure
        // leaves this method.
        try { return MemberFrameOperations.Measure(model, found, name); }
        catch (ModelEditValidationException ex) { refusal = ex.Message; return null; }
    }

    private static void Refuse(List<Row> rows, string reason, List<string> problems)
    {
        // The reason is added to problems once per entry, not once per row.
        problems.Add(reason);
        foreach (Row row in rows)
        {
            row.Outcome = "refused";
            row.Message = reason;
        }
    }

    // ---------------------------------------------------------------- the cut

    /// <returns>null when the cut worked; otherwise the words for the problems list.</returns>
    private static string? CutOne(Model model, Row row, CreatedObjects created, Stopwatch clock, ILogger logger)
    {
        MemberFrame frame = row.Frame!;
        CopeCutPlan plan = row.Plan!;
        // Re-reads the member by GUID so the cut works on the object as it is now in the model,
        // including any earlier cuts from this call.
        Part? member = ModelEditOperations.Resolve(model, frame.Guid, out string? resolveProblem) as Part;
        if (member is null)
        {
            return "the member could not be read again before cutting" + (string.IsNullOrEmpty(resolveProblem) ? "." : ": " + resolveProblem);
        }
        // The section before the cut is read only inside the budget. CompareSection falls back to
        // the nominal height when it is missing.
        bool sectionAffordable = clock.Elapsed < SectionBudget;
        (double Min, double Max, bool Complete)? before = sectionAffordable ? SectionExtent(model, frame.Guid, plan, frame.Up) : null;

        string description = $"members[{row.Entry.Entry}] {row.Flange}";
        // roundedCorner -1 tells CopeCutting that no corner is rounded when the plan has no
        // radius.
        CopeCutOutcome cut = CopeCutting.Cut(model, member, plan.CutterOutline, plan.CutterThickness, frame.Material, created, logger, description,
            targetRole: "member", logContext: "add cope",
            roundedCorner: plan.Radius > 0 ? plan.RoundedCorner : -1, radius: plan.Radius);
        // The measurements are copied before the failure check, so a failed row still reports what
        // was read.
        row.VolumeBefore = cut.VolumeBefore;
        row.VolumeAfter = cut.VolumeAfter;
        row.VerifiedBy = cut.VerifiedBy;
        row.AreaBefore = cut.AreaBefore;
        row.AreaAfter = cut.AreaAfter;
        row.Verification = cut.Verification;
        // On failure the outcome stays "planned"; AddCopes sets "failed" and the message.
        if (cut.Failure is not null) return cut.Failure;
        row.Outcome = "cut";
        row.BooleanGuid = cut.BooleanGuid;
        row.BooleanId = cut.BooleanId;
        if (cut.Verification is not null) row.Checks.Add("Verified by " + cut.VerifiedBy + ": " + cut.Verification);

        // A mismatch against the plan's area is only a warning; the cut is kept.
        if ((cut.VerifiedBy is "section" or "both") && cut.AreaBefore is { } sectionBefore && cut.AreaAfter is { } sectionAfter
            && plan.ExpectedAreaMm2 > 0)
        {
            double lost = sectionBefore - sectionAfter;
            double ratio = lost / plan.ExpectedAreaMm2;
            if (Math.Abs(ratio - 1) > VolumeTolerance)
            {
                row.Warnings.Add(Invariant($"WARNING: the section through the cutter's centre lost {lost:0} mm2, {ratio * 100:0}% of the approximate {plan.ExpectedAreaMm2:0} mm2 expected; the member may already have been coped or cut there, or the cope is not where planned. Check it in Tekla."));
            }
            else
            {
                row.Checks.Add(Invariant($"The section through the cutter's centre lost {lost:0} mm2 ({ratio * 100:0}% of the approximate {plan.ExpectedAreaMm2:0} mm2 expected)."));
            }
        }
        // Example: with 50000 mm3 expected, a drop of 60000 gives ratio 1.2, which is within 0.25,
        // so it is logged as a check.
        if (cut.VolumeBefore is { } before2 && cut.VolumeAfter is { } after2 && plan.ExpectedVolumeDropMm3 > 0)
        {
            double drop = before2 - after2;
            double ratio = drop / plan.ExpectedVolumeDropMm3;
            if (cut.VerifiedBy == "section")
            {
                // Tekla's report property is not updated after every boolean, so this is normal there, not a warning.
                row.Checks.Add(Invariant($"VOLUME did not change ({before2:0} -> {after2:0} mm3; about {plan.ExpectedVolumeDropMm3:0} mm3 should have gone): Tekla's report property is not updated by every cut, so the solid section verified this one."));
            }
            else if (Math.Abs(ratio - 1) > VolumeTolerance)
            {
                row.Warnings.Add(Invariant($"WARNING: the VOLUME dropped {drop:0} mm3, {ratio * 100:0}% of the approximate {plan.ExpectedVolumeDropMm3:0} mm3 expected; the member may already have been coped or cut there, or the cope is not where planned. Check it in Tekla."));
            }
            else
            {
                row.Checks.Add(Invariant($"VOLUME dropped {drop:0} mm3 ({ratio * 100:0}% of the approximate {plan.ExpectedVolumeDropMm3:0} mm3 expected)."));
            }
        }

        // Past the budget, the check still records the station and the expected face height but
        // measures nothing.
        row.SectionCheck = sectionAffordable
            ? CompareSection(model, row, before)
            : new CopeSectionCheckDto(plan.StationFromEnd, null, null, null, null, Math.Round(plan.ExpectedFaceUp, 1),
                $"not checked: the section checks' {SectionBudget.TotalSeconds:0} s budget for this call is spent.");
        // Only messages starting with "WARNING" are promoted into the row's warnings; "ok" and
        // "not checked" stay inside the section check.
        if (row.SectionCheck.Message.StartsWith("WARNING", StringComparison.Ordinal)) row.Warnings.Add(row.SectionCheck.Message);
        return null;
    }

    /// <summary>The lowest and highest reach, measured along <paramref name="web"/> from the cutter's station point, of the member's
    /// solid in the plane through that station across the member; null when the solid or its section cannot be read.</summary>
    private static (double Min, double Max, bool Complete)? SectionExtent(Model model, string? guid, CopeCutPlan plan, Vec3 web)
    {
        // Any exception while reading the solid or cutting the section yields null, so the check
        // is skipped rather than failing the cut.
        try
        {
            if (ModelEditOperations.Resolve(model, guid, out _) is not Part part || part.GetSolid(Solid.SolidCreationTypeEnum.NORMAL) is not { } solid || !solid.IsValid()) return null;
            // The section plane goes through the station point and is normal to the cutter
            // outline's first edge, from corner 0 to corner 1.
            Vec3 along = (plan.CutterOutline[1] - plan.CutterOutline[0]).Normalized();
            SectionCut section = PartSectionOperations.Cut(solid, SectionGeometry.PlaneFromNormal(plan.StationPoint, along));
            // Only outer loops count. Each point's height is its projection onto the web
            // direction, measured from the station point.
            List<double> heights = section.Loops.Where(l => l.Role == "outer").SelectMany(l => l.Points3)
                .Select(p => (p - plan.StationPoint).Dot(web)).ToList();
            // Null when no outer loop points were found; Complete passes on the section cut's own
            // flag.
            return heights.Count == 0 ? null : (heights.Min(), heights.Max(), section.Complete);
        }
        catch { return null; }
    }

    /// <summary>Compares the member's section at the cope after the cut with the height and the flange-side edge the plan expects.
    /// The result is informational; the cut is kept either way.</summary>
    private static CopeSectionCheckDto CompareSection(Model model, Row row, (double Min, double Max, bool Complete)? before)
    {
        CopeCutPlan plan = row.Plan!;
        MemberFrame frame = row.Frame!;
        (double Min, double Max, bool Complete)? after = SectionExtent(model, frame.Guid, plan, frame.Up);
        double expectedHeight = Math.Round(plan.ExpectedFaceUp, 1);
        if (after is null)
        {
            return new CopeSectionCheckDto(plan.StationFromEnd, Height(before), null, null, null, expectedHeight,
                "not checked: the member's section inside the cope could not be read after the cut.");
        }
        // Without a "before" section the nominal extent from -height/2 to +height/2 is assumed and
        // treated as complete.
        double half = frame.Height!.Value / 2;
        var (lowBefore, highBefore, beforeComplete) = before ?? (-half, half, true);
        bool top = row.Flange == "top";
        // Expected height after the cope. For a top cope the material runs from lowBefore up to
        // min(highBefore, faceUp); for a bottom cope it runs from max(lowBefore, faceUp) up to
        // highBefore. Example: height 300 with a top face at 100 gives 100 - (-150) = 250.
        double gained = top ? Math.Min(highBefore, plan.ExpectedFaceUp) - lowBefore : highBefore - Math.Max(lowBefore, plan.ExpectedFaceUp);
        var (low, high, afterComplete) = after.Value;
        double height = high - low;
        // The edge that the cope created is the highest point for a top cope and the lowest point
        // for a bottom cope.
        double rim = top ? high : low;
        bool complete = (before?.Complete ?? true) && afterComplete;
        string note = before is null ? " (no section before the cut; the nominal height was used)" : string.Empty;
        // The height before the cut prints as "-" when no section was read, even though gained
        // used the nominal height.
        string described = Invariant($"section {plan.StationFromEnd:0.#} mm from the end: height {(before is { } b ? (highBefore - lowBefore).ToString("0.#", CultureInfo.InvariantCulture) : "-")} -> {height:0.#} mm (expected {gained:0.#}){note}; the {row.Flange} of the material is {rim:0.#} mm from the axis (expected {plan.ExpectedFaceUp:0.#}).");
        // Example: after the cut high is 100.4 and low is -150, so the height is 250.4 against 250
        // expected and the rim is 100.4 against 100; both are within 1, so the result is "ok".
        string message = Math.Abs(height - gained) <= SectionTolerance && Math.Abs(rim - plan.ExpectedFaceUp) <= SectionTolerance
            ? "ok: " + described
            : "WARNING: the coped section does not match the plan: " + described + " The cut was kept; check it in Tekla.";
        if (!complete) message += " (a section was not confirmed complete, so the numbers may miss part of it)";
        return new CopeSectionCheckDto(plan.StationFromEnd, Height(before), Math.Round(height, 1), Math.Round(gained, 1), Math.Round(rim, 1), expectedHeight, message + " (informational)");
    }

    /// <summary>
    /// Rounds the extent's span to 0.1 and passes null through.
    /// </summary>
    private static double? Height((double Min, double Max, bool Complete)? extent) => extent is { } e ? Math.Round(e.Max - e.Min, 1) : null;

    private static AddCopeResultDto Result(List<Row> rows, EditSummaryDto summary, bool success, bool rolledBack, List<string> warnings, List<string> problems, string message)
    {
        List<CopeCutResultDto> cuts = rows.Select(r =>
        {
            CopeCutPlan? plan = r.Plan;
            // The volume drop is reported only when both volumes were read, rounded to whole mm3.
            double? volumeDrop = r.VolumeBefore is { } before && r.VolumeAfter is { } after ? Math.Round(before - after, 0) : null;
            return new CopeCutResultDto(r.Entry.Entry, r.Entry.Member, r.Frame?.Guid, r.Frame?.Id, r.Frame?.Profile,
                r.Entry.End, r.Flange, r.Entry.Depth, r.Entry.Length, r.Entry.Radius, r.Outcome,
                r.MemberPlan?.TopDirection is { Length: > 0 } topDirection ? topDirection : null,
                plan is null ? null : CopePlanner.DirectionText(plan.FlangeDirection),
                plan?.CutterOutline.Select(v => v.ToPoint()).ToList() ?? new List<PointDto>(),
                plan?.CutterThickness, plan?.ExpectedAreaMm2, plan?.ExpectedVolumeDropMm3,
                r.Outcome == "rolled_back" ? null : r.BooleanGuid,
                r.Outcome == "rolled_back" ? null : r.BooleanId,
                r.VolumeBefore is { } beforeValue ? Math.Round(beforeValue, 0) : null,
                r.VolumeAfter is { } afterValue ? Math.Round(afterValue, 0) : null,
                volumeDrop, r.SectionCheck, r.Checks, r.Warnings, r.Message,
                r.VerifiedBy, r.AreaBefore is { } aBefore ? Math.Round(aBefore, 1) : null,
                r.AreaAfter is { } aAfter ? Math.Round(aAfter, 1) : null, r.Verification);
        }).ToList();
        // Only distinct messages starting with "WARNING" reach the top-level warnings; plain notes
        // such as the root-radius note stay with their cut.
        foreach (string w in rows.SelectMany(r => r.Warnings).Where(w => w.StartsWith("WARNING", StringComparison.Ordinal)).Distinct())
        {
            warnings.Add(w);
        }
        return new AddCopeResultDto(summary, success, rolledBack, cuts, warnings, problems, message);
    }

    /// <summary>Formats with the invariant culture, so numbers always use a '.' radix.</summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Mutable per-flange record that carries one cope from planning through cutting to the result.
    /// Its outcome starts as "planned" and becomes "refused", "not_run", "cut", "failed" or
    /// "rolled_back".
    /// </summary>
    private sealed class Row
    {
        public Row(ValidatedCope entry, string flange)
        {
            Entry = entry;
            Flange = flange;
            Outcome = "planned";
            Checks = [];
            Warnings = [];
        }

        public ValidatedCope Entry { get; }
        public string Flange { get; }
        public MemberFrame? Frame { get; set; }
        public CopeMemberPlan? MemberPlan { get; set; }
        public CopeCutPlan? Plan { get; set; }
        public string Outcome { get; set; }
        public string? BooleanGuid { get; set; }
        public int? BooleanId { get; set; }
        public double? VolumeBefore { get; set; }
        public double? VolumeAfter { get; set; }
        public string? VerifiedBy { get; set; }
        public double? AreaBefore { get; set; }
        public double? AreaAfter { get; set; }
        public string? Verification { get; set; }
        public CopeSectionCheckDto? SectionCheck { get; set; }
        public List<string> Checks { get; }
        public List<string> Warnings { get; }
        public string? Message { get; set; }
    }
}
