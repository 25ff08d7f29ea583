using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;

namespace TeklaMcpServer.Services;

/// <summary>
/// The model's extended properties: phases, user-defined attributes (UDAs), numbering series and the
/// cut parts of objects, read and written for the property tools.
/// </summary>
internal static class PropertyExtOperations
{
    /// <summary>The model's phases by number, each with its name, comment and whether it is the current one.</summary>
    public static PhaseListResultDto ListPhases(Model model)
    {
        var phases = new List<PhaseDto>();
        foreach (Phase phase in model.GetPhases())
        {
            // IsCurrentPhase is an int flag: any nonzero value marks the current phase.
            phases.Add(new PhaseDto(phase.PhaseNumber, phase.PhaseName, phase.PhaseComment, phase.IsCurrentPhase != 0));
        }

        // Sorted by number, so the order GetPhases returns does not matter.
        return new PhaseListResultDto(phases.OrderBy(p => p.Number).ToList());
    }

    /// <summary>The value a cleared int UDA is given: Tekla's no-value number.</summary>
    private const int NoValueInt = int.MinValue;

    /// <summary>The value a cleared double UDA is given: Tekla's no-value number.</summary>
    private const double NoValueDouble = -2147483648.0;

    /// <summary>Parts the cut summary reads at most before it stops (Truncated).</summary>
    private const int MaxSummaryParts = 10_000;

    /// <summary>How long the cut summary reads before it stops (Truncated).</summary>
    private static readonly TimeSpan SummaryBudget = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Plans UDA writes against this model's UDA catalog: the cached view (or a fresh read), a
    /// re-read for a name missing from it, and, when the catalog cannot be read, the reason, so
    /// that only names with an explicit type are written.
    /// </summary>
    public static UdaWritePlan PlanUdaWrites(Model model, IReadOnlyList<UdaWriteRequest> requests, bool allowUndefined, UdaCatalog udaCatalog, ILogger logger)
    {
        UdaCatalogView? view = null;
        string? error = null;
        // A catalog that fails to load is passed on as the error text instead of throwing, so the
        // planner can still accept names that carry an explicit type.
        try { view = UdaCatalogOperations.Ensure(model, udaCatalog, false, logger); }
        catch (Exception ex) { error = ex.Message; }
        // The callback forces a throttled re-read. A failed re-read returns null rather than
        // throwing out of the planner.
        return UdaWritePlanner.Plan(requests, udaCatalog, view, error, allowUndefined, () =>
        {
            try { return UdaCatalogOperations.Ensure(model, udaCatalog, true, logger, throttled: true); }
            catch (Exception) { return null; }
        });
    }

    /// <summary>Plans the four numbering series fields of a part (partPrefix, partStartNumber, assemblyPrefix, assemblyStartNumber).</summary>
    public static void TrackPartNumbering(Part part, NumberingPatch numbering, List<FieldChangeDto> changes, List<Action> applies)
    {
        // Each field is recorded only when asked for and different. Nothing is written until the
        // caller runs the applies.
        TrackString(changes, applies, "partPrefix", part.PartNumber.Prefix, numbering.PartPrefix, v => part.PartNumber.Prefix = v);
        TrackInt(changes, applies, "partStartNumber", part.PartNumber.StartNumber, numbering.PartStartNumber, v => part.PartNumber.StartNumber = v);
        TrackString(changes, applies, "assemblyPrefix", part.AssemblyNumber.Prefix, numbering.AssemblyPrefix, v => part.AssemblyNumber.Prefix = v);
        TrackInt(changes, applies, "assemblyStartNumber", part.AssemblyNumber.StartNumber, numbering.AssemblyStartNumber, v => part.AssemblyNumber.StartNumber = v);
    }

    /// <summary>Records a text change and the action that makes it, only when a value is wanted and differs (ordinal).</summary>
    public static void TrackString(List<FieldChangeDto> changes, List<Action> applies, string field, string before, string? after, Action<string> apply)
    {
        // Null means the field was not asked for. The ordinal compare makes a change of case alone
        // count as a change.
        if (after == null || string.Equals(before, after, StringComparison.Ordinal)) return;
        changes.Add(new FieldChangeDto(field, before, after, null));
        applies.Add(() => apply(after));
    }

    /// <summary>Records a number change and the action that makes it, only when a value is wanted and differs.</summary>
    public static void TrackInt(List<FieldChangeDto> changes, List<Action> applies, string field, int before, int? after, Action<int> apply)
    {
        // A null value was not asked for. An equal value records nothing.
        if (after is not int wanted || before == wanted) return;
        changes.Add(new FieldChangeDto(field, before.ToString(CultureInfo.InvariantCulture), wanted.ToString(CultureInfo.InvariantCulture), null));
        applies.Add(() => apply(wanted));
    }

    /// <summary>The rows with the model id of each row's object attached; a row whose guid has no id stays as it is.</summary>
    public static List<T> WithIds<T>(IReadOnlyList<T> rows, IReadOnlyDictionary<string, int> ids, Func<T, string> guidOf, Func<T, int, T> withId)
        => rows.Select(r => guidOf(r) is { } guid && ids.TryGetValue(guid, out var id) ? withId(r, id) : r).ToList();

    /// <summary>
    /// Sets the phase of each object. The phase must exist (refused before anything changes). Time-boxed
    /// in batches; each row reads the phase back.
    /// </summary>
    public static SetPhaseResultDto SetPhase(Model model, List<string> guids, int phaseNumber, bool dryRun, bool commit, string commitMessage, ILogger logger)
    {
        // The phase is looked up before BeginBulk, so a missing phase throws before any object is
        // resolved or touched.
        var phase = model.GetPhases().Cast<Phase>().FirstOrDefault(p => p.PhaseNumber == phaseNumber)
            ?? throw new ModelEditValidationException($"Phase {phaseNumber} does not exist in this model (obdedor_list_phases lists the phases; obdedor_manage_phases creates one). Nothing was changed.");
        var (list, batch) = ModelEditOperations.BeginBulk(model, "obdedor_set_phase", guids, "set the phase of",
            new[] { phaseNumber.ToString(CultureInfo.InvariantCulture), dryRun ? "dry" : "run" });
        // The macro check runs only when writing, so a dry run goes ahead while a macro runs.
        if (!dryRun) MacroGuard.ThrowIfMacroRunning();
        var results = new List<SetPhaseObjectResultDto>();
        var succeeded = 0;
        var anyChanged = false;
        // i lives outside the loop. After a break it marks where the batch stopped, which gives
        // the rows handled (i - batch.Start) and the rows left (list.Count - i).
        var i = batch.Start;
        for (; i < list.Count; i++)
        {
            if (batch.ShouldStop(i, "objects")) break;
            var obj = ModelEditOperations.Resolve(model, list[i], out var error);
            // An id that does not resolve gives a failed row under the id as given, with no type
            // or phases.
            if (obj == null) { results.Add(new SetPhaseObjectResultDto(list[i], false, error, null, null, null)); continue; }
            var (guid, id) = ModelEditOperations.RowIds(obj, list[i]);
            var type = obj.GetType().Name;
            // Null when the object's phase cannot be read; Text shows it as "(unknown)".
            int? before = PhaseOf(obj)?.PhaseNumber;
            SetPhaseObjectResultDto row;
            // An object already in the phase counts as a success with no write, so it alone never
            // triggers a commit.
            if (before == phaseNumber)
                row = new SetPhaseObjectResultDto(guid, true, $"Already in phase {phaseNumber}; nothing to change.", type, before, before);
            else if (dryRun)
                row = new SetPhaseObjectResultDto(guid, true, $"DRY RUN: would move from phase {Text(before)} to {phaseNumber}.", type, before, phaseNumber);
            else if (!obj.SetPhase(phase))
                row = new SetPhaseObjectResultDto(guid, false, "Tekla rejected the phase change (SetPhase returned false).", type, before, before);
            else
            {
                // The change is marked once Tekla accepts it, even if the read-back then differs,
                // so the commit still covers it.
                anyChanged = true;
                int? after = PhaseOf(obj)?.PhaseNumber;
                logger.LogInformation("MUTATION set phase guid={Guid} {Before} -> {After}.", guid, before, phaseNumber);
                row = after == phaseNumber
                    ? new SetPhaseObjectResultDto(guid, true, $"Moved from phase {Text(before)} to {phaseNumber}.", type, before, after)
                    : new SetPhaseObjectResultDto(guid, false, $"READ-BACK DIFFERS: set phase {phaseNumber}, read {Text(after)}.", type, before, after);
            }
            if (row.Success) succeeded++;
            // The model id is attached here to every row of the if-chain; unresolved rows above
            // carry none.
            results.Add(row with { Id = id });
        }
        // One commit after the loop, covering only the objects handled in this batch.
        var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "set_phase", logger, out var commitError);
        var answer = new SetPhaseResultDto(
            ModelEditValidation.Summarize(i - batch.Start, succeeded, dryRun, commit, committed, anyChanged, commitError, list.Count - i), results)
        { Batch = batch.Finish(i, succeeded, results.Count - succeeded, "object(s)", dryRun) };
        var (page, notListed) = BulkAnswer.Cut("obdedor_set_phase", answer, results, r => r.Success);
        return answer with { Results = page, RowsNotListed = notListed };
    }

    /// <summary>
    /// The UDAs set on each object with their stored type, joined with the model's UDA catalog
    /// (caption, declared type, a note when the two types differ). An unreadable catalog adds only
    /// a note.
    /// </summary>
    public static UserPropertiesResultDto GetUserProperties(Model model, IReadOnlyList<string>? guids, IReadOnlyList<string>? names, UdaCatalog udaCatalog, ILogger logger)
    {
        var (targets, truncated) = ReadTargets(guids);
        UdaCatalogView? view = null;
        string? catalogNote = null;
        // A catalog failure does not fail the read. It only drops captions and declared types and
        // adds the note.
        try { view = UdaCatalogOperations.Ensure(model, udaCatalog, false, logger); }
        catch (Exception ex) { catalogNote = "The UDA catalog could not be read (" + ex.Message + "); captions and declared types are left out."; }
        // Names are trimmed and matched without case; null keeps every UDA set on the object.
        var wanted = names == null ? null : new HashSet<string>(names.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        var objects = new List<UserPropertiesObjectDto>();
        var notFound = new List<string>();
        foreach (var target in targets)
        {
            var obj = ModelEditOperations.Resolve(model, target, out _);
            if (obj == null) { notFound.Add(target); continue; }
            var (guid, id) = ModelEditOperations.RowIds(obj, target);
            try
            {
                var all = new Hashtable();
                obj.GetAllUserProperties(ref all);
                var properties = all.Cast<DictionaryEntry>()
                    .Where(e => wanted == null || wanted.Contains((string)e.Key))
                    .Select(e => Value((string)e.Key, e.Value, view?.Find((string)e.Key)))
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                objects.Add(new UserPropertiesObjectDto(guid, id, obj.GetType().Name, true, null, properties));
            }
            catch (Exception ex)
            {
                // A read failure marks only this object; the others are still read.
                objects.Add(new UserPropertiesObjectDto(guid, id, obj.GetType().Name, false, "The UDAs could not be read: " + ex.Message, Array.Empty<UserPropertyValueDto>()));
            }
        }
        return new UserPropertiesResultDto(objects, notFound, truncated, catalogNote);
    }

    /// <summary>
    /// Writes UDA values on each object after the whole request was planned against the catalog; each
    /// value is read back. Time-boxed in batches.
    /// </summary>
    public static SetUserPropertiesResultDto SetUserProperties(Model model, List<string> guids, IReadOnlyList<UdaWriteRequest> requests, bool allowUndefined, bool dryRun, bool commit, string commitMessage, UdaCatalog udaCatalog, ILogger logger)
    {
        UdaWritePlan plan;
        // Planning errors become validation errors. One that already is a
        // ModelEditValidationException is not wrapped again.
        try { plan = PlanUdaWrites(model, requests, allowUndefined, udaCatalog, logger); }
        catch (ArgumentException ex) when (ex is not ModelEditValidationException) { throw new ModelEditValidationException(ex.Message); }
        // The plan is built before BeginBulk, so a request the catalog refuses fails before any
        // object is resolved.
        var (list, batch) = ModelEditOperations.BeginBulk(model, PropertyExtToolName, guids, "set the UDAs of",
            plan.Properties.Select(p => p.Name + "=" + PartModifyOperations.UdaText(p)).Concat(new[] { dryRun ? "dry" : "run" }));
        if (!dryRun) MacroGuard.ThrowIfMacroRunning();
        var results = new List<SetUserPropertiesObjectResultDto>();
        var succeeded = 0;
        var anyChanged = false;
        var i = batch.Start;
        for (; i < list.Count; i++)
        {
            if (batch.ShouldStop(i, "objects")) break;
            var obj = ModelEditOperations.Resolve(model, list[i], out var error);
            if (obj == null) { results.Add(new SetUserPropertiesObjectResultDto(list[i], false, error, null, Array.Empty<SetUserPropertyResultEntryDto>())); continue; }
            var (guid, id) = ModelEditOperations.RowIds(obj, list[i]);
            var entries = new List<SetUserPropertyResultEntryDto>();
            foreach (var p in plan.Properties)
            {
                // Before and intended values are compared as text in UdaText's form; an unread UDA
                // shows as "(not set)".
                var before = PartModifyOperations.ReadUda(obj, p.Name, p.Type) ?? "(not set)";
                var intended = PartModifyOperations.UdaText(p);
                if (before == intended) { entries.Add(new SetUserPropertyResultEntryDto(p.Name, true, "Already has this value.", before)); continue; }
                if (dryRun) { entries.Add(new SetUserPropertyResultEntryDto(p.Name, true, $"DRY RUN: would set '{intended}'.", before)); continue; }
                // The planned type picks the overload. An int or double entry must carry its
                // value, or .Value throws. Any other type name is treated as a rejected write.
                var written = p.Type switch
                {
                    "string" => obj.SetUserProperty(p.Name, p.StringValue ?? string.Empty),
                    "int" => obj.SetUserProperty(p.Name, p.IntValue!.Value),
                    "double" => obj.SetUserProperty(p.Name, p.DoubleValue!.Value),
                    _ => false,
                };
                if (!written) { entries.Add(new SetUserPropertyResultEntryDto(p.Name, false, "Tekla rejected SetUserProperty.", before)); continue; }
                // Marked as changed once Tekla accepts the write, even if the read-back differs.
                anyChanged = true;
                var read = PartModifyOperations.ReadUda(obj, p.Name, p.Type);
                logger.LogInformation("MUTATION set UDA guid={Guid} {Name}: '{Before}' -> '{After}'.", guid, p.Name, before, intended);
                entries.Add(read == intended
                    ? new SetUserPropertyResultEntryDto(p.Name, true, $"Set to '{intended}'.", before)
                    : new SetUserPropertyResultEntryDto(p.Name, false, $"READ-BACK DIFFERS: set '{intended}', read '{read ?? "(not set)"}'.", before));
            }
            // An object succeeds only when every one of its entries does. With no planned
            // properties, All is true.
            var ok = entries.All(e => e.Success);
            if (ok) succeeded++;
            results.Add(new SetUserPropertiesObjectResultDto(guid, ok, ok ? string.Empty : "Not every UDA was written; see properties.", obj.GetType().Name, entries) { Id = id });
        }
        var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "set_user_properties", logger, out var commitError);
        var answer = new SetUserPropertiesResultDto(
            ModelEditValidation.Summarize(i - batch.Start, succeeded, dryRun, commit, committed, anyChanged, commitError, list.Count - i), results,
            plan.Resolved is { Count: > 0 } ? plan.Resolved : null, plan.Notes is { Count: > 0 } ? plan.Notes : null)
        { Batch = batch.Finish(i, succeeded, results.Count - succeeded, "object(s)", dryRun) };
        var (page, notListed) = BulkAnswer.Cut(PropertyExtToolName, answer, results, r => r.Success);
        return answer with { Results = page, RowsNotListed = notListed };
    }

    /// <summary>
    /// Clears the named UDAs (null: every UDA set) on each object: a text becomes "", a number Tekla's
    /// no-value number; each row keeps the value it held. Clearing every UDA outside a dry run needs
    /// confirm (or the user's yes).
    /// </summary>
    public static ClearUserPropertiesResultDto ClearUserProperties(Model model, List<string> guids, IReadOnlyList<string>? names, bool confirm, bool dryRun, bool commit, string commitMessage, ILogger logger)
    {
        var (list, batch) = ModelEditOperations.BeginBulk(model, PropertyExtToolName, guids, "clear the UDAs of",
            (names ?? new[] { "*" }).Concat(new[] { dryRun ? "dry" : "run" }));
        // Confirmation is needed only for clear-all outside a dry run. A user's yes counts when
        // ConfirmedByUser covers this many objects.
        if (names == null && !confirm && !dryRun && !ConfirmedByUser.Covers("clearAllUdas", list.Count))
            throw new ConfirmRequiredException(
                "clearAll clears EVERY UDA set on " + list.Count + " object(s) and needs confirm=true (ask the user first). Nothing was changed.",
                "clearAllUdas", list.Count, "Clear all UDAs", "Clear EVERY user-defined attribute set on " + list.Count + " object(s)?");
        if (!dryRun) MacroGuard.ThrowIfMacroRunning();
        var wanted = names?.Select(n => n.Trim()).ToList();
        var results = new List<ClearUserPropertiesObjectResultDto>();
        var succeeded = 0;
        var anyChanged = false;
        var i = batch.Start;
        for (; i < list.Count; i++)
        {
            if (batch.ShouldStop(i, "objects")) break;
            var obj = ModelEditOperations.Resolve(model, list[i], out var error);
            if (obj == null) { results.Add(new ClearUserPropertiesObjectResultDto(list[i], false, error, null, 0, Array.Empty<ClearedUserPropertyDto>())); continue; }
            var (guid, id) = ModelEditOperations.RowIds(obj, list[i]);
            var all = new Hashtable();
            obj.GetAllUserProperties(ref all);
            // Keyed without case, so a requested name matches however it is written.
            var set = all.Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);
            var cleared = new List<ClearedUserPropertyDto>();
            var failed = new List<string>();
            // With no names, every UDA set on the object is cleared, in case-insensitive name
            // order.
            foreach (var name in wanted ?? set.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList())
            {
                // A name that is not set, or already holds "" or the no-value number, is skipped,
                // so a second clear is a no-op.
                if (!set.TryGetValue(name, out var value) || IsCleared(value)) continue;
                // The type comes from the stored value. Anything not int or double is cleared as
                // text. Doubles print with at most six decimals.
                var (type, previous, clearedTo) = value switch
                {
                    int n => ("int", n.ToString(CultureInfo.InvariantCulture), NoValueInt.ToString(CultureInfo.InvariantCulture)),
                    double d => ("double", d.ToString("0.######", CultureInfo.InvariantCulture), NoValueDouble.ToString("0.######", CultureInfo.InvariantCulture)),
                    _ => ("string", Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, string.Empty),
                };
                // The stored key keeps Tekla's spelling, so the write uses it rather than the
                // requested casing.
                var key = set.Keys.First(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                // A dry run lists what would be cleared without writing.
                if (!dryRun)
                {
                    var done = type switch
                    {
                        "int" => obj.SetUserProperty(key, NoValueInt),
                        "double" => obj.SetUserProperty(key, NoValueDouble),
                        _ => obj.SetUserProperty(key, string.Empty),
                    };
                    // A rejected write goes to failed and is not listed as cleared.
                    if (!done) { failed.Add(key); continue; }
                    anyChanged = true;
                    logger.LogInformation("MUTATION clear UDA guid={Guid} {Name}: '{Before}' -> '{After}'.", guid, key, previous, clearedTo);
                }
                cleared.Add(new ClearedUserPropertyDto(key, type, previous, clearedTo));
            }
            // An object with nothing to clear still succeeds, with its own message.
            var ok = failed.Count == 0;
            if (ok) succeeded++;
            var message = !ok ? "Tekla rejected SetUserProperty for: " + string.Join(", ", failed) + "."
                : cleared.Count == 0 ? "No UDA to clear: none of them is set."
                : dryRun ? $"DRY RUN: would clear {cleared.Count} UDA(s)." : $"Cleared {cleared.Count} UDA(s).";
            results.Add(new ClearUserPropertiesObjectResultDto(guid, ok, message, obj.GetType().Name, cleared.Count, cleared) { Id = id });
        }
        var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "clear_user_properties", logger, out var commitError);
        var answer = new ClearUserPropertiesResultDto(
            ModelEditValidation.Summarize(i - batch.Start, succeeded, dryRun, commit, committed, anyChanged, commitError, list.Count - i), results,
            results.Sum(r => r.ClearedCount))
        { Batch = batch.Finish(i, succeeded, results.Count - succeeded, "object(s)", dryRun) };
        var (page, notListed) = BulkAnswer.Cut(PropertyExtToolName, answer, results, r => r.Success);
        return answer with { Results = page, RowsNotListed = notListed };
    }

    /// <summary>
    /// Per part or assembly: its cuts by cutter profile, adds, weld preparations, cut planes and
    /// fittings (an assembly per part, and in sum). Stops at 10,000 parts or 60 s (Truncated).
    /// </summary>
    public static CutPartsSummaryResultDto GetCutPartsSummary(Model model, IReadOnlyList<string>? guids)
    {
        var (targets, truncated) = ReadTargets(guids);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var partsRead = 0;
        var objects = new List<CutPartsObjectDto>();
        var notFound = new List<string>();
        var totals = new List<ModelObject>();
        foreach (var target in targets)
        {
            // Checked before each target. Once the part cap or time budget is hit, the remaining
            // targets are dropped and the result is marked truncated.
            if (partsRead >= MaxSummaryParts || clock.Elapsed > SummaryBudget) { truncated = true; break; }
            var obj = ModelEditOperations.Resolve(model, target, out _);
            if (obj == null) { notFound.Add(target); continue; }
            var (guid, id) = ModelEditOperations.RowIds(obj, target);
            var type = obj.GetType().Name;
            if (obj is Part part)
            {
                // Only parts count toward the cap; an assembly counts each member part it reads.
                partsRead++;
                var booleans = Booleans(part);
                totals.AddRange(booleans);
                objects.Add(new CutPartsObjectDto(guid, id, type, true, null, Counts(booleans), null, false));
            }
            else if (obj is Assembly assembly)
            {
                var rows = new List<CutPartsPartDto>();
                var all = new List<ModelObject>();
                var cut = false;
                // Main part first, then secondaries; OfType<Part> drops a null main part and any
                // non-part entries.
                foreach (var member in new[] { assembly.GetMainPart() }.Concat(assembly.GetSecondaries().Cast<object>()).OfType<Part>())
                {
                    // The cap is checked inside an assembly too. cut marks that this assembly's
                    // counts cover only the members read.
                    if (partsRead >= MaxSummaryParts || clock.Elapsed > SummaryBudget) { cut = truncated = true; break; }
                    partsRead++;
                    var booleans = Booleans(member);
                    all.AddRange(booleans);
                    var (memberGuid, memberId) = ModelEditOperations.RowIds(member, member.Identifier.ID.ToString(CultureInfo.InvariantCulture));
                    rows.Add(new CutPartsPartDto(memberGuid, memberId, member.Name ?? string.Empty, Counts(booleans)));
                }
                // A partly read assembly still adds what it read to the totals.
                totals.AddRange(all);
                objects.Add(new CutPartsObjectDto(guid, id, type, true, null, Counts(all), rows, cut));
            }
            else
                objects.Add(new CutPartsObjectDto(guid, id, type, false, $"Object is a {type}: give parts or assemblies.", Counts(new List<ModelObject>()), null, false));
        }
        return new CutPartsSummaryResultDto(objects, Counts(totals), notFound, truncated);
    }

    /// <summary>Position mark, part and assembly numbering series and phase of each object.</summary>
    public static NumberingAndPhaseResultDto GetNumberingAndPhase(Model model, IReadOnlyList<string>? guids)
    {
        var (targets, truncated) = ReadTargets(guids);
        var objects = new List<NumberingAndPhaseObjectDto>();
        var notFound = new List<string>();
        foreach (var target in targets)
        {
            var obj = ModelEditOperations.Resolve(model, target, out _);
            if (obj == null) { notFound.Add(target); continue; }
            var (guid, id) = ModelEditOperations.RowIds(obj, target);
            try
            {
                string mark = string.Empty;
                // Assemblies carry their mark in ASSEMBLY_POS, everything else in PART_POS.
                obj.GetReportProperty(obj is Assembly ? "ASSEMBLY_POS" : "PART_POS", ref mark);
                // An assembly has only an assembly series; other objects have neither.
                var (part, assembly) = obj switch
                {
                    Part p => (Series(p.PartNumber), Series(p.AssemblyNumber)),
                    Assembly a => ((NumberingSeriesDto?)null, Series(a.AssemblyNumber)),
                    _ => (null, null),
                };
                var phase = PhaseOf(obj);
                objects.Add(new NumberingAndPhaseObjectDto(guid, id, obj.GetType().Name, true, null,
                    string.IsNullOrEmpty(mark) ? null : mark, part, assembly, phase?.PhaseNumber, phase?.PhaseName));
            }
            catch (Exception ex)
            {
                objects.Add(new NumberingAndPhaseObjectDto(guid, id, obj.GetType().Name, false, ex.Message, null, null, null, null, null));
            }
        }
        return new NumberingAndPhaseResultDto(objects, notFound, truncated);
    }

    private const string PropertyExtToolName = "obdedor_set_user_properties";

    // The objects a read names: the given ids without repeats, or the Tekla selection cut to the read cap (then truncated).
    private static (List<string> Targets, bool Truncated) ReadTargets(IReadOnlyList<string>? guids)
    {
        // Given ids are trimmed and deduplicated without case. This path never reports truncation.
        if (guids != null) return (guids.Select(g => g.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), false);
        var targets = new List<string>();
        var selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
        while (selected.MoveNext())
        {
            if (selected.Current is not { } obj) continue;
            // Checked before adding, so at most MaxReadGuids are kept. Truncated is reported only
            // when one more object follows; a selection of exactly the cap is not truncated.
            if (targets.Count == PropertyExtValidation.MaxReadGuids) return (targets, true);
            targets.Add(ModelEditOperations.RowIds(obj, obj.Identifier.ID.ToString(CultureInfo.InvariantCulture)).Guid);
        }
        return (targets, false);
    }

    /// <summary>
    /// Null when Tekla cannot give the object's phase.
    /// </summary>
    private static Phase? PhaseOf(ModelObject obj) => obj.GetPhase(out Phase phase) ? phase : null;

    private static string Text(int? phase) => phase?.ToString(CultureInfo.InvariantCulture) ?? "(unknown)";

    private static NumberingSeriesDto? Series(NumberingSeries? series) => series == null ? null : new NumberingSeriesDto(series.Prefix, series.StartNumber);

    // A value that a clear already left: "" or Tekla's no-value number.
    private static bool IsCleared(object value) => value switch
    {
        string s => s.Length == 0,
        int n => n == NoValueInt,
        double d => d == NoValueDouble,
        _ => false,
    };

    // One UDA as it is stored, with the catalog's caption and declared type where the catalog defines it.
    private static UserPropertyValueDto Value(string name, object value, UdaDefinition? definition)
    {
        // An int fills the whole-number field and a double the number field. "R" prints a double
        // so it parses back to the same value.
        var (type, text, number, whole) = value switch
        {
            int n => ("int", n.ToString(CultureInfo.InvariantCulture), (double?)null, (int?)n),
            double d => ("double", d.ToString("R", CultureInfo.InvariantCulture), d, null),
            _ => ("string", Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, null, null),
        };
        var declared = definition?.DataType;
        // The note appears only when the catalog declares a known type that differs from the
        // stored one.
        var note = declared != null && declared != "unknown" && declared != type
            ? $"Stored as {type}, but the catalog declares {declared}: Tekla shows the field empty."
            : null;
        // An empty catalog label is reported as null.
        return new UserPropertyValueDto(name, type, text, number, whole, string.IsNullOrEmpty(definition?.Label) ? null : definition!.Label, declared, note);
    }

    // The booleans (cuts, adds, weld preps), cut planes and fittings that hang on a part.
    private static List<ModelObject> Booleans(Part part)
    {
        var list = new List<ModelObject>();
        var booleans = part.GetBooleans();
        while (booleans.MoveNext()) if (booleans.Current is { } b) list.Add(b);
        return list;
    }

    private static CutPartsCountsDto Counts(List<ModelObject> booleans)
    {
        var cuts = booleans.OfType<BooleanPart>().Where(b => b.Type == BooleanPart.BooleanTypeEnum.BOOLEAN_CUT).ToList();
        // Only cuts are grouped by cutter profile, without case. A cutter with no operative part
        // or profile falls under "(unknown)". Groups are ordered by count descending, then by
        // profile name.
        var profiles = cuts.GroupBy(b => b.OperativePart?.Profile?.ProfileString ?? "(unknown)", StringComparer.OrdinalIgnoreCase)
            .Select(g => new CutPartProfileCountDto(g.Key, g.Count()))
            .OrderByDescending(c => c.Count).ThenBy(c => c.Profile, StringComparer.OrdinalIgnoreCase).ToList();
        return new CutPartsCountsDto(cuts.Count,
            booleans.OfType<BooleanPart>().Count(b => b.Type == BooleanPart.BooleanTypeEnum.BOOLEAN_ADD),
            booleans.OfType<BooleanPart>().Count(b => b.Type == BooleanPart.BooleanTypeEnum.BOOLEAN_WELDPREP),
            booleans.OfType<CutPlane>().Count(), booleans.OfType<Fitting>().Count(), profiles);
    }
}
