/*
 * Runs Tekla numbering in preview mode and decides whether to keep it. It reads every part and
 * assembly mark, starts the preview, reads the marks again and compares the two lists. Then it
 * does one of three things: rejects the preview and returns a question for the user, rejects it as
 * a dry run, or accepts it and optionally commits. An accepted run gets a third read of the marks,
 * which is used to report changes, unnumbered objects and a verdict on whether no mark was
 * assigned. Every mark read shares one bound of 50000 objects or 30 seconds. The same mark reading
 * also serves a read-only report of position-number series, beside helpers that return the model
 * folder with the raw settings or with resolved GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Tekla's numbering, run with a preview so the position marks it would change can be compared first: when existing
/// marks would change, or for full numbering, the preview is rejected and the user is asked before it is applied.
/// Also lists the position-number series and the numbers they leave unused.
/// </summary>
/// <remarks>
/// Numbering has no undo here, and drawings, reports and fabrication data that use the old marks go stale - that is
/// why a run that renumbers asks first. A run limited to the selected series numbers only those series, so the model
/// can stay not up to date afterwards; the response says so.
/// </remarks>
internal static class NumberingOperations
{
    // Reading the marks is bounded: at most this many parts and assemblies, or 30 seconds, whichever runs out first.
    // When the budget runs out the marks are not compared; the run still happens, and the response says the check
    // could not be done.
    private const int MaxMarksRead = 50000;

    // The changed-mark list per response is capped too (the counts stay exact).
    private const int MaxChangesListed = 50;

    /// <summary>
    /// Runs numbering with a preview. Unless <paramref name="dryRun"/> or <paramref name="confirm"/> is set (or the
    /// user already confirmed this kind of run), a run that would change existing marks - and any full run - is
    /// rejected and returned as a question for the user.
    /// </summary>
    public static NumberingResultDto Run(Tekla.Structures.Model.Model model, bool full, bool selectedSeriesOnly,
        bool dryRun, bool confirm, bool commit, string commitMessage, ILogger logger)
    {
        // This runs before any settings read or preview, so if it throws, nothing has been started
        // that would need a TryReject.
        MacroGuard.ThrowIfMacroRunning();
        TeklaConfigurationInfo configuration = TeklaConfiguration.Read(logger);
        // A configuration that could not be read (null) does not block the run; only an explicit
        // NumbersSteel of false refuses it.
        if (configuration != null && configuration.NumbersSteel == false)
        {
            throw new ModelEditValidationException(TeklaConfigurationRules.NumberingRefusal(configuration));
        }

        // This is checked before the preview starts, so refusing here needs no reject call.
        if (!Tekla.Structures.Model.Operations.Operation.IsNumberingAllowed())
        {
            throw new ModelEditValidationException(
                "refused: Tekla says numbering is not allowed right now. In a shared model someone else may hold the numbering lock; otherwise a dialog or command may be open in Tekla. Nothing was numbered.");
        }

        // This read is kept as the fallback for when the settings read after the preview returns
        // null.
        NumberingSettingsRaw settingsBefore = ReadRawSettings(logger);
        // The state is captured before the run so the response can contrast before and after; null
        // means the check threw.
        bool? upToDateBefore = UpToDate();
        (List<MarkEntry> marksBefore, string marksNote) = ReadMarks(model);
        // This is local start time, passed to RunsBlock after an applied run to match the model's
        // last numbering log block against this run.
        DateTime startedAt = DateTime.Now;
        // The arguments go in the order selectedSeriesOnly, then full. On a false return TryReject
        // is still called before throwing.
        if (!Tekla.Structures.ModelInternal.Operation.RunNumberingCommandWithPreview(selectedSeriesOnly, full))
        {
            TryReject();
            throw new InvalidOperationException(
                "Tekla refused to run numbering (RunNumberingCommandWithPreview returned false). Nothing was numbered. Check that no modal dialog is open in Tekla and that the model is not read-only.");
        }

        // The settings are named with the help of the model folder's last numbering log block; the
        // raw values prefer a fresh read and fall back to the pre-run one.
        NumberingSettingsDto settings = NamedSettings(model, ReadRawSettings(logger) ?? settingsBefore, logger);
        List<MarkEntry> previewMarks = null;
        List<NumberingMarkChangeDto> previewChanges = null;
        string previewNote = null;
        // There is no second read when the first failed: a comparison needs both lists, so
        // previewChanges stays null and the run counts as unknown.
        if (marksBefore != null)
        {
            (previewMarks, previewNote) = ReadMarks(model);
            // This compares the marks before the run with the marks while the preview is pending;
            // it is null when the second read failed or ran out of budget.
            previewChanges = previewMarks == null ? null : NumberingMarks.Changes(marksBefore, previewMarks);
        }

        bool previewUnknown = previewChanges == null;
        // The first failure reason wins, so a note from the read before the preview is kept even
        // if the preview read also failed.
        string note = marksNote ?? previewNote;
        // The outlook is built whenever the first read succeeded, even if the preview read failed
        // and previewMarks is null.
        NumberingOutlookDto outlook = marksBefore == null ? null : NumberingMarks.Outlook(marksBefore, previewMarks);
        string what = (full ? "Full numbering" : "Numbering of modified objects only") +
                      (selectedSeriesOnly ? ", limited to the selected numbering series" : ", over the whole model");
        // A null change list (unknown) also gives false here, which is why previewUnknown is kept
        // separately for the reason text.
        bool renumbers = previewChanges != null && previewChanges.Count > 0;
        int renumberedCount = renumbers ? previewChanges.Count : 0;

        // For example, a real modified-only run over the whole model with 3 changed marks and
        // confirm=false asks first, unless ConfirmedByUser.Covers accepts kind
        // "numbering:modified:model" with count 3. A dry run never asks.
        if (AsksFirst(dryRun, confirm, full, previewChanges) &&
            !ConfirmedByUser.Covers(QuestionKind(full, selectedSeriesOnly), renumberedCount))
        {
            // The pending preview is discarded before answering, so nothing is kept; a later call
            // with confirm=true runs the preview again from the start.
            TryReject();
            // Late-starting series come from the best marks at hand: the preview marks, else the
            // marks before, else an empty list.
            List<NumberingSeriesGapDto> lateAsked =
                NumberingMarks.LateStarts(previewMarks ?? marksBefore ?? new List<MarkEntry>());
            // The reasons are tried in order: known renumbering, an incomplete check on a
            // modified-only run, the full-run outlook, and last a full run whose marks could not
            // be read.
            string why = renumbers
                ? $"{previewChanges.Count} object(s) that already have a mark would get a different one (renumbered lists them)."
                : previewUnknown && !full
                    ? "The check of which existing marks would change could not be completed (" + (note ?? "no reason given") +
                      "), so this run may give objects that already have a mark a different one."
                    : outlook != null
                        ? "Full numbering: " + NumberingMarks.OutlookText(outlook, 0)
                        : "Full numbering can give objects that already have a mark a different one; the marks could not be read (" +
                          (note ?? "no reason given") + ").";
            // This result is not applied and not committed, and the up-to-date state is read again
            // after the reject. The boolean after the note is true only on this path, which sets
            // it apart as a result waiting for the user.
            return new NumberingResultDto(
                full, selectedSeriesOnly, dryRun, false, false, upToDateBefore, UpToDate(),
                what + ": NOT applied, nothing changed. " + why, settings,
                renumbers ? previewChanges.Count : (int?)null, Cap(previewChanges),
                lateAsked.Count == 0 ? null : lateAsked,
                "Renumbering changes marks that drawings, reports and fabrication data may already use. ASK THE USER whether to renumber; only if they agree, call obdedor_run_numbering again with the same arguments and confirm=true.",
                note, true, outlook, null, null);
        }

        bool applied;
        string outcome;
        // A dry run always rejects the preview, even when it would change nothing, and reports
        // applied as false.
        if (dryRun)
        {
            applied = false;
            TryReject();
            outcome = "DRY RUN: numbering was computed and then thrown away; no position mark changed.";
        }
        else
        {
            try
            {
                // Accepting is what writes the marks. If it throws, the pending preview is
                // rejected and the same exception is rethrown.
                applied = Tekla.Structures.ModelInternal.Operation.AcceptNumberingResults();
            }
            catch
            {
                TryReject();
                throw;
            }

            // A false return also rejects, so a refused accept leaves no preview pending.
            if (!applied)
            {
                TryReject();
            }

            outcome = applied
                ? "Numbering ran and the results were applied."
                : "Numbering ran but Tekla refused to apply the results (AcceptNumberingResults returned false); nothing changed.";
        }

        bool committed = false;
        string commitError = null;
        // A commit follows only an applied run. A null result from TryCommit counts as not
        // committed, and any exception text is kept for the response.
        if (applied && commit)
        {
            (bool? commitResult, string commitThrew) =
                ModelEditOperations.TryCommit(model, commitMessage ?? "MCP: numbering", "run_numbering", logger);
            committed = commitResult ?? false;
            commitError = commitThrew;
        }

        bool? upToDateAfter = UpToDate();
        List<MarkEntry> marksAfter = null;
        List<NumberingMarkChangeDto> changes;
        string resultNote = note;
        // After an applied run the marks are read a third time and compared with the marks before,
        // replacing the preview comparison. Otherwise the preview comparison stands, which for a
        // dry run is what would have changed.
        if (applied && marksBefore != null)
        {
            string afterNote;
            (marksAfter, afterNote) = ReadMarks(model);
            changes = marksAfter == null ? null : NumberingMarks.Changes(marksBefore, marksAfter);
            // An earlier note is kept first; the note from the read after applying is used only
            // when none was set.
            resultNote ??= afterNote;
        }
        else
        {
            changes = previewChanges;
        }

        // The newest marks available are used: after, else preview, else before.
        List<NumberingSeriesGapDto> lateSeries =
            NumberingMarks.LateStarts(marksAfter ?? previewMarks ?? marksBefore ?? new List<MarkEntry>());
        List<(MarkEntry Entry, string Reason)> notNumbered = null;
        // After a real run, unnumbered objects are looked for only when numbering is not reported
        // up to date (false or unreadable). A dry run keeps only preview entries whose reason is
        // "noMark".
        if (!dryRun && applied && marksAfter != null && upToDateAfter != true)
        {
            notNumbered = NumberingMarks.NotNumbered(marksAfter);
        }
        else if (dryRun && previewMarks != null)
        {
            notNumbered = NumberingMarks.NotNumbered(previewMarks).Where(x => x.Item2 == "noMark").ToList();
        }

        List<NumberingNotNumberedDto> described =
            notNumbered != null && notNumbered.Count > 0 ? DescribeNotNumbered(model, notNumbered) : null;
        // This counts every object left unnumbered, while the described list is capped at
        // MaxChangesListed.
        int leftCount = notNumbered?.Count ?? 0;
        NumberingNoMarksVerdict noMarks = null;
        // Only a real applied run is judged. The verdict uses the state after the run, the left
        // count, the log block matched to startedAt, and the count of changed marks, which is null
        // when either read failed.
        if (!dryRun && applied)
        {
            NumberingLogBlock runBlock =
                NumberingNoMarks.RunsBlock(NumberingLogFiles.LastBlock(ModelFolder(model, logger)).Item1, startedAt);
            int? changedCount = marksBefore == null || marksAfter == null
                ? (int?)null
                : NumberingNoMarks.CountChanged(marksBefore, marksAfter);
            noMarks = NumberingNoMarks.Judge(upToDateAfter, leftCount, runBlock, changedCount);
            if (noMarks != null)
            {
                logger.LogWarning(
                    "run_numbering: Tekla accepted the run but assigned no mark ({Evidence}; {Left} object(s) left; configuration {Configuration}).",
                    noMarks.Evidence, leftCount, configuration?.Name ?? "not read");
                // When there is a verdict it replaces the outcome text, and the final result
                // reports applied as false with NoMarksAssigned set.
                outcome = NumberingNoMarks.Text(noMarks, leftCount, configuration);
            }
        }

        string upToDateText;
        if (dryRun)
        {
            upToDateText = upToDateAfter == true
                ? "Numbering is up to date (it was before this ran too)."
                : upToDateAfter == false
                    ? "Numbering is not up to date; the dry run computed it and threw the results away, so it stays that way until you run numbering without dryRun."
                    : "Whether numbering is up to date could not be read.";
        }
        else
        {
            // The before and after sentences are joined; an unreadable before-state adds nothing,
            // while an unreadable after-state is said outright.
            upToDateText =
                (upToDateBefore == true
                    ? "Numbering was already up to date before this ran. "
                    : upToDateBefore == false
                        ? "Numbering was NOT up to date before this ran. "
                        : string.Empty) +
                (upToDateAfter == true
                    ? "It is up to date now."
                    : upToDateAfter == false
                        ? selectedSeriesOnly
                            ? "It is still NOT up to date: only the selected objects' series were numbered (live 2026-10-09: another new part's series stayed at 0); run without selectedSeriesOnly for the rest."
                            : "It is still NOT up to date: some objects could not be numbered - check the numbering settings and the Tekla session log."
                        : "Whether it is up to date now could not be read.");
        }

        // Null changes means the comparison failed. For example, a real run with two changed marks
        // reads " 2 existing mark(s) changed (renumbered)."
        string changesText = changes == null
            ? " Whether existing marks " + (dryRun ? "would change" : "changed") + " could not be determined (" +
              (resultNote ?? "the marks could not be compared") +
              (dryRun ? "); treat a real run as possibly renumbering and ask the user first." : ").")
            : changes.Count == 0
                ? dryRun ? " No existing mark would change." : " No existing mark changed."
                : dryRun
                    ? $" {changes.Count} existing mark(s) would change (renumbered); ask the user before running it for real (confirm=true)."
                    : $" {changes.Count} existing mark(s) changed (renumbered).";

        // This text appears only when the run was applied and a commit was asked for. A failed
        // commit is still reported with the numbering applied, so the caller retries only the
        // commit.
        string commitText = !applied || !commit
            ? string.Empty
            : committed
                ? noMarks == null ? " Changes committed." : " Committed, with no mark changed."
                : commitError != null
                    ? " The numbering WAS applied, but CommitChanges threw: " + commitError + ". Retry with obdedor_commit_changes."
                    : " The numbering WAS applied, but CommitChanges returned false; retry with obdedor_commit_changes.";

        string text = what + ". " + outcome + " " + upToDateText + changesText +
                      NumberingMarks.NotNumberedText(leftCount, described?.Count ?? 0, dryRun) + commitText;

        string lateHint = null;
        if (lateSeries.Count > 0)
        {
            // At most 8 series are spelled out, though the count at the front covers all of them.
            string listed = string.Join(", ", lateSeries.Take(8)
                .Select(g => $"{g.Kind} {g.Prefix} starts at {g.LowestUsed} (start number {g.StartNumber})"));
            // A reuse remark is added only when the setting reads off or could not be read; when
            // it reads on, nothing is added.
            string reuse = !settings.ReuseOldNumbers.HasValue
                ? " (Re-use old numbers could not be read)"
                : settings.ReuseOldNumbers == false
                    ? " ('Re-use old numbers' reads as off in this model's numbering settings)"
                    : string.Empty;
            lateHint = $"{lateSeries.Count} series skip their first numbers: {listed}. Tekla does not reuse the numbers of deleted objects{reuse}. " +
                       "Renumbering them from the start changes marks that drawings may already use, so ASK THE USER before doing it. The Open API cannot change numbering settings: if the user wants it, they turn on 'Re-use old numbers' in Tekla's numbering settings, then obdedor_run_numbering full=true dryRun=true shows what would change, and confirm=true applies it.";
        }

        // The texts of the two sources say the API settings read failed, with "log" meaning the
        // settings shown come from the model log of the last numbering run.
        if (settings.Source == "none" || settings.Source == "log")
        {
            resultNote = (resultNote == null ? string.Empty : resultNote + " ") +
                         "Tekla's numbering settings could not be read through the API (GetNumberingSettings returned false)" +
                         (settings.Source == "log" ? "; settings shows the model log of the last numbering run." : ".");
        }

        // Applied is true only when Tekla accepted the run and no no-marks verdict was reached.
        // The change list is capped, but its count is exact.
        return new NumberingResultDto(
            full, selectedSeriesOnly, dryRun, applied && noMarks == null, committed, upToDateBefore, upToDateAfter,
            text, settings, changes?.Count, Cap(changes), lateSeries.Count == 0 ? null : lateSeries, lateHint,
            resultNote, false, outlook, notNumbered?.Count, described)
        {
            NoMarksAssigned = noMarks != null,
            TeklaEdition = configuration?.Name ?? "unknown"
        };
    }

    /// <summary>Names, GUIDs and profiles for the objects numbering left without a mark (capped like the change list).</summary>
    private static List<NumberingNotNumberedDto> DescribeNotNumbered(Tekla.Structures.Model.Model model,
        IReadOnlyList<(MarkEntry Entry, string Reason)> left)
    {
        List<NumberingNotNumberedDto> described = new();
        // Only the first MaxChangesListed entries are looked up; the rest are counted by the
        // caller but not described.
        foreach ((MarkEntry entry, string reason) in left.Take(MaxChangesListed))
        {
            string guid = null;
            string name = null;
            string profile = null;
            try
            {
                // Entries are looked up by their numeric ID. An object that is neither Part nor
                // Assembly, or a lookup that throws, keeps null details.
                ModelObject found = model.SelectModelObject(new Tekla.Structures.Identifier(entry.Id));
                if (found is Part part)
                {
                    // Guid.Empty is reported as null instead of being formatted.
                    guid = part.Identifier.GUID == Guid.Empty ? null : part.Identifier.GUID.ToString();
                    name = part.Name;
                    profile = part.Profile?.ProfileString;
                }
                else if (found is Assembly assembly)
                {
                    guid = assembly.Identifier.GUID == Guid.Empty ? null : assembly.Identifier.GUID.ToString();
                    name = assembly.Name;
                    // An assembly's profile is taken from its main part, when that main part is a
                    // Part.
                    profile = (assembly.GetMainPart() as Part)?.Profile?.ProfileString;
                }
            }
            catch (Exception)
            {
                // The entry is still listed, just without the details.
            }

            // The mark is trimmed, and blank names and profiles become null.
            described.Add(new NumberingNotNumberedDto(
                entry.Id, guid, entry.Kind, reason, (entry.Mark ?? string.Empty).Trim(),
                string.IsNullOrWhiteSpace(name) ? null : name,
                string.IsNullOrWhiteSpace(profile) ? null : profile));
        }

        return described;
    }

    /// <summary>
    /// Whether a run must be put to the user first: any real run that is full, whose preview could not be compared,
    /// or whose preview changes existing marks.
    /// </summary>
    internal static bool AsksFirst(bool dryRun, bool confirm, bool full,
        IReadOnlyCollection<NumberingMarkChangeDto> previewChanges)
    {
        // For example, dryRun=false, confirm=false and full=false with an empty change list gives
        // false, so the run proceeds; the same with null changes gives true because the comparison
        // failed.
        return !dryRun && !confirm && (full || previewChanges == null || previewChanges.Count > 0);
    }

    /// <summary>The kind of confirmation question a run asks, by mode and scope.</summary>
    public static string QuestionKind(bool full, bool selectedSeriesOnly)
    {
        // For example, full=false with selectedSeriesOnly=true gives
        // "numbering:modified:selected"; there are four kinds, one per mode and scope pair.
        return "numbering:" + (full ? "full" : "modified") + ":" + (selectedSeriesOnly ? "selected" : "model");
    }

    /// <summary>The question put to the user for a run that is waiting for confirmation.</summary>
    public static string QuestionText(NumberingResultDto waiting)
    {
        string what = (waiting.Full ? "FULL numbering (every part and assembly is numbered again)" : "Numbering of the modified objects") +
                      (waiting.SelectedSeriesOnly ? ", limited to the selected numbering series" : ", over the whole model");
        // A waiting result from Run carries null here unless marks would change, so zero stands
        // for both "none found" and "unknown".
        int renumbered = waiting.RenumberedCount ?? 0;
        // Up to 10 changes are listed; for example, 13 renumbered objects list 10 and then "; and
        // 3 more".
        string question = renumbered > 0
            ? $"Run {what}? {renumbered} object(s) that already have a position mark would get a different one: " +
              string.Join("; ", (waiting.Renumbered ?? Array.Empty<NumberingMarkChangeDto>())
                  .Take(10)
                  .Select(c => c.Kind + " " + c.Before + " to " + c.After)) +
              (renumbered > 10 ? $"; and {renumbered - 10} more" : string.Empty) + "."
            : "Run " + what + "?";

        // With an outlook, its text follows. Without one, a warning about unreadable marks is
        // added only when no renumbering was found.
        question += waiting.Outlook != null
            ? " " + NumberingMarks.OutlookText(waiting.Outlook, renumbered)
            : renumbered > 0
                ? string.Empty
                : " Existing marks may change: the marks could not be read" +
                  (waiting.MarksNote == null ? "." : " (" + waiting.MarksNote + ").");

        if (renumbered == 0 && !waiting.RenumberedCount.HasValue && waiting.Outlook != null)
        {
            question += " The check of which existing marks would change could not be completed" +
                        (waiting.MarksNote == null ? "." : " (" + waiting.MarksNote + ").");
        }

        if (waiting.LateSeries != null && waiting.LateSeries.Count > 0)
        {
            question += $" {waiting.LateSeries.Count} series skip their first numbers.";
        }

        return question + " Drawings, reports and fabrication data that use the old marks go stale. Numbering has no undo here.";
    }

    private static IReadOnlyList<NumberingMarkChangeDto> Cap(List<NumberingMarkChangeDto> changes)
    {
        // Null and empty both give null, so the response leaves the list out; otherwise the first
        // 50 are kept.
        return changes == null || changes.Count == 0 ? null : changes.Take(MaxChangesListed).ToList();
    }

    /// <summary>
    /// The current PART_POS and ASSEMBLY_POS marks of every part and assembly, or <c>null</c> with the reason when
    /// they could not be read within the budget.
    /// </summary>
    private static (List<MarkEntry> Marks, string Note) ReadMarks(Tekla.Structures.Model.Model model)
    {
        // One budget covers both loops, so parts use it before assemblies. For example, 49,990
        // parts leave 10 items for assemblies before the read gives up.
        ItemTimeBudget budget = new ItemTimeBudget(MaxMarksRead, TimeSpan.FromSeconds(30));
        try
        {
            // The enumeration runs inside WithAutoFetch, and any exception it throws is caught
            // below and turned into a note.
            return ModelQueryOperations.WithAutoFetch<(List<MarkEntry>, string)>(() =>
            {
                List<MarkEntry> marks = new();
                ModelObjectEnumerator parts = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(Part) });
                while (parts.MoveNext())
                {
                    if (!budget.TryTakeItem())
                    {
                        // Running out returns no partial list, so callers treat the whole
                        // comparison as unknown.
                        return (null, "Marks were not compared: " + budget.DescribeExceeded("parts + assemblies"));
                    }

                    if (parts.Current is Part part)
                    {
                        // GetReportProperty fills the mark by ref; if it leaves it unchanged the
                        // empty default is stored, and null is turned into empty.
                        string mark = string.Empty;
                        part.GetReportProperty("PART_POS", ref mark);
                        // Missing numbering data falls back to an empty prefix and start number 1.
                        marks.Add(new MarkEntry(part.Identifier.ID, "part", part.PartNumber?.Prefix ?? string.Empty,
                            part.PartNumber?.StartNumber ?? 1, mark ?? string.Empty));
                    }
                }

                ModelObjectEnumerator assemblies =
                    model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(Assembly) });
                while (assemblies.MoveNext())
                {
                    if (!budget.TryTakeItem())
                    {
                        return (null, "Marks were not compared: " + budget.DescribeExceeded("parts + assemblies"));
                    }

                    if (assemblies.Current is Assembly assembly)
                    {
                        string mark = string.Empty;
                        assembly.GetReportProperty("ASSEMBLY_POS", ref mark);
                        marks.Add(new MarkEntry(assembly.Identifier.ID, "assembly",
                            assembly.AssemblyNumber?.Prefix ?? string.Empty, assembly.AssemblyNumber?.StartNumber ?? 1,
                            mark ?? string.Empty));
                    }
                }

                return (marks, null);
            });
        }
        catch (Exception ex)
        {
            // The exception type and message go into the note instead of escaping to the caller.
            return (null, "Marks were not compared: reading them threw " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the active numbering settings as raw values, or <c>null</c> when they cannot be read
    /// (see <see cref="NumberingSettingsRaw.LooksRead"/>).
    /// </summary>
    internal static NumberingSettingsRaw ReadRawSettings(ILogger logger)
    {
        try
        {
            Tekla.Structures.ModelInternal.dotNumberingSettingsType_t raw = default;
            // A false return gives null, and the raw struct is not used.
            if (!Tekla.Structures.ModelInternal.Operation.GetNumberingSettings(ref raw))
            {
                return null;
            }

            NumberingSettingsRaw settings = new NumberingSettingsRaw(
                raw.OldNumberUse,
                raw.NewCompareToOld,
                raw.ModifiedCompareToOld,
                raw.KeepNumberIfPossible,
                raw.WithScrewHoles,
                raw.WithRebars,
                raw.WithEmbeds,
                raw.WithSurfacings,
                raw.WithPartName,
                raw.WithAssemblyName,
                raw.WithWelds,
                raw.BeamOrientation,
                raw.ColumnOrientation,
                raw.Phase,
                raw.UseStandardParts,
                raw.SaveBeforeNumbering,
                raw.SaveAfterNumbering,
                raw.AutomaticCloning,
                raw.SwitchMultiNumber,
                raw.NumberRebarSetTaperedGroups,
                raw.Tolerance,
                raw.SteelTolerance,
                raw.ConcreteTolerance,
                raw.RebarTolerance);
            // Values that LooksRead does not accept are treated like a failed read.
            return settings.LooksRead ? settings : null;
        }
        catch (Exception ex)
        {
            // Failures are logged only at debug level and give null, the same as a false return.
            logger.LogDebug(ex, "run_numbering: reading the numbering settings threw.");
            return null;
        }
    }

    /// <summary>The model's folder, or <c>null</c> when it cannot be read.</summary>
    internal static string ModelFolder(Tekla.Structures.Model.Model model, ILogger logger)
    {
        try
        {
            // Any exception is logged at debug level and turned into null, so callers must handle
            // a missing folder.
            return ModelOutputOperations.GetModelPath(model);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "run_numbering: the model folder could not be read.");
            return null;
        }
    }

    /// <summary>The model folder and the raw numbering settings in one pass of model reads.</summary>
    public static (string ModelFolder, NumberingSettingsRaw Raw) FolderAndSettings(
        Tekla.Structures.Model.Model model, ILogger logger)
    {
        // The folder and the settings are read one after the other, and each falls back to null on
        // its own.
        return (ModelFolder(model, logger), ReadRawSettings(logger));
    }

    /// <summary>
    /// Combines the raw settings, which may be null, with the last numbering log block found in the
    /// model folder, and passes along that lookup's note.
    /// </summary>
    private static NumberingSettingsDto NamedSettings(Tekla.Structures.Model.Model model, NumberingSettingsRaw raw,
        ILogger logger)
    {
        (NumberingLogBlock block, string note, _) = NumberingLogFiles.LastBlock(ModelFolder(model, logger));
        return NumberingSettingsView.Build(raw, block, true, note);
    }

    /// <summary>
    /// The numbering situation per position-number series (part or assembly prefix): how many numbers each uses and
    /// which are missing between its lowest and highest. A read of the current PART_POS / ASSEMBLY_POS marks, no
    /// change to the model.
    /// </summary>
    public static NumberingSeriesResultDto Series(Tekla.Structures.Model.Model model)
    {
        (List<MarkEntry> entries, string failureNote) = ReadMarks(model);
        // A failed read returns zero counts, an empty row list and the failure note, not an
        // exception.
        if (entries == null)
        {
            return new NumberingSeriesResultDto(
                "series", 0, 0, Array.Empty<NumberingSeriesRowDto>(), null, null,
                "The marks could not be read; no series listed.", failureNote);
        }

        List<NumberingSeriesRowDto> rows = NumberingMarks.Series(entries);
        IReadOnlyList<NumberingSeriesOverlapDto> overlaps = NumberingMarks.Overlaps(entries);
        IReadOnlyList<NumberingSeriesGapDto> lateStarts = NumberingMarks.LateStarts(entries);
        // Objects are counted by (Id, Kind) pairs, so a part and an assembly with the same ID
        // count twice, and repeated entries count once.
        int objects = entries.Select(m => (m.Id, m.Kind)).Distinct().Count();
        bool? upToDate = UpToDate();
        string text =
            $"{rows.Count} series over {objects} parts and assemblies: " +
            $"{rows.Count(r => r.Missing > 0)} with unused numbers, " +
            $"{rows.Count(r => r.StartsLate)} starting above their start number, {overlaps.Count} overlap(s).";
        // The warning is added only when the up-to-date state reads false; an unreadable state
        // adds nothing.
        text += upToDate.HasValue && !upToDate.Value
            ? " Numbering is NOT up to date: marks ending (?) may still change at the next run."
            : string.Empty;
        return new NumberingSeriesResultDto(
            "series", objects, rows.Count, rows, overlaps.Count == 0 ? null : overlaps,
            lateStarts.Count == 0 ? null : lateStarts, text, failureNote);
    }

    /// <summary>
    /// The model folder plus the <c>ids</c> argument resolved: one GUID (in "D" form) per object the caller named,
    /// mapped to the identifier as given. Identifiers that resolve to nothing are returned with the reason in
    /// <c>UnknownIds</c>.
    /// </summary>
    public static (string ModelFolder, Dictionary<string, string> ResolvedGuids, List<string> UnknownIds) FolderAndGuids(
        Tekla.Structures.Model.Model model, IReadOnlyList<string> identifiers, ILogger logger)
    {
        string folder = ModelFolder(model, logger);
        // A null list gives null for both the map and the unknowns; an empty list gives an empty
        // map and null unknowns.
        if (identifiers == null)
        {
            return (folder, null, null);
        }

        Dictionary<string, string> resolved = new(StringComparer.OrdinalIgnoreCase);
        List<string> unknown = new();
        foreach (string identifier in identifiers)
        {
            // Text that parses as a GUID is taken as it stands, without checking that it exists in
            // the model.
            if (Guid.TryParse(identifier, out Guid guid))
            {
                // Keys are the GUID in "D" form, compared ignoring case, so a later identifier for
                // the same object overwrites the earlier one.
                resolved[guid.ToString("D")] = identifier;
                continue;
            }

            string why;
            // Other identifiers go through Resolve. A null object or Guid.Empty counts as not
            // found, with Resolve's reason when it gave one.
            Guid modelGuid = ModelEditOperations.Resolve(model, identifier, out why)?.Identifier?.GUID ?? Guid.Empty;
            if (modelGuid != Guid.Empty)
            {
                resolved[modelGuid.ToString("D")] = identifier;
            }
            else
            {
                unknown.Add($"{identifier}: {(string.IsNullOrWhiteSpace(why) ? "not found" : why)}");
            }
        }

        return (folder, resolved, unknown.Count == 0 ? null : unknown);
    }

    /// <summary>Whether Tekla reports numbering as up to date; null when it cannot be read.</summary>
    private static bool? UpToDate()
    {
        try
        {
            // Any exception gives null, which the response texts report as "could not be read".
            return Tekla.Structures.Model.Operations.Operation.IsNumberingUpToDateAll();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Best-effort cleanup after a failed or declined run; the error the caller already has matters more.</summary>
    private static void TryReject()
    {
        try
        {
            // Exceptions are swallowed so they cannot replace the error or result the caller is
            // already producing.
            Tekla.Structures.ModelInternal.Operation.RejectNumberingResults();
        }
        catch
        {
        }
    }
}
