/*
 * Changes existing welds as a batch and checks each change against what the model stores
 * afterwards. Modify runs ModifyCore through GlobalPlane.Run. For each row, ModifyCore resolves
 * the object, lets Plan compare the requested values with the current ones, applies only the
 * differences and calls Modify. It then re-selects the weld and compares every planned field with
 * what was read. Each planned change is a Tracked record that carries its own setter and reader,
 * so applying and verifying use the same field list. The outcome counts feed one optional commit
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;
using Weld = Tekla.Structures.Model.Weld;

/// <summary>
/// Key-by-key modification of existing welds: sizes, weld types and angles per side, whether
/// it is a shop or an around weld, the reference text, and for plain welds the position. Every
/// change is read back after the modify.
///
/// Changing <c>shopWeld</c> decides whether the secondary part joins the main part's assembly,
/// so the assembly (and its numbering) may change; the assembly main part before and after the
/// change is reported.
/// </summary>
public static class WeldEditOperations
{
    /// <summary>
    /// Put in front of the message of any row where Modify returned true but the re-select failed
    /// or a field read back differently, so the row is reported as failed while its change stays in
    /// the model.
    /// </summary>
    private const string UnverifiedText =
        "Tekla accepted the change, but the read-back did not confirm it; it IS in the model and is part of this call's commit/pending change.";

    /// <summary>
    /// <paramref name="dryRun"/> previews every change without writing; otherwise a running macro
    /// is refused first. <paramref name="commit"/> is passed on to the commit step at the end.
    /// </summary>
    public static WeldEditResultsDto Modify(
        Model model,
        IReadOnlyList<WeldEditSpec> specs,
        bool dryRun,
        bool commit,
        string? commitMessage,
        ILogger logger) => GlobalPlane.Run(model, () => ModifyCore(model, specs, dryRun, commit, commitMessage, logger));

    /// <summary>
    /// Every row adds exactly one result, on every path including the catch, so a failing row never
    /// stops the rows after it.
    /// </summary>
    private static WeldEditResultsDto ModifyCore(
        Model model,
        IReadOnlyList<WeldEditSpec> specs,
        bool dryRun,
        bool commit,
        string? commitMessage,
        ILogger logger)
    {
        // Only a real write checks for a running macro; a dry run skips the check.
        if (!dryRun) MacroGuard.ThrowIfMacroRunning();

        var results = new List<WeldEditResultDto>();
        int succeeded = 0;
        // Set as soon as any Modify returns true, and passed to the commit step so it can tell
        // whether anything was written.
        bool mutationCommitted = false;
        // Counts rows Tekla accepted that could not be confirmed; they are left out of succeeded
        // and get their own sentence in the final message.
        int nonVerifying = 0;

        foreach (var spec in specs)
        {
            var selected = ModelEditOperations.Resolve(model, spec.Guid, out var resolutionError);
            if (selected is null)
            {
                // Resolve may return null without an error text, so a generic message is used
                // instead.
                results.Add(new WeldEditResultDto(
                    spec.Guid, false, resolutionError ?? "Object not found.",
                    null, [], null));
                continue;
            }

            // Taken before the weld check so the rejection can name the object's actual type.
            var typeName = selected.GetType().Name;
            if (selected is not BaseWeld weld)
            {
                results.Add(new WeldEditResultDto(
                    spec.Guid, false,
                    $"Object is a {typeName}, not a weld; only welds can be modified by this tool.",
                    typeName, [], null));
                continue;
            }

            // Plan ignores position on anything but a plain Weld, so this check rejects the row
            // explicitly rather than dropping the key without a word.
            if (spec.Position is not null && weld is not Weld)
            {
                results.Add(new WeldEditResultDto(
                    spec.Guid, false,
                    $"position applies to a plain Weld only; this is a {typeName}, whose points fix where it lies. " +
                    "Remove position from the row (to move a polygon weld, delete it and create it again with " +
                    "obdedor_create_weld along=...).",
                    typeName, [], null));
                continue;
            }

            try
            {
                var changes = Plan(weld, spec);
                var changedReport = changes.Select(c => new FieldChangeDto(c.Field, c.Before, c.After, null)).ToList();

                // When every requested value already matches, the row counts as success and Modify
                // is never called, even outside a dry run.
                if (changes.Count == 0)
                {
                    succeeded++;
                    results.Add(new WeldEditResultDto(
                        spec.Guid, true, "Already has the requested values; nothing to change.",
                        typeName, changedReport, null));
                    continue;
                }

                var warnings = new List<string>();

                bool shopChange = changes.Any(c => c.Field == "shopWeld");
                string? beforeMain = null;
                if (shopChange)
                {
                    // Read before anything is applied, because after Modify the secondary part's
                    // assembly may already be different.
                    beforeMain = SecondaryAssemblyMain(model, weld);
                    warnings.Add(
                        "shopWeld changes whether the secondary part joins the main part's assembly, so " +
                        "the assembly (and its numbering) may change. Before the change the secondary's " +
                        $"assembly main part is {beforeMain}.");
                }

                // Only a position or around-weld change on a plain weld can move its span.
                bool spanMatters = weld is Weld && changes.Any(c => c.Field is "position" or "aroundWeld");
                Part? main = null;
                if (spanMatters)
                {
                    // Captured once and reused for the after text, so both span descriptions use
                    // the same main part.
                    main = MainPart(model, weld!);
                    warnings.Add($"Before: {WeldReadOperations.DescribeSpan(weld!, main)}");
                }

                // A dry run reports the planned changes and the before-state warnings, counts as
                // success and leaves the weld untouched.
                if (dryRun)
                {
                    succeeded++;
                    results.Add(new WeldEditResultDto(
                        spec.Guid, true, "DRY RUN: would modify.",
                        typeName, changedReport, warnings.Count > 0 ? warnings : null));
                    continue;
                }

                // Changes are set on the in-memory object in Plan's order, and Modify then writes
                // them all at once. If Modify returns false, no read-back happens.
                foreach (var change in changes)
                    change.Apply(weld!);

                if (!selected.Modify())
                {
                    logger.LogWarning("modify weld guid={Guid} failed: Modify returned false.", spec.Guid);
                    results.Add(new WeldEditResultDto(
                        spec.Guid, false,
                        "Tekla rejected the modification (Modify returned false). Check the weld type and sizes.",
                        typeName, changedReport, warnings.Count > 0 ? warnings : null));
                    continue;
                }

                mutationCommitted = true;
                logger.LogInformation("MUTATION modify weld guid={Guid} type={Type} changes={Changes}.",
                    spec.Guid, typeName, string.Join("; ", changedReport.Select(c => $"{c.Field}: '{c.Before}' -> '{c.After}'")));

                // Re-selected by identifier so the check reads what the model stored, not the
                // locally edited object.
                var verified = model.SelectModelObject(((ModelObject)weld).Identifier) as BaseWeld;
                if (verified is null)
                {
                    nonVerifying++;
                    warnings.Add("The weld could not be re-selected, so nothing was verified.");
                    results.Add(new WeldEditResultDto(
                        spec.Guid, false,
                        UnverifiedText + " (re-select failed)",
                        typeName, changedReport, warnings));
                    continue;
                }

                var reReport = new List<FieldChangeDto>();
                var reDiffs = new List<string>();
                foreach (var change in changes)
                {
                    string actualRaw = change.Read(verified);
                    reReport.Add(new FieldChangeDto(change.Field, change.Before, change.After, actualRaw));
                    // Compares formatted strings, so numbers agree when they match to three
                    // decimals: expected "6" against a read of 6.0001 gives "6", which matches.
                    if (!string.Equals(actualRaw, change.After, StringComparison.Ordinal))
                        reDiffs.Add($"{change.Field} expected '{change.After}', read '{actualRaw}'");
                }

                // Read from the re-selected weld, so the before and after assembly main parts can
                // be compared side by side.
                if (shopChange)
                    warnings.Add($"After the change it is {SecondaryAssemblyMain(model, verified)} (before: {beforeMain}).");

                if (spanMatters)
                    warnings.Add(
                        $"After: {WeldReadOperations.DescribeSpan(verified, main!)} (Tekla chooses " +
                        "the face a plain weld follows from where the parts meet; if the span did not " +
                        "move, weld the face you want with obdedor_create_weld along=... instead)");

                // A single mismatched field fails the whole row, although every change in it was
                // written.
                if (reDiffs.Count > 0)
                {
                    nonVerifying++;
                    results.Add(new WeldEditResultDto(
                        spec.Guid, false,
                        UnverifiedText + " Read-back differs: " + string.Join("; ", reDiffs),
                        typeName, reReport, warnings.Count > 0 ? warnings : null));
                    continue;
                }

                succeeded++;
                results.Add(new WeldEditResultDto(
                    spec.Guid, true, "Modified (verified by read-back).",
                    typeName, reReport, warnings.Count > 0 ? warnings : null));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "modify weld guid={Guid} threw.", spec.Guid);
                results.Add(new WeldEditResultDto(
                    spec.Guid, false, $"Modify threw: {ex.Message}", typeName, [], null));
            }
        }

        // Runs once after all rows, whatever the individual outcomes were; committed is nullable
        // and any failure comes back in commitError.
        bool? committed = ModelEditOperations.CommitIfRequested(
            model, dryRun, commit, mutationCommitted, commitMessage, "modify_welds", logger, out var commitError);

        // For example, 3 rows with 2 succeeding in a dry run gives "2 of 3 weld(s) OK (dry run).".
        string message = $"{succeeded} of {specs.Count} weld(s) OK" + (dryRun ? " (dry run)." : ".");
        if (nonVerifying > 0)
        {
            // The closing words depend on commit: either the changes were committed in this call,
            // or they are still pending.
            message += $" {nonVerifying} weld(s) were accepted by Tekla but NOT confirmed by the read-back; those changes ARE in the model" +
                (dryRun ? "." : " and are part of this call's " + (commit ? "commit." : "pending change."));
        }

        return new WeldEditResultsDto(
            ModelEditValidation.Summarize(specs.Count, succeeded, dryRun, commit, committed, mutationCommitted, commitError, 0),
            results,
            message);
    }

    /// <summary>The main part the weld joins the secondary to, or <c>null</c> when there is none.</summary>
    private static Part? MainPart(Model model, BaseWeld weld)
    {
        // Any exception while reading or selecting the main object gives null, as does an object
        // that is not a Part.
        try
        {
            var mainRef = weld.MainObject;
            return mainRef?.Identifier is null ? null : model.SelectModelObject(mainRef.Identifier) as Part;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The GUID of the main part of the weld's secondary part's assembly — needed to judge
    /// whether a <c>shopWeld</c> change moves the secondary in or out of the main part's
    /// assembly, so "before" needs to be captured against the model as it was then.
    /// </summary>
    private static string SecondaryAssemblyMain(Model model, BaseWeld weld)
    {
        // Always returns text instead of throwing, because it only feeds warnings. The possible
        // results are a GUID, "none" when the assembly has no main part, or "unknown" with a
        // reason.
        try
        {
            var secondaryRef = weld.SecondaryObject;
            if (secondaryRef?.Identifier is null || model.SelectModelObject(secondaryRef.Identifier) is not Part secondary) return "unknown (no secondary part)";
            var main = secondary.GetAssembly()?.GetMainPart();
            return main?.Identifier is null ? "none" : main.Identifier.GUID.ToString();
        }
        catch (Exception ex)
        {
            return $"unknown ({ex.Message})";
        }
    }

    /// <summary>
    /// Builds the list of real differences in a fixed order: sizes, weld types, angles, shop,
    /// around, position, then reference text. The same order is used when the changes are applied.
    /// A null key in the spec means leave that field unchanged.
    /// </summary>
    private static List<Tracked> Plan(BaseWeld weld, WeldEditSpec spec)
    {
        var list = new List<Tracked>();

        void AskTolerance(
            string field, double before, double? after,
            Action<BaseWeld, double> set, Func<BaseWeld, double> read)
        {
            // Differences up to 1e-6 count as equal, so a before of 6 and a request of 6.0000001
            // plans nothing.
            if (after is not double value) return;
            if (Math.Abs(before - value) > 1e-6)
                list.Add(new Tracked(field, Fmt(before), Fmt(value),
                    x => set(x, value), x => Fmt(read(x))));
        }

        void AskType(
            string field, BaseWeld.WeldTypeEnum before, string? after,
            Action<BaseWeld, BaseWeld.WeldTypeEnum> set, Func<BaseWeld, BaseWeld.WeldTypeEnum> read)
        {
            if (after is null)
                return;
            // Parses the enum member name from the request. A name that does not parse throws, and
            // ModifyCore's catch reports the row as "Modify threw".
            var parsed = (BaseWeld.WeldTypeEnum)Enum.Parse(typeof(BaseWeld.WeldTypeEnum), after);
            if (parsed == before) return;
            list.Add(new Tracked(field, before.ToString(), parsed.ToString(),
                x => set(x, parsed), x => read(x).ToString()));
        }

        AskTolerance(
            "sizeAbove", weld.SizeAbove, spec.SizeAbove,
            (x, v) => x.SizeAbove = v, x => x.SizeAbove);
        AskTolerance(
            "sizeBelow", weld.SizeBelow, spec.SizeBelow,
            (x, v) => x.SizeBelow = v, x => x.SizeBelow);
        AskType(
            "typeAbove", weld.TypeAbove, spec.TypeAbove,
            (x, v) => x.TypeAbove = v, x => x.TypeAbove);
        AskType(
            "typeBelow", weld.TypeBelow, spec.TypeBelow,
            (x, v) => x.TypeBelow = v, x => x.TypeBelow);
        AskTolerance(
            "angleAbove", weld.AngleAbove, spec.AngleAbove,
            (x, v) => x.AngleAbove = v, x => x.AngleAbove);
        AskTolerance(
            "angleBelow", weld.AngleBelow, spec.AngleBelow,
            (x, v) => x.AngleBelow = v, x => x.AngleBelow);

        // A value equal to what the weld already has is skipped.
        if (spec.ShopWeld is bool shop)
        {
            // The before and after values are the strings "true" and "false", which the read-back
            // compares directly.
            if (shop != weld.ShopWeld) list.Add(new Tracked(
                "shopWeld", Bool(weld.ShopWeld), Bool(shop),
                // A Weld is a BaseWeld; the property lives on the base.
                x => x.ShopWeld = shop, x => Bool(x.ShopWeld)));
        }
        if (spec.AroundWeld is bool around)
        {
            if (around != weld.AroundWeld) list.Add(new Tracked(
                "aroundWeld", Bool(weld.AroundWeld), Bool(around),
                x => x.AroundWeld = around, x => Bool(x.AroundWeld)));
        }

        if (spec.Position is { } posName && weld is Weld pw)
        {
            // The request uses the short name, so the prefix is added before parsing.
            // ShortPosition removes it again, so the before value, the after value and the
            // read-back all use the short form.
            var parsed = (Weld.WeldPositionEnum)Enum.Parse(typeof(Weld.WeldPositionEnum), "WELD_POSITION_" + posName);
            if (parsed != pw.Position)
                list.Add(new Tracked(
                    "position", ShortPosition(pw.Position), posName,
                    x => ((Weld)x).Position = parsed, x => x is Weld xw ? ShortPosition(xw.Position) : null!));
        }

        if (spec.ReferenceText is { } text)
        {
            // A missing reference text is treated as empty, so asking for an empty text on a weld
            // without one plans nothing.
            if (!string.Equals(weld.ReferenceText ?? string.Empty, text, StringComparison.Ordinal))
                list.Add(new Tracked(
                    "referenceText", weld.ReferenceText, text,
                    x => x.ReferenceText = text, x => x.ReferenceText ?? string.Empty));
        }

        return list;
    }

    private static string Bool(bool value) => value ? "true" : "false";

    private static string ShortPosition(Weld.WeldPositionEnum value) =>
        value.ToString().Replace("WELD_POSITION_", string.Empty);

    /// <summary>
    /// Up to three decimals with the invariant culture: 6.25 gives "6.25", 6.12345 gives "6.123"
    /// and 8.0 gives "8".
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// One planned field change: the text shown before and after, a closure that writes the new
    /// value, and one that reads the current value back in the same text form for comparison.
    /// </summary>
    private sealed record Tracked(
        string Field,
        string Before,
        string After,
        Action<BaseWeld> Apply,
        Func<BaseWeld, string> Read);
}
