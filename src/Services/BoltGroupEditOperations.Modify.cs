using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

public static partial class BoltGroupEditOperations
{
    private const string UnverifiedText = "Tekla accepted the change, but the read-back does not confirm it.";

    /// <summary>
    /// Checks every group's standard and size against the catalog first (one failure refuses the
    /// whole call), then changes each group, reads it back, and puts a layout back that came out
    /// other than planned.
    /// </summary>
    private static BoltGroupEditResultsDto ModifyCore(
        Model model, List<string> guids, BoltGroupEditSpec spec, bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        // The macro guard applies only when the model will be changed, so a dry run still goes
        // ahead while a macro runs.
        if (!dryRun) MacroGuard.ThrowIfMacroRunning();

        var results = new List<BoltGroupEditResultDto>();
        var groups = new List<(string Guid, BoltGroup Group, string? Standard)>();
        // A guid that fails to resolve, is not a bolt group, or is given layout fields without
        // being a BoltArray gets a failed result here; only the rest go on.
        foreach (var guid in guids)
        {
            var selected = ModelEditOperations.Resolve(model, guid, out var resolutionError);
            if (selected is null)
                results.Add(new BoltGroupEditResultDto(guid, false, resolutionError ?? "Object not found.", null, []));
            else if (selected is not BoltGroup group)
                results.Add(new BoltGroupEditResultDto(guid, false,
                    $"Object is a {selected.GetType().Name}, not a bolt group; only bolt groups can be modified by this tool.", selected.GetType().Name, []));
            else if (spec.HasLayout && group is not BoltArray)
                results.Add(new BoltGroupEditResultDto(guid, false,
                    $"firstPoint, secondPoint, spacingX, spacingY and rowsFrom apply to a BoltArray only; this is a {group.GetType().Name}, which takes property changes only.",
                    group.GetType().Name, []));
            else
                groups.Add((guid, group, null));
        }

        // Standard and size are checked together, for every group, before anything is changed.
        var catalogNotes = new List<string>();
        // The catalogue is checked only when a standard or size is asked for. A missing one falls
        // back to the group's current value, so a new size alone is checked against the group's
        // present standard.
        if (spec.Standard != null || spec.Size != null)
        {
            var (table, readError) = ReadCatalog();
            // An unreadable catalogue does not refuse the call; its note is added to every group's
            // checks instead.
            if (table == null)
            {
                catalogNotes.Add("The bolt catalog could not be read (" + readError + "), so standard and size were not checked against it.");
            }
            else
            {
                var refusals = new List<string>();
                for (int i = 0; i < groups.Count; i++)
                {
                    var (guid, group, _) = groups[i];
                    string standard = (spec.Standard ?? group.BoltStandard ?? string.Empty).Trim();
                    double size = spec.Size ?? group.BoltSize;
                    if (!table.TryGetValue(standard, out var row))
                        refusals.Add($"{guid}: the bolt standard '{standard}' is not in this model's bolt catalog.");
                    else if (!HasSize(row.Sizes, size))
                        refusals.Add($"{guid}: the standard '{row.Canonical}' has no size {Fmt(size)} (its sizes: {SizeList(row.Sizes)}).");
                    else
                        groups[i] = (guid, group, spec.Standard == null ? null : row.Canonical);
                }

                // Throwing here, before the loop, means one bad group leaves every group
                // unchanged.
                if (refusals.Count > 0)
                    throw new ModelEditValidationException("Nothing was changed: " + string.Join(" ", refusals) + " List the catalog with obdedor_get_bolt_catalog.");
            }
        }

        // The new line, when one is given, is resolved once for every group.
        PointDto? givenFirst = null, givenSecond = null;
        // The line is used only when both points are given, and it is resolved once so every group
        // gets the same line. An unresolvable point refuses the whole call.
        if (spec.FirstPoint != null && spec.SecondPoint != null)
        {
            var points = GridOperations.Resolve(model, new[] { spec.FirstPoint, spec.SecondPoint });
            var error = points.Select(p => p.Error).FirstOrDefault(e => e != null);
            if (error != null) throw new ModelEditValidationException("firstPoint/secondPoint: " + error);
            givenFirst = points[0].Point;
            givenSecond = points[1].Point;
        }

        int succeeded = 0, unverified = 0;
        bool changed = false;
        foreach (var (guid, group, canonical) in groups)
        {
            var typeName = group.GetType().Name;
            try
            {
                BoltLayoutPlan? layout = null;
                if (spec.HasLayout)
                {
                    // A refused layout fails only this group; the others still go ahead.
                    var (plan, layoutError) = BoltLayoutEditOperations.Plan(model, (BoltArray)group, spec, givenFirst, givenSecond);
                    if (plan == null)
                    {
                        results.Add(new BoltGroupEditResultDto(guid, false, "Layout refused: " + layoutError, typeName, []));
                        continue;
                    }

                    layout = plan;
                }

                // Positions are read before any change, to detect a shift caused by property
                // changes alone.
                var before = Positions(group);
                var tracked = Plan(group, spec, canonical);
                var planned = tracked.Select(t => new FieldChangeDto(t.Field, t.Before, t.After, null))
                    .Concat(layout?.Changes ?? Array.Empty<FieldChangeDto>()).ToList();
                var checks = new List<string>(catalogNotes);
                checks.AddRange(HoleNotes(spec, tracked));
                // When nothing differs, the group counts as a success and Modify is never called.
                if (planned.Count == 0)
                {
                    succeeded++;
                    results.Add(new BoltGroupEditResultDto(guid, true, "Already has the requested values; nothing to change.", typeName, planned, checks.Count > 0 ? checks : null));
                    continue;
                }

                if (dryRun)
                {
                    if (layout != null) checks.AddRange(BoltLayoutEditOperations.DryRunChecks(layout));
                    succeeded++;
                    results.Add(new BoltGroupEditResultDto(guid, true, "DRY RUN: would modify.", typeName, planned, checks.Count > 0 ? checks : null,
                        layout?.Planned?.Select(p => new PointDto(p.X, p.Y, p.Z)).ToList(), layout?.Planned == null ? null : "planned"));
                    continue;
                }

                // Every property is set first, so one Modify (the layout's own, when there is one) writes them together.
                foreach (var t in tracked) t.Apply();
                // With a layout, Apply writes the change; without one, the group's own Modify
                // does.
                bool accepted = layout != null ? BoltLayoutEditOperations.Apply(model, layout) : group.Modify();
                if (!accepted)
                {
                    // The properties set on the in-memory object are put back, so it holds no
                    // values Tekla refused.
                    foreach (var t in tracked) t.Revert();
                    results.Add(new BoltGroupEditResultDto(guid, false,
                        "Tekla rejected the modification (Modify returned false). Check the standard, size and hole settings.", typeName, planned, checks.Count > 0 ? checks : null));
                    continue;
                }

                // This is set as soon as Tekla accepts the change. A later layout or read-back
                // failure still leaves the change in the model and due for commit.
                changed = true;
                logger.LogInformation("MUTATION modify bolt group guid={Guid} changes={Changes}.",
                    guid, string.Join("; ", planned.Select(c => $"{c.Field}: '{c.Before}' -> '{c.After}'")));

                if (layout != null)
                {
                    // A layout that does not match the plan is restored, and the group reports
                    // failure.
                    var (ok, detail, freshArray, actual) = BoltLayoutEditOperations.Verify(model, layout);
                    if (!ok)
                    {
                        results.Add(new BoltGroupEditResultDto(guid, false,
                            $"The layout came out other than planned ({detail}). " + Restore(model, layout, logger, guid), typeName, planned, checks.Count > 0 ? checks : null));
                        continue;
                    }

                    checks.AddRange(BoltLayoutEditOperations.PostChecks(model, layout, freshArray!, actual!));
                }

                // The group is selected again so its values are read from the model and not from
                // the object just changed.
                var fresh = model.SelectModelObject(group.Identifier) as BoltGroup;
                if (fresh == null)
                {
                    unverified++;
                    results.Add(new BoltGroupEditResultDto(guid, false, UnverifiedText + " (re-select failed)", typeName, planned, checks.Count > 0 ? checks : null));
                    continue;
                }

                var readBack = ReadBack(fresh, spec, canonical);
                // A field missing from the read-back yields a default entry with a null Read, so
                // the planned value is reported.
                var report = tracked.Select(t => new FieldChangeDto(t.Field, t.Before, t.After,
                        readBack.FirstOrDefault(r => r.Field == t.Field).Read ?? t.After))
                    .Concat(layout?.Changes ?? Array.Empty<FieldChangeDto>()).ToList();
                var diffs = readBack.Select(r => $"{r.Field} expected '{r.Expected}', read '{r.Read}'").ToList();
                var after = Positions(fresh);
                // A layout moves the bolts on purpose, so the moved-position check runs only
                // without one.
                if (layout == null && before != null && after != null && !SamePositions(before, after))
                    checks.Add("The bolt positions moved with this change; check the group in the model.");
                var positions = after?.Select(p => new PointDto(p.X, p.Y, p.Z)).ToList();
                if (diffs.Count > 0)
                {
                    unverified++;
                    results.Add(new BoltGroupEditResultDto(guid, false, UnverifiedText + " Read-back differs: " + string.Join("; ", diffs),
                        typeName, report, checks.Count > 0 ? checks : null, positions, "read back"));
                    continue;
                }

                succeeded++;
                results.Add(new BoltGroupEditResultDto(guid, true, "Modified (verified by read-back).", typeName, report,
                    checks.Count > 0 ? checks : null, positions, "read back"));
            }
            catch (Exception ex) when (ex is not ModelEditValidationException)
            {
                logger.LogWarning(ex, "modify bolt group guid={Guid} threw.", guid);
                results.Add(new BoltGroupEditResultDto(guid, false, $"Modify threw: {ex.Message}", typeName, []));
            }
        }

        // The commit is tried once, after all groups, and only when at least one change was
        // accepted.
        bool? committed = ModelEditOperations.CommitIfRequested(
            model, dryRun, commit, changed, commitMessage, "modify_bolt_groups", logger, out var commitError);
        // The count is over every guid given, including those that never resolved.
        string message = $"{succeeded} of {guids.Count} bolt group(s) OK" + (dryRun ? " (dry run)." : ".");
        if (unverified > 0)
            message += $" {unverified} group(s) were accepted by Tekla but NOT confirmed by the read-back; those changes ARE in the model.";
        return new BoltGroupEditResultsDto(
            ModelEditValidation.Summarize(guids.Count, succeeded, dryRun, commit, committed, changed, commitError, 0),
            results, message);
    }
}
