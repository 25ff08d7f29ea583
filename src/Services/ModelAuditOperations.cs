/*
 * Audits the parts in scope for common modelling faults and never edits the model or the
 * selection. Run switches to the global plane; RunInGlobalPlane then resolves the scope (whole
 * model, selection or given ids), reads each part once into a PartInfo, and runs each requested
 * check over those records. All progress sits in an AuditRun that holds one CheckState per check.
 * When the time budget runs out, the run is stored under a key built from the model and the
 * arguments, so the next identical call resumes at the saved cursors. The checks share a per-call
 * Context that caches solids, selections and summaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using Model = Tekla.Structures.Model.Model;
using Point = Tekla.Structures.Geometry3d.Point;
using Solid = Tekla.Structures.Model.Solid;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// obdedor_audit_model: one read pass over the parts in scope and a set of checks for
    /// common modelling faults (stale numbering, missing data, short members, duplicate
    /// parts, loose parts, member ends bearing on plate edges, bolt groups through too
    /// few parts, welds that do not touch). Read-only; an audit that runs out of time
    /// is continued by the next call with the same arguments.
    /// </summary>
    internal static class ModelAuditOperations
    {
        /// <summary>
        /// The most parts examined around one member end in PartsNearEnd. An end where another part
        /// turns up after this many is counted as crowded, and a note reports it.
        /// </summary>
        private const int MaxEndCandidates = 40;
        /// <summary>
        /// The most bounding-box lookups RodEndAt makes for rods outside the scope. The counter
        /// lives on the Context, and a new Context is built for every call, so the limit applies
        /// per call.
        /// </summary>
        private const int MaxRodLookups = 500;

        /// <summary>
        /// All model reading happens inside GlobalPlane.Run. ReadEndPart and RodEndAt rethrow
        /// WorkPlaneRestoreException so that their own catch blocks do not swallow a failure from
        /// that wrapper.
        /// </summary>
        public static ModelAuditResultDto Run(Model model, ModelAuditRequest request, ILogger logger)
            => GlobalPlane.Run(model, () => RunInGlobalPlane(model, request, logger));

        private static ModelAuditResultDto RunInGlobalPlane(Model model, ModelAuditRequest request, ILogger logger)
        {
            // Measures this call only. run.ElapsedMs adds the time of each call, so the summary
            // can report both the per-call and the overall time.
            var clock = Stopwatch.StartNew();
            // The item limit is int.MaxValue, so only the time limit ends the work; every loop
            // asks budget.TimedOut before each next item.
            var budget = new ItemTimeBudget(int.MaxValue, TimeSpan.FromSeconds(request.TimeBudgetSeconds));
            // The scope label is "wholeModel", "selection" when no guids were given, or "guids".
            // It goes into the run key, the scope DTO and the log line.
            string source = request.WholeModel ? "wholeModel" : request.Guids == null ? "selection" : "guids";
            List<string> ids;
            if (request.WholeModel)
                ids = null;
            else
            {
                // With no guids, the current selection is read by id, up to 1000000 entries. If
                // that yields null, or guids were given, ResolveGuidsOrSelection resolves them
                // under the same cap. ids stays null only for a whole-model audit.
                var selected = request.Guids == null ? ModelEditOperations.SelectionById(1000000, "audit", "guids") : null;
                ids = selected ?? ModelEditOperations.ResolveGuidsOrSelection(model, request.Guids, 1000000, "audit", "guids", null);
            }

            // an audit kept from an earlier call with the same arguments is continued
            var stamp = ResumableRuns.Take();
            bool? changesModel = ParallelCalls.CurrentCallChangesModel;
            string runKey = null;
            string startedOver = null;
            ResumableRuns.Entry kept = null;
            AuditRun run = null;
            // Resuming needs three things: a known model-changing status for the call, no step
            // deadline in force, and resumable runs switched on. Otherwise runKey stays null, and
            // every call starts a fresh audit that is never stored.
            if (changesModel.HasValue && !StepDeadline.InStep && ResumableRuns.Enabled)
            {
                // A model with no key cannot be matched to a kept run, so runKey stays null and
                // nothing is kept.
                var modelKey = ModelKey.Of(model);
                if (modelKey != null)
                {
                    // The key covers the model, the request, the source and the resolved ids. Any
                    // difference in them gives a different key, and so a fresh audit.
                    runKey = ModelAuditValidation.RunKey(modelKey, request, source, ids);
                    // TryGet can decline a kept entry and say why in startedOver; the summary then
                    // explains that the audit began again. The stored state is an object, so a
                    // foreign type leaves run null.
                    kept = ResumableRuns.TryGet(runKey, changesModel.GetValueOrDefault(), out startedOver);
                    run = kept?.State as AuditRun;
                }
            }
            if (run == null) run = new AuditRun { Source = source, Ids = ids };
            // Counts the calls made on one kept run; a fresh run is call 1.
            int call = kept?.Calls ?? 1;
            var ctx = new Context(model, request, run, budget, logger);
            // The read position at the start of this call, so ContinueText can tell how many parts
            // this call read.
            int readFrom = run.ReadIndex;

            if (!run.PartsRead)
            {
                // The whole model is scanned only on the first call of a run; later calls find
                // ModelParts or Ids already set. EnumeratorIds.Scan returns null when it cannot
                // produce ids, and the code then takes the "snapshot" path that reads every Part
                // object into a list.
                if (request.WholeModel && run.ModelParts == null && run.Ids == null)
                {
                    int[] scanned = EnumeratorIds.Scan(() => model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(Part) }));
                    // IdScanRules.AuditRead picks the read mode from the part count and the
                    // 1000000 cap. With "refuse" the audit stops with a TooManyParts error. With
                    // "byId" the parts are resolved one id at a time, like given guids, which lets
                    // a long read be spread over calls.
                    switch (scanned == null ? "snapshot" : IdScanRules.AuditRead(scanned.Length, 1000000))
                    {
                        case "refuse":
                            throw new ModelEditValidationException(ModelAuditValidation.TooManyParts(scanned.Length));
                        case "byId":
                            run.Ids = IdScanRules.AsTargets(scanned);
                            break;
                        default:
                            run.ModelParts = AllParts(model);
                            break;
                    }
                }
                // Total is the length of whichever list drives the read: the part snapshot or the
                // id list.
                int total = run.Total;
                int readNow = 0;
                while (run.ReadIndex < total)
                {
                    // The budget is tested only after the first part of this call, so every call
                    // reads at least one part and a resumed audit always moves forward.
                    if (readNow > 0 && budget.TimedOut) break;
                    // Reading fills the first 10 percent of the progress bar, updated every 200
                    // parts. For example, 500 of 1000 parts read shows 10 * 500 / 1000 = 5
                    // percent.
                    if (readNow % 200 == 0)
                        ctx.Progress(10 * run.ReadIndex / Math.Max(1, total), Inv($"read {run.ReadIndex} of {total} part(s)"));
                    if (run.ModelParts != null)
                        run.Parts.Add(Read(run.ModelParts[run.ReadIndex]));
                    else
                    {
                        // Each id is resolved against the model. An id that cannot be resolved is
                        // recorded with the reason, and the read moves on without retrying it.
                        string id = run.Ids[run.ReadIndex];
                        var found = ModelEditOperations.Resolve(model, id, out var why);
                        if (found == null)
                            run.NotFound.Add(id + ": " + why);
                        else if (run.SeenIds.Add(found.Identifier.ID))
                        {
                            // Bolt groups and welds given directly are kept for the bolt and weld
                            // checks, which take them before those found on the parts. Any other
                            // object kind is reported in NotFound, together with its type name.
                            if (found is Part part) run.Parts.Add(Read(part));
                            else if (found is BoltGroup bolts) run.GivenBolts.Add(bolts);
                            else if (found is BaseWeld weld) run.GivenWelds.Add(weld);
                            else run.NotFound.Add(id + ": a " + found.GetType().Name + ", which the audit does not check (give its parts instead).");
                        }
                    }
                    // ReadIndex advances for found and unfound ids alike, so a stored run resumes
                    // at the next unread entry.
                    run.ReadIndex++;
                    readNow++;
                }
                // Until every part is read, no check runs in this call or any later one.
                run.PartsRead = run.ReadIndex >= total;
                if (!run.PartsRead)
                    ctx.Warnings.Add(Inv($"The time budget of {request.TimeBudgetSeconds} s ran out while reading the parts: {run.ReadIndex} of {total} were read; ") + "the next call with the same arguments reads on.");
            }

            // Each requested check gets a CheckState that lives as long as the run. BeginCall
            // starts a fresh row list, so each call returns only the rows it found itself.
            foreach (var name in request.Checks)
            {
                if (!run.Checks.TryGetValue(name, out var state))
                    run.Checks[name] = state = new CheckState(name, request.MaxFindingsPerCheck);
                state.Collector.BeginCall();
            }
            var skipped = new List<string>();
            string stoppedAt = null;
            // The weights are sized from whichever count is larger, so the progress estimate holds
            // steady while the read is still going on.
            int scopeParts = Math.Max(run.Parts.Count, run.Total);
            ctx.TotalWeight = request.Checks.Sum(name => AuditWork.Weight(name, scopeParts));
            // Checks finished in earlier calls count as done work, so the progress bar resumes
            // where the last call left it.
            ctx.DoneWeight = request.Checks.Where(name => run.Checks[name].Done).Sum(name => AuditWork.Weight(name, scopeParts));
            ctx.Progress(run.PartsRead ? AuditWork.Percent(ctx.DoneWeight, 0, 0, ctx.TotalWeight) : 10 * run.ReadIndex / Math.Max(1, run.Total),
                Inv($"read {run.Parts.Count} part(s); running {request.Checks.Count} check(s)"));

            // DoneWeight for each check is the sum of the weights of the checks before it in
            // request order, whether or not they ran in this call. For example, with weights 1, 3
            // and 2, the third check's progress starts at 4 of 6.
            double weightBefore = 0;
            foreach (var name in request.Checks)
            {
                var state = run.Checks[name];
                double weight = AuditWork.Weight(name, scopeParts);
                ctx.DoneWeight = weightBefore;
                weightBefore += weight;
                ctx.CheckWeight = weight;
                ctx.SetPhase(0, 1);
                ctx.CheckName = name;
                // A finished check is passed over, but its weight has already been added to
                // weightBefore, so the later checks' percentages stay right.
                if (state.Done) continue;
                ctx.Progress(ctx.PercentAt(0), "check " + name);
                // A check is listed as skipped when the parts are not all read yet or the budget
                // has run out. It keeps its state and runs in a later call.
                if (!run.PartsRead || budget.TimedOut)
                {
                    skipped.Add(name);
                    continue;
                }
                // StartPhase2 reads CallClock to add the time spent in this call to the check's
                // earlier total.
                var checkClock = Stopwatch.StartNew();
                state.CallClock = checkClock;
                bool finished;
                try
                {
                    // Each check returns true when it has gone through its whole scope and false
                    // when time ran out; an unknown name counts as finished and does nothing.
                    switch (name)
                    {
                        case "numbering": finished = CheckNumbering(ctx, state); break;
                        case "missingData": finished = CheckMissingData(ctx, state); break;
                        case "shortMembers": finished = CheckShortMembers(ctx, state); break;
                        case "duplicateParts": finished = CheckDuplicates(ctx, state); break;
                        case "looseParts": finished = CheckLooseParts(ctx, state); break;
                        case "memberEnds": finished = CheckMemberEnds(ctx, state); break;
                        case "boltsThroughOnePart": finished = CheckBolts(ctx, state); break;
                        case "weldsNotTouching": finished = CheckWelds(ctx, state); break;
                        default: finished = true; break;
                    }
                }
                catch (Exception e) when (!(e is ArgumentException))
                {
                    finished = true;
                    state.Collector.Notes.Add("The check failed part way (" + e.GetType().Name + ": " + e.Message + "); its findings are incomplete.");
                    ctx.Warnings.Add(name + " failed: " + e.Message);
                    logger.LogWarning(e, "obdedor_audit_model: check {Check} threw.", name);
                }
                state.Started = true;
                if (finished) state.Done = true;
                else if (stoppedAt == null) stoppedAt = name;
                state.Collector.ElapsedMs += checkClock.ElapsedMilliseconds;
            }

            // Returns null for a check that was not requested in this call or has neither started
            // nor finished, so the DTO leaves that check's slot empty.
            ModelAuditCheckDto CheckDto(string name)
            {
                if (!run.Checks.TryGetValue(name, out var state) || (!state.Started && !state.Done) || !request.Checks.Contains(name))
                    return null;
                // An unfinished check gets a note on its progress, in the check's own unit (parts,
                // members, bolt groups or welds).
                string note = state.Done ? null
                    : Inv($"Not complete: {state.Checked} of {state.Of} {state.Unit} checked so far; the next call with the same arguments continues here.");
                var dto = state.Collector.ToDto(state, note);
                if (name != "boltsThroughOnePart") return dto;
                // The bolt check's DTO also carries the counters of bolt lines settled from the
                // part faces and of those asked of Tekla's Intersect.
                return dto with { BoltLinesFromFaces = run.LinesFromFaces, BoltLinesAskedTekla = run.LinesAskedOfTekla };
            }

            var checks = new ModelAuditChecksDto(CheckDto("numbering"), CheckDto("missingData"), CheckDto("shortMembers"), CheckDto("duplicateParts"),
                CheckDto("looseParts"), CheckDto("memberEnds"), CheckDto("boltsThroughOnePart"), CheckDto("weldsNotTouching"));
            run.ElapsedMs += clock.ElapsedMilliseconds;
            var states = request.Checks.Select(name => run.Checks[name]).ToList();
            // The audit is complete only when every part is read and every requested check is
            // done; truncated is simply the opposite of that.
            bool complete = run.PartsRead && states.All(s => s.Done);
            int findings = states.Sum(s => s.Collector.Count);
            bool truncated = !complete;
            // Both missingData and boltsThroughOnePart count bolt groups. Taking the larger count
            // avoids reporting the same groups twice.
            int boltGroups = BoltGroupsChecked(run.Checks.Values);
            // Welds are counted only once the weld check has reached its second phase, when its
            // unit is "welds"; while it is still collecting, the count is 0.
            int welds = run.Checks.TryGetValue("weldsNotTouching", out var weldState) && weldState.Unit == "welds" ? weldState.Checked : 0;
            string perCheck = string.Join(", ", states.Where(s => s.Started || s.Done).Select(s => $"{s.Name} {s.Collector.Count}"));

            string continueText = null;
            if (!complete)
            {
                (int, int, long, int)? reading = null;
                if (!run.PartsRead)
                    reading = (run.ReadIndex, run.Total, clock.ElapsedMilliseconds, run.ReadIndex - readFrom);
                continueText = ModelAuditValidation.ContinueText(call, request.TimeBudgetSeconds, runKey != null, reading,
                    states.Where(s => !s.Done)
                        .Select(s => new ModelAuditValidation.CheckLeft(s.Name, s.Started, s.Checked, s.Of, s.Unit, s.Collector.ElapsedMs,
                            s.Phase == 2 ? Math.Max(0L, s.Collector.ElapsedMs - s.PhaseStartMs) : -1L, RestMs(s, scopeParts)))
                        .ToList());
                // A new run is stored only once. A kept entry already holds this same AuditRun
                // object, which this call has updated in place.
                if (runKey != null && kept == null)
                    ResumableRuns.Store(runKey, stamp, changesModel.GetValueOrDefault(), run);
            }
            else if (runKey != null)
                ResumableRuns.Remove(runKey);

            string rootGap = ctx.RootGapNote;
            // The summary states the counts and time, findings per check, completeness and how to
            // continue, any restart reason, the weld root-gap note, and that nothing was changed.
            string summary = string.Concat(
                Inv($"Audited {run.Parts.Count} part(s), {boltGroups} bolt group(s) and {welds} weld(s)"),
                call > 1
                    ? Inv($" over {call} calls ({run.ElapsedMs / 1000d:0.0} s in all, {clock.Elapsed.TotalSeconds:0.0} s in this one)")
                    : Inv($" in {clock.Elapsed.TotalSeconds:0.0} s"),
                Inv($": {findings} finding(s)"),
                perCheck.Length > 0 ? " (" + perCheck + ")." : ".",
                complete ? (call > 1 ? " COMPLETE: every check went through the whole scope." : string.Empty) : " INCOMPLETE: " + continueText,
                startedOver != null ? " (A kept audit was not continued, so this one started from the beginning: " + startedOver + ".)" : string.Empty,
                rootGap != null ? " " + rootGap : string.Empty,
                " Nothing in the model or the selection was changed.");

            logger.LogInformation("obdedor_audit_model ({Source}, call {Call}) -> {Parts} parts, {Findings} findings, complete {Complete}, {Ms} ms ({PerCheck}; bolt lines {FromFaces} from faces, {FromTekla} asked of Tekla).",
                source, call, run.Parts.Count, findings, complete, clock.ElapsedMilliseconds,
                string.Join(", ", states.Where(s => s.Started).Select(s => $"{s.Name} {s.Checked}/{s.Of} {s.Collector.ElapsedMs} ms")),
                run.LinesFromFaces, run.LinesAskedOfTekla);
            // A complete audit ends at 100 percent. Otherwise the bar stays at the running check's
            // start, and MonotonicPercent keeps it from moving back.
            ctx.Progress(complete ? 100 : ctx.PercentAt(0), Inv($"{findings} finding(s)"));
            return new ModelAuditResultDto(new ModelAuditScopeDto(run.Parts.Count, source, boltGroups, welds, run.NotFound),
                checks, findings, clock.ElapsedMilliseconds, truncated, stoppedAt, skipped, ctx.Warnings, summary)
            {
                Complete = complete,
                Call = call,
                Continue = continueText,
                StartedOver = startedOver
            };
        }

        /// <summary>
        /// Returns the larger bolt-group count of the checks whose unit is "bolt groups", or 0 when
        /// none has reached that phase.
        /// </summary>
        private static int BoltGroupsChecked(IEnumerable<CheckState> checks)
        {
            int most = 0;
            foreach (var c in checks)
                if (c.Unit == "bolt groups" && c.Checked > most) most = c.Checked;
            return most;
        }

        // the model time a check still has ahead of it, in AuditWork's units
        private static double RestMs(CheckState s, int parts)
        {
            // A check that has not started, or has no known total, is expected to cost its full
            // AuditWork weight.
            if (!s.Started || s.Of <= 0) return AuditWork.Weight(s.Name, parts);
            bool twoPhase = s.Name == "boltsThroughOnePart" || s.Name == "weldsNotTouching";
            // A bolt or weld check still collecting groups projects their number from what it has
            // found so far, three units each. For example, 40 groups found after 100 of 1000 parts
            // gives 40 * 1000 / 100 * 3 = 1200. With no data yet it assumes 0.6 per part.
            if (twoPhase && s.Phase == 1)
            {
                int found = s.Groups?.Count ?? s.Welds?.Count ?? 0;
                return (s.Checked > 0 && found > 0 ? (double)found * parts / s.Checked : parts * 0.6) * 3;
            }
            return 0;
        }

        /// <summary>
        /// Reads every Part in the model into a list inside ModelQueryOperations.WithAutoFetch. The
        /// count is not known in advance, so the TooManyParts error is raised with no number once
        /// the 1000000 cap is reached.
        /// </summary>
        private static List<Part> AllParts(Model model)
            => ModelQueryOperations.WithAutoFetch(() =>
            {
                var parts = new List<Part>();
                var en = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(Part) });
                while (en.MoveNext())
                {
                    if (en.Current is Part part)
                    {
                        if (parts.Count >= 1000000)
                            throw new ModelEditValidationException(ModelAuditValidation.TooManyParts(null));
                        parts.Add(part);
                    }
                }
                return parts;
            });

        /// <summary>
        /// Builds the per-part record once, during the read pass. Profile and material are trimmed
        /// and empty when missing. Beams get copied end points and a straight-line length; contour
        /// plates get copied contour points.
        /// </summary>
        private static PartInfo Read(Part part)
        {
            var info = new PartInfo(part);
            info.Summary = ObjectSummaries.From(part);
            info.Profile = (part.Profile?.ProfileString ?? string.Empty).Trim();
            info.Material = (part.Material?.MaterialString ?? string.Empty).Trim();
            // When geometry cannot be read, Start, End, Length and Contour stay null. The checks
            // that need them (short members, duplicates, loose parts, rod lines) then skip the
            // part.
            try
            {
                if (part is Beam beam)
                {
                    info.Start = new Point(beam.StartPoint);
                    info.End = new Point(beam.EndPoint);
                    info.Length = Distance(info.Start, info.End);
                }
                else if (part is ContourPlate plate)
                    info.Contour = plate.Contour?.ContourPoints?.OfType<Point>().Select(p => new Point(p)).ToList();
            }
            catch
            {
                // geometry that cannot be read leaves the part without it
            }
            // The label and non-steel kind are worked out here once, so later calls reuse them
            // without asking the model again.
            info.Label = Label(part, info.Profile, info.Material);
            info.NonSteel = MaterialKinds.KindOf(info.Material, info.Profile);
            return info;
        }

        /// <summary>
        /// Saves the loop position and the "parts" progress, then reports whether the check must
        /// stop. It never stops at index 0, so a check starting from scratch handles at least one
        /// part per call.
        /// </summary>
        private static bool PartsSpent(Context ctx, CheckState s, int i)
        {
            s.Cursor = i;
            s.OnParts(i, ctx.Parts.Count);
            if (i > 0 && ctx.Budget.TimedOut) return true;
            ctx.Step(i, ctx.Parts.Count, "parts");
            return false;
        }

        /// <summary>
        /// Marks a part loop as finished: the cursor and Checked both equal the part count.
        /// </summary>
        private static void PartsDone(Context ctx, CheckState s)
        {
            s.Cursor = ctx.Parts.Count;
            s.OnParts(ctx.Parts.Count, ctx.Parts.Count);
        }

        // "concrete" or another non-steel kind, or null for steel
        private static string NonSteelKind(PartInfo p)
            => p.NonSteel;

        // numbering is asked of the whole model, whatever the audit's scope
        private static bool CheckNumbering(Context ctx, CheckState s)
        {
            var c = s.Collector;
            s.Unit = "model";
            s.Of = 1;
            s.Checked = 1;
            c.Notes.Add("Asks Tekla about the WHOLE model (Operation.IsNumberingUpToDateAll), whatever the scope.");
            try
            {
                if (!Operation.IsNumberingUpToDateAll())
                    c.Add("Numbering is not up to date: parts were added or changed since the last numbering. Run numbering (obdedor_run_numbering) before creating or updating assembly and single-part drawings.",
                        Array.Empty<ObjectSummaryDto>(), "stale");
            }
            catch (Exception e)
            {
                c.Notes.Add($"Tekla could not say ({e.Message}).");
                ctx.Warnings.Add($"numbering: Operation.IsNumberingUpToDateAll threw: {e.Message}");
            }
            return true;
        }

        /// <summary>
        /// Works in two phases. Phase 1 checks each part's name, solid, class, material and
        /// profile; phase 2 checks the bolt groups against the bolt catalog. A call that times out
        /// returns false, and the next call resumes in the same phase.
        /// </summary>
        private static bool CheckMissingData(Context ctx, CheckState s)
        {
            var c = s.Collector;
            if (!s.Started) c.Notes.Add("Name, material and class empty (or class 0), no solid (geometry Tekla cannot build), and profile or material names that Tekla's catalogs do not know. A profile the catalog does not list can still be valid (a user cross-section, some concrete shapes): check before renaming. Then every bolt group: standard, size or length the open environment's bolt catalog does not have (folded per standard).");
            var profileCache = new Dictionary<string, CatalogCheckResult>(StringComparer.Ordinal);
            var materialCache = new Dictionary<string, CatalogCheckResult>(StringComparer.Ordinal);
            // Whether any catalog lookup was unverified is carried between calls in the
            // "unverified" counter, since the local flag is lost when a call ends.
            bool skipped = s.Counted("unverified") > 0;
            // In phase 2 the loop starts at the part count and does not run, so a resumed call
            // goes straight to the bolt groups.
            for (int i = s.Phase == 1 ? s.Cursor : ctx.Parts.Count; i < ctx.Parts.Count; i++)
            {
                // On timeout the counter goes up by 1 only when a lookup was unverified. It is
                // only ever tested for being above zero.
                if (PartsSpent(ctx, s, i)) { s.Count("unverified", skipped ? 1 : 0); return false; }
                var p = ctx.Parts[i];
                var problems = new List<string>();
                var kinds = new List<string>();
                void Problem(string kind, string text) { kinds.Add(kind); problems.Add(text); }

                if (string.IsNullOrWhiteSpace(p.Part.Name)) Problem("noName", "no name");
                {
                    // The solid is read through the call's cache. Threw tells a solid whose read
                    // or validity test threw apart from one Tekla returned as not valid.
                    var measured = ctx.Solid(p.Part);
                    if (!measured.Valid)
                        Problem("noSolid", measured.Threw ? "no readable solid" : "no solid (Tekla cannot build its geometry: it is not drawn and is missing from IFC and NC)");
                }
                var cls = (p.Part.Class ?? string.Empty).Trim();
                // An empty class and a class of "0" are both reported, with different texts.
                if (cls.Length == 0 || cls == "0") Problem("noClass", cls.Length == 0 ? "no class" : "class 0");

                if (p.Material.Length == 0)
                    Problem("noMaterial", "no material");
                else
                {
                    // Catalog answers are cached per call by exact name, so each distinct material
                    // or profile is looked up once per call.
                    if (!materialCache.TryGetValue(p.Material, out var m)) materialCache[p.Material] = m = TeklaCatalog.CheckMaterial(p.Material);
                    if (m.Status == "not-found") Problem("unknownMaterial", $"material '{p.Material}' is not in the material catalog" + Suggest(m));
                    skipped |= m.Status == "unverified";
                }
                if (p.Profile.Length == 0)
                    Problem("noProfile", "no profile");
                else
                {
                    if (!profileCache.TryGetValue(p.Profile, out var r)) profileCache[p.Profile] = r = TeklaCatalog.CheckProfile(p.Profile);
                    if (r.Status == "not-found") Problem("unknownProfile", $"profile '{p.Profile}' is not in the profile catalog" + Suggest(r));
                    skipped |= r.Status == "unverified";
                }

                // One row per part lists all its problems. The problem kind is the single kind or
                // "several". The pattern is built from the problem texts, so parts with the same
                // set of problems fold together; for example, no name plus no class gives
                // "missing|no name|no class".
                if (problems.Count > 0)
                    c.Add($"{p.Label} has {string.Join(", ", problems)}.", new[] { p.Summary },
                        kinds.Count == 1 ? kinds[0] : "several",
                        pattern: "missing|" + string.Join("|", problems),
                        patternText: "parts with " + string.Join(", ", problems));
            }
            // Entered only on the call that finishes the parts. It switches to phase 2 and resets
            // the cursor, which CheckBoltCatalog then reuses for its own part loop.
            if (s.Phase == 1)
            {
                PartsDone(ctx, s);
                // the bolt groups are the check's second phase
                s.StartPhase2();
                s.Cursor = 0;
            }
            // The bolt phase may also run out of time; the unverified flag is saved again so that
            // the final call can still add its note.
            if (!CheckBoltCatalog(ctx, s)) { s.Count("unverified", skipped ? 1 : 0); return false; }
            if (skipped) c.Notes.Add("Some catalog lookups could not be made, so those names were not checked.");
            return true;
        }

        /// <summary>
        /// Checks every bolt group against the bolt catalog. The index is built once and kept in
        /// the state; the groups are collected, given ones first and then those on the parts in
        /// scope, during the first 60 percent of the check's progress, and then checked one by one.
        /// </summary>
        private static bool CheckBoltCatalog(Context ctx, CheckState s)
        {
            var c = s.Collector;
            // A catalog that could not be read on an earlier call ends the phase at once as
            // finished; its note has already been added.
            if (s.Counted("boltCatalogUnread") > 0) return true;
            if (s.BoltIndex == null)
            {
                var entries = BoltCatalogOperations.TryRead();
                if (entries == null || entries.Count == 0)
                {
                    s.Count("boltCatalogUnread");
                    c.Notes.Add("The bolt catalog could not be read, so the bolt groups' standards, sizes and lengths were not checked.");
                    return true;
                }
                s.BoltIndex = new BoltCatalogIndex(entries);
            }
            var index = s.BoltIndex;
            if (s.Groups == null)
            {
                s.Groups = new List<BoltGroup>();
                foreach (BoltGroup given in ctx.GivenBolts)
                    if (s.Seen.Add(given.Identifier.ID)) s.Groups.Add(given);
            }
            var groups = s.Groups;
            if (!s.Collected)
            {
                ctx.SetPhase(0, .6);
                // s.Cursor was reset to 0 when phase 2 began, so the collection pass walks the
                // parts from the start. s.Seen drops groups found on several parts.
                for (int i = s.Cursor; i < ctx.Parts.Count; i++)
                {
                    if (PartsSpent(ctx, s, i)) { s.Unit = "parts read for their bolt groups"; return false; }
                    foreach (var g in Attached(ctx, ctx.Parts[i]).Bolts)
                        if (s.Seen.Add(g.Identifier.ID)) groups.Add(g);
                }
                s.Cursor = ctx.Parts.Count;
                s.Collected = true;
            }
            s.Unit = "bolt groups";
            s.Of = groups.Count;
            ctx.SetPhase(.6, .4);
            // Cursor2 is the group to resume at. Checked is set before the time test, so an
            // interrupted call reports the groups fully checked.
            for (int i = s.Cursor2; i < groups.Count; i++)
            {
                s.Cursor2 = i;
                s.Checked = i;
                if (i > 0 && ctx.Budget.TimedOut) return false;
                ctx.Step(i, groups.Count, "bolt groups");
                var g = groups[i];
                string std;
                double size;
                // A group whose standard or size cannot be read is counted and skipped, and later
                // mentioned in a note.
                try { std = (g.BoltStandard ?? string.Empty).Trim(); size = g.BoltSize; }
                catch (Exception) { s.Count("boltUnreadable"); continue; }
                double? length = null;
                // The LENGTH report property is asked for only when the standard and size pass
                // with no length given and the standard exists in the index. When the read fails
                // or gives 0, the length check is left out.
                if (index.Check(std, size, null) == null && index.HasStandard(std))
                {
                    // the length is only asked of a standard and size the catalog has
                    double real = 0;
                    try { if (g.GetReportProperty("LENGTH", ref real) && real > 0) length = real; }
                    catch (Exception) { }
                }
                var problem = index.Check(std, size, length);
                if (problem != null)
                {
                    // missing standards and lengths past the catalog are folded into notes
                    if (problem.Kind == "standard") s.Count("missStd|" + problem.Standard);
                    if (problem.Kind == "length")
                        s.Count("lenBeyond|" + problem.Standard + " " + BoltCatalogIndex.Fmt(problem.Size));
                    else c.Add(Inv($"Bolt group {size:0.#} {std} (id {g.Identifier.ID}): {problem.Text}."),
                        new[] { ObjectSummaries.From(g) }, "boltCatalog" + char.ToUpperInvariant(problem.Kind[0]) + problem.Kind.Substring(1),
                        pattern: problem.Pattern, patternText: problem.PatternText);
                }
            }
            s.Checked = groups.Count;

            // The standard names are compared case-insensitively here, but the counter keys are
            // case-sensitive. Two spellings that differ only in case are merged and their counts added.
            var missing = s.Counts.Where(kv => kv.Key.StartsWith("missStd|", StringComparison.Ordinal))
                .GroupBy(kv => kv.Key.Substring("missStd|".Length), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(kv => kv.Value), StringComparer.OrdinalIgnoreCase);
            // For the missing standards, the Tekla environments folder is searched, and the note
            // says where those standards were found.
            if (missing.Count > 0)
            {
                var bin = BoltEnvironmentScan.EnvironmentsFolder(TeklaRuntimeDiagnostics.TeklaBinPath);
                c.Notes.Add(BoltCatalogHint.Note(missing, BoltEnvironmentScan.Find(bin, missing.Keys)));
            }
            if (s.Counted("boltUnreadable") > 0) c.Notes.Add(Inv($"{s.Counted("boltUnreadable")} bolt group(s) were not checked against the bolt catalog: their standard or size could not be read."));
            var lengths = BoltCatalogHint.LengthNote(s.Counts);
            if (lengths != null) c.Notes.Add(lengths);
            return true;
        }

        /// <summary>
        /// Adds up to three catalog suggestions in brackets, or nothing when there are none.
        /// </summary>
        private static string Suggest(CatalogCheckResult r)
            => r.Suggestions.Count == 0 ? string.Empty : " (closest: " + string.Join(", ", r.Suggestions.Take(3)) + ")";

        /// <summary>
        /// Reports Beam objects whose start-to-end distance is under MinMemberLength. Parts with no
        /// readable length are skipped. Under 0.01 mm is "zeroLength"; for example, with a limit of
        /// 50 mm a 12.3 mm beam is "short".
        /// </summary>
        private static bool CheckShortMembers(Context ctx, CheckState s)
        {
            var c = s.Collector;
            if (!s.Started) c.Notes.Add(Inv($"Beams and columns whose reference line (start to end point, offsets not included) is shorter than {ctx.Request.MinMemberLength:0.##} mm. ") + "Polybeams are not checked.");
            for (int i = s.Cursor; i < ctx.Parts.Count; i++)
            {
                if (PartsSpent(ctx, s, i)) return false;
                var p = ctx.Parts[i];
                if (!(p.Part is Beam)) continue;
                if (p.Length is double len && len < ctx.Request.MinMemberLength)
                    c.Add(Inv($"{p.Label} is only {len:0.#} mm long between its reference points (minMemberLength {ctx.Request.MinMemberLength:0.##} mm): ") + "probably a stub left over from an edit.",
                        new[] { p.Summary }, len < .01 ? "zeroLength" : "short", valueMm: len);
            }
            PartsDone(ctx, s);
            return true;
        }

        /// <summary>
        /// Finds pairs of beams with matching end points and pairs of plates with matching
        /// contours. The parts are bucketed by kind, profile and material, and each bucket is
        /// compared pair by pair. Cursor is the bucket index and Cursor2 the index within it.
        /// </summary>
        private static bool CheckDuplicates(Context ctx, CheckState s)
        {
            var c = s.Collector;
            var tol = ctx.Request.DuplicateTolerance;
            if (!s.Started) c.Notes.Add(Inv($"Beams/columns with the same profile and material and both end points within {tol:0.##} mm (either direction), and ") + "contour plates with the same profile, material and contour points (either winding). Only the parts in scope are compared with each other; polybeams and other part kinds are not checked.");
            // the buckets are built from the read pass' per-part data, so a later call
            // resumes without re-reading the parts
            var buckets = new Dictionary<string, List<PartInfo>>(StringComparer.Ordinal);
            foreach (var p in ctx.Parts)
            {
                var kind = p.Part is Beam ? "beam" : p.Part is ContourPlate ? "plate" : null;
                // A beam needs both end points and a plate at least three contour points; other
                // parts and polybeams are never bucketed.
                if (kind == null || (kind == "beam" && (p.Start == null || p.End == null)) || (kind == "plate" && !(p.Contour?.Count >= 3))) continue;
                var key = kind + "\u0001" + p.Profile + "\u0001" + p.Material;
                if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<PartInfo>();
                list.Add(p);
            }
            var groups = buckets.Values.ToList();
            s.Unit = "parts compared";
            // Progress counts parts in buckets, not pairs. covered is the number of parts in the
            // buckets already finished before this call.
            s.Of = groups.Sum(l => l.Count);
            // the parts in the groups already compared
            int covered = groups.Take(Math.Min(s.Cursor, groups.Count)).Sum(l => l.Count);
            for (int h = s.Cursor; h < groups.Count; h++)
            {
                var list = groups[h];
                // Only the bucket being resumed starts at the saved Cursor2; the buckets after it
                // start at 0.
                for (int i = h == s.Cursor ? s.Cursor2 : 0; i < list.Count; i++)
                {
                    // For example, with buckets of 3 and 5 parts, resuming at bucket 1 index 2
                    // gives Checked = 3 + 2 = 5 of 8.
                    s.Checked = covered + i;
                    if (s.Checked > 0 && ctx.Budget.TimedOut) { s.Cursor = h; s.Cursor2 = i; return false; }
                    // Each unordered pair is compared once: a bucket of n parts costs n(n-1)/2
                    // tests. One part modelled three times is therefore reported as three pairs.
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        var a = list[i]; var b = list[j];
                        // Both parts share a bucket, so testing a alone tells whether the pair are
                        // beams or plates.
                        bool dup = a.Part is Beam ? SameLine(a.Start, a.End, b.Start, b.End, tol) : SameContour(a.Contour, b.Contour, tol);
                        if (dup)
                            c.Add($"{a.Label} and {b.Label} are modelled twice in the same place (same profile, material and {(a.Part is Beam ? "end points" : "contour")}" + Inv($" within {tol:0.##} mm): delete one of them."),
                                new[] { a.Summary, b.Summary }, a.Part is Beam ? "sameLine" : "sameContour");
                    }
                }
                covered += list.Count;
            }
            // The cursors are moved past every bucket, so a later call on a finished check would
            // not compare again.
            s.Cursor = groups.Count;
            s.Cursor2 = 0;
            s.Checked = s.Of;
            return true;
        }

        /// <summary>
        /// Converts the Tekla points to Vec3 and leaves the comparison, in either direction, to
        /// DuplicatePartTest.
        /// </summary>
        private static bool SameLine(Point s1, Point e1, Point s2, Point e2, double tol)
            => DuplicatePartTest.SameLine(ToVec(s1), ToVec(e1), ToVec(s2), ToVec(e2), tol);

        private static bool SameContour(List<Point> a, List<Point> b, double tol)
            => DuplicatePartTest.SameContour(a.Select(ToVec).ToList(), b.Select(ToVec).ToList(), tol);

        private static Vec3 ToVec(Point p) => new Vec3(p.X, p.Y, p.Z);

        // a part alone in its assembly with no bolt group and no weld; long beams,
        // polybeams, concrete and non-steel parts are left out
        private static bool CheckLooseParts(Context ctx, CheckState s)
        {
            var c = s.Collector;
            if (!s.Started) c.Notes.Add(Inv($"A part that is the only part of its assembly and has no bolt group and no weld. Beams, columns and polybeams longer than {ctx.Request.MinMemberLength:0.##} mm ") + "are standalone members, not loose parts, and are skipped; so are concrete (a slab or footing is a cast unit of its own) and non-steel parts (insulation, timber, glass, cladding panels: the structure read's material rule).");
            // A set handed to ModelEditOperations.AttachedTo on every part in this call.
            var inMembers = new HashSet<int>();

            // when a bolt or weld check runs too, the attachments are read first
            bool wantsAttach = ctx.Request.Checks.Contains("boltsThroughOnePart") || ctx.Request.Checks.Contains("weldsNotTouching");
            for (int i = s.Cursor; i < ctx.Parts.Count; i++)
            {
                if (PartsSpent(ctx, s, i)) return false;
                var p = ctx.Parts[i];
                if (p.Part is PolyBeam) continue;
                // A beam with no readable length counts as long (double.MaxValue) and is skipped
                // along with the real standalone members.
                if (p.Part is Beam && (p.Length ?? double.MaxValue) > ctx.Request.MinMemberLength) continue;  // a standalone long member
                if (NonSteelKind(p) != null) { s.Count("nonSteel"); continue; }
                if (wantsAttach)
                {
                    var att = Attached(ctx, p);
                    if (att.Bolts.Count > 0 || att.Welds.Count > 0) continue;
                }
                Assembly assembly;
                // An assembly that cannot be read counts as no assembly, so the part is still
                // tested for bolts and welds.
                try { assembly = p.Part.GetAssembly(); } catch { assembly = null; }
                if (assembly != null && !AloneInAssembly(p, assembly)) continue;
                var (bolts, welds) = Attached(ctx, p);
                if (bolts.Count > 0 || welds.Count > 0) continue;
                // Groups whatever else AttachedTo reports by its type name into phrases such as "2
                // Xs", so the finding says what the part does carry.
                var others = ModelEditOperations.AttachedTo(p.Part, inMembers, ctx.Logger)
                    .GroupBy(a => a.Item2)
                    .Select(g => $"{g.Count()} {g.Key}{(g.Count() == 1 ? string.Empty : "s")}")
                    .ToList();
                // The assembly mark from ASSEMBLY_POS names the assembly; when it is blank the
                // assembly id is used instead.
                var mark = ReportString(p.Part, "ASSEMBLY_POS");
                string was = assembly == null ? "belongs to no assembly"
                    : "is alone in assembly " + (string.IsNullOrWhiteSpace(mark) ? Inv($"id {assembly.Identifier.ID}") : mark);
                string attached = others.Count == 0 ? "nothing else is attached to it either" : "it only has " + string.Join(", ", others);
                // The pattern joins part type, profile and material, so many loose parts of the
                // same kind fold into one pattern row.
                c.Add(p.Label + " " + was + " and has no bolts or welds (" + attached + "): weld or bolt it to its member, or delete it.",
                    new[] { p.Summary }, p.Part is Beam ? "looseShortMember" : "loosePart",
                    pattern: "loose|" + p.Part.GetType().Name + "|" + p.Profile + "|" + p.Material,
                    patternText: "loose " + p.Profile + " " + p.Material + " parts (alone in their assembly, no bolts or welds)");
            }
            PartsDone(ctx, s);
            if (s.Counted("nonSteel") > 0) c.Notes.Add($"{s.Counted("nonSteel")} concrete or non-steel part(s) were left out.");
            return true;
        }

        /// <summary>
        /// A part is alone when it is the assembly's main part (or there is no main part), the
        /// assembly has no secondaries or subassemblies, and it has no parent other than itself.
        /// Any exception returns false, so the part is not reported.
        /// </summary>
        private static bool AloneInAssembly(PartInfo p, Assembly assembly)
        {
            try
            {
                var main = assembly.GetMainPart();
                if (main != null && main.Identifier.ID != p.Id) return false;
                if ((assembly.GetSecondaries()?.Count ?? 0) > 0 || (assembly.GetSubAssemblies()?.Count ?? 0) > 0) return false;
                var parent = assembly.GetAssembly();
                return parent == null || parent.Identifier.ID == assembly.Identifier.ID;
            }
            catch
            {
                return false;
            }
        }

        private static bool CheckMemberEnds(Context ctx, CheckState s)
        {
            var c = s.Collector;
            // The check finds beam and column ends that bear only on plate edges. Ends that are
            // free, or that bear on a flat plate or on another member, are not reported.
            if (!s.Started) c.Notes.Add("For each beam and column end (as built), the parts within 1 mm of the end face: a plate lying flat on it (end, base or cap plate) or another member supports it; a part reaching more than 2 mm past the end face into the member (a slotted fin, a gusset beside a column) is ignored; a plate standing square to the end face and touching it only with its edge is edge-on. Reported: an end with an edge-on plate and nothing bearing on it. Free ends are not reported. Polybeams, plate profiles, panels, footings and concrete members are not checked; parts are measured by their oriented boxes, so a heavily cut plate can be misjudged.");
            // the parts near the member ends are measured once per part
            var measured = new Dictionary<int, EndPart>();
            // The number of eligible members is counted once and kept in Counts, so the progress
            // total stays the same across calls.
            if (!s.Counts.ContainsKey("eligible")) s.Counts["eligible"] = ctx.Parts.Count(q => IsEndMember(q) && NonSteelKind(q) == null);
            // Progress for this check is shown in members visited out of eligible members, not in
            // parts.
            void InMembers() { s.Unit = "members"; s.Checked = s.Counted("visited"); s.Of = s.Counted("eligible"); }
            for (int i = s.Cursor; i < ctx.Parts.Count; i++)
            {
                if (PartsSpent(ctx, s, i)) { InMembers(); return false; }
                InMembers();
                var p = ctx.Parts[i];
                if (!IsEndMember(p)) continue;
                var member = (Beam)p.Part;
                var diverted = NonSteelKind(p);
                if (diverted != null) { s.Count(diverted == "concrete" ? "concrete" : "nonSteel"); continue; }
                s.Count("visited");
                // The member's box and solid are both needed. When either is missing the member is
                // counted as unmeasured and skipped.
                var memberBox = SolidProbe.OrientedBox(ctx.Model, member, Solid.SolidCreationTypeEnum.PLANECUTTED);
                var memberSolid = ctx.Solid(member);
                if (memberBox == null || memberSolid.Solid == null) { s.Count("unmeasured"); continue; }
                var len = memberBox.Lengths;
                // a degenerate box or a thin plate-like section is not a member end
                var lateral = new[] { Math.Abs(len.Y), Math.Abs(len.Z) }.OrderBy(v => v).ToArray();
                // The box must be at least 1 mm long, and its smaller cross dimension must exceed
                // one eighth of the larger. For example, a 200 by 20 section is skipped (20 ≤ 25)
                // while 200 by 100 is checked.
                if (Math.Abs(len.X) < 1 || lateral[0] <= lateral[1] / 8) continue;
                s.Count("members");
                // which of the box's ends is the member's end point
                Point s0 = p.Start, e0 = p.End;
                // This tells whether the member's end point lies toward the box's +X end, so the
                // finding can name each end as "start" or "end". With no end points it takes +X as
                // the end.
                bool endIsMax = s0 == null || e0 == null || (SolidProbe.ToVec3(e0) - SolidProbe.ToVec3(s0)).Dot(memberBox.AxisX) >= 0;
                // Both box ends are tested, the min end first; each counts towards "ends".
                foreach (var atMax in new[] { false, true })
                {
                    s.Count("ends");
                    var end = EndFrame(memberBox, memberSolid, atMax);
                    var onEnd = PartsNearEnd(ctx, member.Identifier.ID, end, measured, out var crowded);
                    if (crowded) s.Count("crowded");
                    var contacts = new List<MemberEndContact>();
                    var byId = new Dictionary<int, EndPart>();
                    foreach (var q in onEnd)
                    {
                        if (q.NonSteel) { s.Count("nonSteelNear"); continue; }
                        // MeasureCandidate decides from the oriented boxes how the part sits
                        // against the end face; parts judged not near the end are dropped.
                        var situation = MemberEndGeometry.MeasureCandidate(end, q.Box, q.IsPlatePart);
                        if (!situation.NearEnd) continue;
                        var contact = new MemberEndContact(q.Part.Identifier.ID, situation.Kind, situation.Direction, situation.DepthIntoMember);
                        // an edge-on plate counts only where its edge really touches the member
                        if (MemberEndClassifier.Classify(end.Axis, end.Outward, contact).Class == MemberEndContactClass.EdgeOn
                            && !EdgeTouches(ctx, end, memberSolid, q)) continue;
                        contacts.Add(contact);
                        byId[contact.Id] = q;
                    }
                    // MemberEndClassifier.Decide flags an end with an edge-on contact and nothing
                    // bearing on it; byId maps the edge-on contacts back to their parts.
                    var decision = MemberEndClassifier.Decide(end.Axis, end.Outward, contacts);
                    if (!decision.Flagged) continue;
                    var edgeBy = decision.EdgeOn.Select(e => byId[e.Contact.Id].Part).ToList();
                    var whence = atMax == endIsMax ? "end" : "start";
                    var plane = end.PlanePoint;
                    // An end counts as vertical when its axis has a Z component of at least 0.7 in
                    // size. A downward axis gives a "bottom" end and "base plate" wording;
                    // otherwise "top" and "end plate".
                    bool vertical = Math.Abs(end.Axis.Z) >= 0.7;
                    var site = vertical ? (end.Axis.Z < 0 ? "bottom" : "top") + " end (its " + whence + ")" : whence + " end";
                    var where = vertical ? Inv($"z={plane.Z:0.#} {P(SolidProbe.ToPoint(plane))}") : P(SolidProbe.ToPoint(plane));
                    var plateKind = vertical && end.Axis.Z < 0 ? "base plate" : "end plate";
                    var plateProfiles = edgeBy.Select(q => (q.Profile?.ProfileString ?? string.Empty).Trim()).Distinct().ToList();
                    // The pattern joins the member profile with the sorted, distinct plate
                    // profiles, so the same detail repeated across the model folds into one row.
                    c.Add(p.Label + " " + site + " at " + where + " bears only on the EDGES of plate" + (edgeBy.Count == 1 ? string.Empty : "s") + " " + string.Join(", ", edgeBy.Select(PartLabel)) + ": a member normally runs on to its " + plateKind + " or bears on a plate lying flat across its end. If this came from a section view, the member may be hidden behind those plates (exported views often omit hidden lines); check the detail.",
                        new[] { p.Summary }.Concat(edgeBy.Select(q => ObjectSummaries.From(q))), "bearsOnPlateEdges", end: whence, at: plane.ToPoint(),
                        pattern: "bearsOnPlateEdges|" + p.Profile + "|" + string.Join(",", plateProfiles.OrderBy(x => x, StringComparer.Ordinal)),
                        patternText: p.Profile + " members whose end bears only on the edges of " + string.Join(", ", plateProfiles) + " plates");
                }
            }
            PartsDone(ctx, s);
            InMembers();
            // The notes give counts from the whole run, since Counts lives in the CheckState
            // across calls.
            c.Notes.Add($"{s.Counted("ends")} end(s) of {s.Counted("members")} member(s) checked.");
            if (s.Counted("concrete") > 0) c.Notes.Add($"{s.Counted("concrete")} concrete beam(s)/column(s) were left out (a concrete member resting on a slab or footing is not a steel end).");
            if (s.Counted("nonSteel") > 0) c.Notes.Add($"{s.Counted("nonSteel")} non-steel beam(s)/column(s) (insulation, timber, glass, cladding material) were left out.");
            if (s.Counted("nonSteelNear") > 0) c.Notes.Add($"{s.Counted("nonSteelNear")} time(s) a non-steel part at a member end (an insulation or cladding panel, concrete) was not taken as a plate it bears on.");
            if (s.Counted("unmeasured") > 0) c.Notes.Add($"{s.Counted("unmeasured")} beam(s)/column(s) were not checked: their solid could not be read.");
            if (s.Counted("crowded") > 0) c.Notes.Add($"{s.Counted("crowded")} end(s) had more than {MaxEndCandidates} parts nearby; only the first {MaxEndCandidates} were examined.");
            return true;
        }

        // a beam or a column (not a panel or footing) whose profile is not a plate profile
        private static bool IsEndMember(PartInfo p)
            => p.Part is Beam b && (b.Type == Beam.BeamTypeEnum.BEAM || b.Type == Beam.BeamTypeEnum.COLUMN)
                && !ConnectionSiteCheck.IsPlateProfile(p.Profile);

        // a member end's frame: the end plane fitted to where lines along the member
        // leave its solid, or the box's end face where none is found
        private static MemberEndFrame EndFrame(OrientedBoxResult box, PartSolid solid, bool atMax)
        {
            // Spreads the sample lines over the end face: three positions 1 mm inside each edge
            // and at the middle when the side is over 2 mm, otherwise one at the middle. That
            // gives up to 3 by 3 lines.
            static IEnumerable<double> Span(double min, double max)
                => max - min > 2 ? new[] { min + 1, (min + max) / 2, max - 1 } : new[] { (min + max) / 2 };

            var axisOut = atMax ? box.AxisX : -box.AxisX;
            double local = atMax ? box.LocalMax.X : box.LocalMin.X;
            double outwardSign = atMax ? 1 : -1;
            double yMin = box.LocalMin.Y, yMax = box.LocalMax.Y, zMin = box.LocalMin.Z, zMax = box.LocalMax.Z;
            double cy = (yMin + yMax) / 2, cz = (zMin + zMax) / 2;
            // Lines start 5 mm outside the end face and run reach + 5 mm inward. For example, a
            // 6000 mm member with a 300 by 150 box gives reach = min(3000, max(300, 600)) = 600.
            double reach = Math.Min(Math.Abs(box.Lengths.X) / 2, Math.Max(300, 2 * Math.Max(yMax - yMin, zMax - zMin)));
            var crossings = new List<Vec3>();
            foreach (var y in Span(yMin, yMax))
                foreach (var z in Span(zMin, zMax))
                {
                    var outside = box.ToGlobal(new Vec3(local + outwardSign * 5, y, z));
                    var inside = outside - axisOut * (reach + 5);
                    var hits = Hits(solid, SolidProbe.ToPoint(outside), SolidProbe.ToPoint(inside));
                    if (hits != null && hits.Count > 0)
                        crossings.Add(hits.Select(h => SolidProbe.ToVec3(h)).OrderByDescending(h => h.Dot(axisOut)).First());
                }
            var centre = box.ToGlobal(new Vec3(local, cy, cz));
            var fitted = MemberEndGeometry.FitEndPlane(crossings, axisOut, box.AxisY, box.AxisZ);
            Vec3 planePoint, normal;
            // A fitted plane is moved onto the member's centre line. Without one, the box's
            // end-face centre and the member axis are used.
            if (fitted.HasValue)
            {
                var (point, fittedNormal) = fitted.Value;
                planePoint = MemberEndGeometry.OnCentreLine(centre, axisOut, point, fittedNormal);
                normal = fittedNormal;
            }
            else
            {
                planePoint = centre;
                normal = axisOut;
            }
            // The frame carries the face extents relative to the face centre, which PartsNearEnd
            // uses to find the face corners.
            return new MemberEndFrame(planePoint, normal, axisOut, box.AxisY, box.AxisZ, yMin - cy, yMax - cy, zMin - cz, zMax - cz);
        }

        // the parts in a thin slab around the end face, at most MaxEndCandidates of them
        private static List<EndPart> PartsNearEnd(Context ctx, int memberId, MemberEndFrame end, Dictionary<int, EndPart> cache, out bool crowded)
        {
            // Builds a model bounding box around the end face: its four corners, projected onto
            // the end plane, 3 mm each side of the plane, with a further 3 mm margin.
            crowded = false;
            var corners = new List<Vec3>();
            foreach (var up in new[] { end.UpMin, end.UpMax })
                foreach (var side in new[] { end.SideMin, end.SideMax })
                {
                    var corner = MemberEndGeometry.OnCentreLine(end.PlanePoint + end.Up * up + end.Side * side, end.Axis, end.PlanePoint, end.Outward);
                    corners.Add(corner + end.Outward * 3);
                    corners.Add(corner - end.Outward * 3);
                }
            var boxMin = new Point(corners.Min(q => q.X) - 3, corners.Min(q => q.Y) - 3, corners.Min(q => q.Z) - 3);
            var boxMax = new Point(corners.Max(q => q.X) + 3, corners.Max(q => q.Y) + 3, corners.Max(q => q.Z) + 3);
            var found = new List<EndPart>();
            // The member itself is placed in seen first, so it is never taken as a part at its own
            // end.
            var seen = new HashSet<int> { memberId };
            var en = ctx.Model.GetModelObjectSelector().GetObjectsByBoundingBox(boxMin, boxMax);
            while (en.MoveNext())
            {
                if (!(en.Current is Part part) || !seen.Add(part.Identifier.ID)) continue;
                // The limit is checked before adding, so crowded is set only when a part beyond
                // the first MaxEndCandidates actually turns up.
                if (found.Count >= MaxEndCandidates)
                {
                    crowded = true;
                    break;
                }
                // Measurements are cached per call by part id, null results included, so a part
                // shared by several ends is measured once.
                if (!cache.TryGetValue(part.Identifier.ID, out var endPart))
                    cache[part.Identifier.ID] = endPart = ReadEndPart(ctx, part);
                // A steel part with no box is dropped; a non-steel part is kept without a box so
                // the caller can count it.
                if (endPart != null && (endPart.Box != null || endPart.NonSteel)) found.Add(endPart);
            }
            return found;
        }

        private static EndPart ReadEndPart(Context ctx, Part part)
        {
            try
            {
                // Parts of this class are ignored at member ends.
                if (string.Equals(part.Class, "BlOpCl", StringComparison.Ordinal)) return null;
                var profile = (part.Profile?.ProfileString ?? string.Empty).Trim();
                bool isPlate = part is ContourPlate || ConnectionSiteCheck.IsPlateProfile(profile);
                // Non-steel parts are returned without a box; the caller counts them and does not
                // measure them.
                if (MaterialKinds.IsNonSteel((part.Material?.MaterialString ?? string.Empty).Trim(), profile))
                    return new EndPart(part, null, isPlate, true);
                OrientedBoxResult box = null;
                if (part is ContourPlate plate)
                {
                    // a contour plate is measured in the plane of its contour
                    var outline = plate.Contour?.ContourPoints?.OfType<Point>().Select(q => SolidProbe.ToVec3(q)).ToList();
                    if (outline != null && outline.Count >= 3)
                    {
                        // The box is aligned with the plate: Newell's normal of the outline, the
                        // first edge with more than 1 mm in the plate's plane as one axis, and
                        // normal × along as the other.
                        var normal = SectionGeometry.Newell(outline).Normalized();
                        var edge = outline.Skip(1).Select(q => q - outline[0]).FirstOrDefault(e => (e - normal * e.Dot(normal)).Length > 1);
                        // A normal shorter than 0.5 after normalising means a degenerate outline;
                        // the default oriented box is used instead.
                        if (normal.Length > 0.5 && edge.Length > 1)
                        {
                            var along = (edge - normal * edge.Dot(normal)).Normalized();
                            box = SolidProbe.OrientedBox(ctx.Model, part, Solid.SolidCreationTypeEnum.PLANECUTTED, outline[0], along, normal.Cross(along));
                        }
                    }
                }
                if (box == null)
                    box = SolidProbe.OrientedBox(ctx.Model, part, Solid.SolidCreationTypeEnum.PLANECUTTED);
                return new EndPart(part, box, isPlate, false);
            }
            catch (WorkPlaneRestoreException)
            {
                throw;
            }
            catch (Exception e)
            {
                ctx.Logger.LogDebug(e, "obdedor_audit_model: memberEnds could not measure part {Id}.", part.Identifier.ID);
                return null;
            }
        }

        // whether an edge-on plate's edge actually meets the member's end face
        private static bool EdgeTouches(Context ctx, MemberEndFrame end, PartSolid memberSolid, EndPart plate)
        {
            var solid = ctx.Solid(plate.Part);
            if (solid.Solid == null) return false;
            var outward = end.Outward;
            foreach (var g in MemberEndGeometry.EdgeSamples(end, plate.Box, 9))
            {
                var insideMember = Hits(memberSolid, SolidProbe.ToPoint(g + outward * 2), SolidProbe.ToPoint(g - outward * 3));
                if (insideMember == null || insideMember.Count == 0) continue;
                var insidePlate = Hits(solid, SolidProbe.ToPoint(g - outward * 2), SolidProbe.ToPoint(g + outward * 3));
                if (insidePlate != null && insidePlate.Count > 0
                    && MemberEndGeometry.IsEdgeContact(
                        insideMember.Select(h => end.S(SolidProbe.ToVec3(h))),
                        insidePlate.Select(h => end.S(SolidProbe.ToVec3(h)))))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Works in two phases: it collects the bolt groups, given ones first and then those on the
        /// parts in scope, and then casts a line along the bolt axis through every bolt into each
        /// listed part. It reports groups that join fewer than two parts and listed parts that
        /// bolts miss.
        /// </summary>
        private static bool CheckBolts(Context ctx, CheckState s)
        {
            var c = s.Collector;
            if (!s.Started)
                c.Notes.Add("For every bolt group attached to the parts in scope: a line along the bolt axis through each bolt is intersected with each part the group lists (the check every bolt insert runs). Reported: fewer than two parts passed through, or a listed part that some or all bolts miss. The bolt axis of an existing group is derived from the bolt positions (or the bolted plate for a single row), as obdedor_get_bolt_groups does; a group whose axis cannot be derived is not checked.");

            // the given bolt groups first, then those attached to the parts in scope
            if (s.Groups == null)
            {
                s.Groups = new List<BoltGroup>();
                foreach (BoltGroup g in ctx.GivenBolts)
                    if (s.Seen.Add(g.Identifier.ID)) s.Groups.Add(g);
            }
            var groups = s.Groups;
            if (!s.Collected)
            {
                ctx.SetPhase(0, .6);
                for (int i = s.Cursor; i < ctx.Parts.Count; i++)
                {
                    if (PartsSpent(ctx, s, i)) { s.Unit = "parts read for their bolt groups"; return false; }
                    foreach (var g in Attached(ctx, ctx.Parts[i]).Bolts)
                        if (s.Seen.Add(g.Identifier.ID)) groups.Add(g);
                }
                s.Cursor = ctx.Parts.Count;
                s.Collected = true;
            }
            s.Unit = "bolt groups";
            s.Of = groups.Count;
            // StartPhase2 returns at once if the phase is already 2, so calling it on each resumed
            // call keeps the first phase-start time.
            s.StartPhase2();
            ctx.SetPhase(.6, .4);
            for (int i = s.Cursor2; i < groups.Count; i++)
            {
                s.Cursor2 = i;
                s.Checked = i;
                if (i > 0 && ctx.Budget.TimedOut) return false;
                var listed = groups[i];
                ctx.Step(i, groups.Count, "bolt groups");
                // The group is selected again so its positions are current. freshened says whether
                // its own Select worked and so whether BoltPositions can be trusted.
                var (group, freshened) = Refresh(ctx.Model, listed);
                bool holesOnly;
                // Bolt false means holes only. When it cannot be read, the group is treated as
                // having bolts.
                try { holesOnly = !group.Bolt; }
                catch (Exception) { holesOnly = false; }
                var summary = ObjectSummaries.From(group);
                var head = Inv($"Bolt group {group.BoltSize:0.#} {group.BoltStandard} (id {group.Identifier.ID})");
                var parts = new List<Part>();
                var listedIds = new HashSet<int>();
                // PartsOf may list a part twice, for example as both bolted and bolt-to part;
                // listedIds keeps one of each.
                foreach (var p in PartsOf(ctx, group))
                    if (listedIds.Add(p.Identifier.ID)) parts.Add(p);
                var listing = parts.ConvertAll(ctx.Summary);
                // The two ids also compare equal when neither part can be read, since both sides
                // are then null.
                var samePart = group.PartToBeBolted?.Identifier.ID == group.PartToBoltTo?.Identifier.ID;
                // OneListedPartKind returns null when the group lists at least two distinct parts.
                // Otherwise it returns a case name that OneListedPartCount turns into a silent
                // counter (anchor rods, holes only, rod ends) or leaves to be reported.
                var onePart = ModelAuditValidation.OneListedPartKind(
                    parts.Count, samePart, parts.Count == 1 && parts[0] is ContourPlate, holesOnly);
                if (onePart != null)
                {
                    // a group on the member a rod or small brace ends at may be the rod's fixing
                    var throughRod = ModelAuditValidation.NeedsRodTest(onePart, parts.Count, holesOnly)
                        && RodEndAt(ctx, (freshened ? Positions(group) : null) ?? DetailOperations.ReadPositions(group),
                            group.BoltSize + group.Tolerance, parts[0]);
                    var counted = ModelAuditValidation.OneListedPartCount(onePart, throughRod);
                    if (counted != null) { s.Count(counted); continue; }
                    var what = parts.Count == 0 ? "no part" : "one part, " + PartLabel(parts[0]);
                    var kind = parts.Count == 0 ? "no part" : "one part, " + PartKind(parts[0]);
                    c.Add(head + $" lists only {what}: it bolts nothing together.",
                        new[] { summary }.Concat(listing), "onePartListed",
                        pattern: Inv($"onePartListed|{group.BoltSize:0.#}|{group.BoltStandard}|{kind}"),
                        patternText: Inv($"bolt groups {group.BoltSize:0.#} {group.BoltStandard} listing only {kind}: they bolt nothing together"));
                    continue;
                }
                // The freshly read BoltPositions are used only after a successful Select;
                // otherwise DetailOperations.ReadPositions supplies them.
                var positions = (freshened ? Positions(group) : null) ?? DetailOperations.ReadPositions(group);
                if (positions == null || positions.Count == 0) { s.Count("noPositions"); continue; }
                var points = positions.Select(q => SolidProbe.ToVec3(q)).ToList();
                var distX = new List<double>();
                var distY = new List<double>();
                // Arrays and XY lists supply their spacings to DeriveFrame; other group kinds pass
                // empty lists.
                if (group is BoltArray array)
                {
                    distX = BoltLayoutEditOperations.Distances(array.GetBoltDistXCount(), array.GetBoltDistX);
                    distY = BoltLayoutEditOperations.Distances(array.GetBoltDistYCount(), array.GetBoltDistY);
                }
                else if (group is BoltXYList xyList)
                {
                    distX = BoltLayoutEditOperations.Distances(xyList.GetBoltDistXCount(), xyList.GetBoltDistX);
                    distY = BoltLayoutEditOperations.Distances(xyList.GetBoltDistYCount(), xyList.GetBoltDistY);
                }
                BoltFrame frame;
                try
                {
                    // The bolt axis comes from the group's positions and spacings. A throw or a
                    // null frame counts as "noAxis", and the group is left out.
                    frame = BoltLayoutEditOperations.DeriveFrame(ctx.Model, group,
                        SolidProbe.ToVec3(group.FirstPosition), SolidProbe.ToVec3(group.SecondPosition), points, distX, distY);
                }
                catch
                {
                    frame = null;
                }
                if (frame == null)
                {
                    s.Count("noAxis");
                    continue;
                }
                var hits = BoltHitsPerPart(ctx, positions, parts, frame.Axis);
                // A part counts as through when it was measured and at least one bolt hit it, and
                // as broken when every bolt missed it. Partial misses are ignored for holes-only
                // groups.
                var through = hits.Where(h => !h.Unknown && h.Missed.Count < positions.Count).ToList();
                var unknown = hits.Where(h => h.Unknown).ToList();
                var broken = hits.Where(h => !h.Unknown && h.Missed.Count == positions.Count).ToList();
                var partial = holesOnly
                    ? new List<DetailOperations.BoltPartHits>()
                    : hits.Where(h => !h.Unknown && h.Missed.Count > 0 && h.Missed.Count < positions.Count).ToList();
                var related = new[] { summary }.Concat(listing).ToList();
                var unknowns = unknown.Count == 0 ? string.Empty
                    : $" ({unknown.Count} listed part(s) could not be measured: {string.Join(", ", unknown.Select(u => PartLabel(u.Part)))})";
                // Unmeasured parts count towards the two needed, so doubt is not reported. A
                // holes-only group through exactly one part is also not reported. For example, one
                // part hit plus one unknown gives 2 and passes on.
                if (through.Count + unknown.Count < 2 && (!holesOnly || through.Count != 1))
                {
                    // holes through one part alone are not a fault
                    var missesAll = broken.Count == 0 ? string.Empty
                        : "; every bolt misses " + string.Join(" and ", broken.Select(h => PartLabel(h.Part)));
                    var problem = through.Count == 0 ? "throughNoPart" : "throughOnePart";
                    c.Add(through.Count == 0
                            ? $"{head}, {positions.Count} bolt(s): the bolts pass through none of the {parts.Count} parts it lists{missesAll}{unknowns}."
                            : $"{head}, {positions.Count} bolt(s): the bolts pass through only {PartLabel(through[0].Part)}{missesAll}{unknowns}.",
                        related, problem,
                        pattern: Inv($"{problem}|{group.BoltSize:0.#}|{group.BoltStandard}|{PartKinds(parts)}"),
                        patternText: Inv($"bolt groups {group.BoltSize:0.#} {group.BoltStandard} on {PartKinds(parts)} whose bolts pass through {(through.Count == 0 ? "none" : "only one")} of the parts listed"));
                    continue;
                }
                // Misses in listed parts are reported once the group joins at least two parts. A
                // group with only unknowns to make up the two parts gets a warning instead.
                if (broken.Count > 0 || partial.Count > 0)
                {
                    var missed = broken.Select(h => $"every bolt misses {PartLabel(h.Part)}")
                        .Concat(partial.Select(h => $"{h.Missed.Count} of {positions.Count} bolts miss {PartLabel(h.Part)}, e.g. at {P(h.Missed[0])}"));
                    c.Add($"{head}: {string.Join("; ", missed)}{unknowns}.", related,
                        broken.Count > 0 ? "missesListedPart" : "someBoltsMiss",
                        pattern: Inv($"{(broken.Count > 0 ? "missesListedPart" : "someBoltsMiss")}|{group.BoltSize:0.#}|{group.BoltStandard}|{PartKinds(parts)}"),
                        patternText: Inv($"bolt groups {group.BoltSize:0.#} {group.BoltStandard} on {PartKinds(parts)} where {(broken.Count > 0 ? "every bolt misses a listed part" : "some bolts miss a listed part")}"));
                }
                else if (through.Count < 2)
                    ctx.Warnings.Add($"{head}: only {through.Count} part(s) confirmed, {unknown.Count} could not be measured.");
            }
            // Cursor2 is moved past the last group, so a later call on a finished check does
            // nothing.
            s.Cursor2 = groups.Count;
            s.Checked = groups.Count;
            if (s.Counted("noAxis") > 0) c.Notes.Add(Inv($"{s.Counted("noAxis")} bolt group(s) were not checked: their bolt axis could not be derived (a single bolt, or a single row not through a plate)."));
            if (s.Counted("noPositions") > 0) c.Notes.Add(Inv($"{s.Counted("noPositions")} bolt group(s) were not checked: their bolt positions could not be read."));
            if (s.Counted("anchorRods") > 0) c.Notes.Add(Inv($"{s.Counted("anchorRods")} bolt group(s) bolt a single plate to itself (anchor rods through a base plate) and were not reported."));
            if (s.Counted("holesOnly") > 0) c.Notes.Add(Inv($"{s.Counted("holesOnly")} holes-only group(s) (no bolt: holes alone) list one part and were not reported: holes in one part are not a fault."));
            if (s.Counted("rodEnds") > 0) c.Notes.Add(Inv($"{s.Counted("rodEnds")} rod-end fixing(s) (a bolt group on the member a rod or small brace ends at, listing only that member, with the ") + "bolt on the rod's axis: a nut on the rod end) were not reported.");
            if (s.Counted("rodThroughHole") > 0) c.Notes.Add(Inv($"{s.Counted("rodThroughHole")} holes-only group(s) lie on the axis of a rod or small brace ending at the one part they list: the rod ") + "passes a hole with no nut modelled. Not reported as faults; check that the nuts are not missing.");
            return true;
        }

        // a part's label up to its details in brackets
        private static string PartKind(Part part)
        {
            var label = PartLabel(part);
            var open = label.IndexOf(" (", StringComparison.Ordinal);
            return open > 0 ? label.Substring(0, open) : label;
        }

        /// <summary>
        /// The sorted kinds are joined with " + ", so the same mix of parts gives the same pattern
        /// in any order.
        /// </summary>
        private static string PartKinds(IEnumerable<Part> parts)
            => string.Join(" + ", parts.Select(PartKind).OrderBy(k => k, StringComparer.Ordinal));

        /// <summary>
        /// Tells whether a rod or small brace ends at one of the holes on the host part, which
        /// makes the group the rod's fixing. Groups of more than four holes are never treated so.
        /// </summary>
        private static bool RodEndAt(Context ctx, IReadOnlyList<Point> positions, double hole, Part host)
        {
            // four holes at most: a fixing, not a drilling pattern
            if (positions == null || positions.Count == 0 || positions.Count > 4) return false;
            var holes = positions.Select(q => new[] { q.X, q.Y, q.Z }).ToList();
            // When the in-scope rod index already shows a fixing, no model read is needed.
            if (ctx.Rods().FixedAt(holes, hole, host.Identifier.ID)) return true;  // no model read
            // rods outside the scope are looked up in the model, a limited number of times
            if (ctx.Request.WholeModel || ctx.RodLookups >= MaxRodLookups) return false;
            ctx.RodLookups++;
            const double margin = 230;
            // The search box is the holes' bounding box grown by margin on every side.
            var boxMin = new Point(holes.Min(p => p[0]) - margin, holes.Min(p => p[1]) - margin, holes.Min(p => p[2]) - margin);
            var boxMax = new Point(holes.Max(p => p[0]) + margin, holes.Max(p => p[1]) + margin, holes.Max(p => p[2]) + margin);
            try
            {
                var en = ctx.Model.GetModelObjectSelector().GetObjectsByBoundingBox(boxMin, boxMax);
                while (en.MoveNext())
                {
                    if (en.Current is Beam b && b.Identifier.ID != host.Identifier.ID)
                    {
                        // Each nearby beam other than the host is read like a scope part and
                        // turned into a rod line; beams that cannot be rods give null.
                        var line = RodLineOf(Read(b));
                        if (line != null && holes.Any(h => TeklaMcpServer.Structure.RodEndFixing.Fixes(
                            line.Start, line.End, line.Section, h, hole)))
                            return true;
                    }
                }
            }
            catch (Exception e) when (!(e is WorkPlaneRestoreException))
            {
                ctx.Logger.LogDebug(e, "obdedor_audit_model: the parts around bolt group of part {Id} could not be read.", host.Identifier.ID);
            }
            return false;
        }

        private static RodLine RodLineOf(PartInfo p)
        {
            // Only beams with both end points can be rods. CanBeRodEnd judges them from profile,
            // material, name, guessed material type and the summary's role; SectionOf must then
            // give a section for the profile.
            if (!(p.Part is Beam) || p.Start == null || p.End == null) return null;
            if (!RodEndFixing.CanBeRodEnd(new TeklaMcpServer.Learn.LearnPart
                {
                    Kind = "Beam", Profile = p.Profile, Material = p.Material,
                    Name = p.Part.Name ?? string.Empty,
                    MaterialType = SummaryRoles.GuessMaterialType(p.Material),
                }, p.Summary?.Role)) return null;
            var section = RodEndFixing.SectionOf(p.Profile);
            return section == null ? null : new RodLine(p.Id, new[] { p.Start.X, p.Start.Y, p.Start.Z }, new[] { p.End.X, p.End.Y, p.End.Z }, section.Value);
        }

        // the group as selected now, and whether its own Select succeeded; otherwise
        // the one selected by id, or the listed one
        private static (BoltGroup Group, bool Freshened) Refresh(Model model, BoltGroup listed)
        {
            // freshened is true only when the listed group's own Select returned true. A throw or
            // false falls back to selecting by id, and then to the listed object.
            try { if (listed.Select()) return (listed, true); } catch (Exception) { }
            return ((model.SelectModelObject(listed.Identifier) as BoltGroup) ?? listed, false);
        }

        // the bolt positions, or null when there are none or they cannot be read
        private static List<Point> Positions(BoltGroup g)
        {
            try
            {
                // An empty list is returned as null, so callers fall back to another way of
                // reading positions.
                var list = g.BoltPositions?.OfType<Point>().ToList();
                return list != null && list.Count > 0 ? list : null;
            }
            catch (Exception) { return null; }
        }

        // every part a bolt group joins, the bolted part first
        private static List<Part> PartsOf(Context ctx, BoltGroup g)
        {
            // Each part goes through ctx.Select, so in-scope parts come back as the audit's own
            // instances. Parts that cannot be selected or throw are left out, and duplicates are
            // possible.
            var list = new List<Part>();
            void Add(Part p)
            {
                try { var r = ctx.Select(p); if (r != null) list.Add(r); } catch { }
            }
            Add(g.PartToBeBolted);
            Add(g.PartToBoltTo);
            foreach (Part p in g.OtherPartsToBolt?.OfType<Part>() ?? Enumerable.Empty<Part>()) Add(p);
            return list;
        }

        // each part's misses along the bolt lines: a line the part's faces clearly
        // cross is settled from the faces, any other is asked of Tekla's Intersect
        private static List<DetailOperations.BoltPartHits> BoltHitsPerPart(
            Context ctx, IReadOnlyList<Point> positions, IReadOnlyList<Part> parts, Vec3 axis)
        {
            var result = new List<DetailOperations.BoltPartHits>();
            foreach (var part in DetailOperations.DistinctParts(parts))
            {
                var solid = ctx.Solid(part);
                var missed = new List<Point>();
                bool unknown = false;
                try
                {
                    foreach (var p in positions)
                    {
                        // An invalid solid makes the whole part unknown rather than missed by
                        // every bolt.
                        if (!solid.Valid) { unknown = true; break; }
                        var start = new Vec3(p.X - axis.X * 5000, p.Y - axis.Y * 5000, p.Z - axis.Z * 5000);
                        var end = new Vec3(p.X + axis.X * 5000, p.Y + axis.Y * 5000, p.Z + axis.Z * 5000);
                        if (SegmentCrossing.ClearlyCrosses(solid.Loops, start, end)) { ctx.LinesFromFaces++; }
                        else
                        {
                            ctx.LinesAskedOfTekla++;
                            var hits = Intersect(solid.Solid, SolidProbe.ToPoint(start), SolidProbe.ToPoint(end));
                            if (hits == null) { unknown = true; break; }
                            if (hits.Count == 0) missed.Add(p);
                        }
                    }
                }
                catch
                {
                    // Any exception makes the part unknown and clears its misses, so it is never
                    // reported as missed.
                    unknown = true; missed.Clear();
                }
                result.Add(new DetailOperations.BoltPartHits(part, unknown, missed));
            }
            return result;
        }

        /// <summary>
        /// Returns null for a missing or invalid solid, so callers can tell "cannot tell" apart
        /// from "no hits".
        /// </summary>
        private static List<Point> Hits(PartSolid solid, Point start, Point end)
        {
            if (solid.Solid == null || !solid.Valid) return null;
            return Intersect(solid.Solid, start, end);
        }

        private static List<Point> Intersect(Solid solid, Point start, Point end)
        {
            try
            {
                var hits = solid.Intersect(new LineSegment(start, end));
                // A null result from Intersect counts as no hits; an exception returns null, which
                // means unknown.
                return hits == null ? new List<Point>() : hits.OfType<Point>().ToList();
            }
            catch { return null; }
        }

        /// <summary>
        /// Works in two phases: it collects the welds, given ones first and then those on the parts
        /// in scope, and then measures for each weld the gap between its main and secondary parts'
        /// solids. Gaps over WeldGapTolerance are reported.
        /// </summary>
        private static bool CheckWelds(Context ctx, CheckState s)
        {
            var c = s.Collector;
            double tol = ctx.Request.WeldGapTolerance;
            if (!s.Started)
                c.Notes.Add("For every weld (Weld and PolygonWeld) attached to the parts in scope: the gap between its main and secondary parts' solids, "
                    + Inv($"measured as the shortest distance between the two solids' faces, in any orientation (as the weld tools check contact); a gap over {tol:0.##} mm is reported. ")
                    + "A hole in a face is ignored, and a solid whose faces cannot be read falls back to lines cast along the global axes.");

            // the given welds first, then those attached to the parts in scope
            if (s.Welds == null)
            {
                s.Welds = new List<BaseWeld>();
                foreach (BaseWeld w in ctx.GivenWelds)
                    if (s.Seen.Add(w.Identifier.ID)) s.Welds.Add(w);
            }
            var welds = s.Welds;
            if (!s.Collected)
            {
                ctx.SetPhase(0, .6);
                for (int i = s.Cursor; i < ctx.Parts.Count; i++)
                {
                    if (PartsSpent(ctx, s, i)) { s.Unit = "parts read for their welds"; return false; }
                    foreach (var w in Attached(ctx, ctx.Parts[i]).Welds)
                        if (s.Seen.Add(w.Identifier.ID)) welds.Add(w);
                }
                s.Cursor = ctx.Parts.Count;
                s.Collected = true;
            }
            s.Unit = "welds";
            s.Of = welds.Count;
            s.StartPhase2();
            ctx.SetPhase(.6, .4);
            for (int i = s.Cursor2; i < welds.Count; i++)
            {
                s.Cursor2 = i;
                s.Checked = i;
                if (i > 0 && ctx.Budget.TimedOut) return false;
                var listed = welds[i];
                ctx.Step(i, welds.Count, "welds");
                // The weld is selected again by id; if that fails, the listed object is used.
                var weld = ctx.Model.SelectModelObject(listed.Identifier) as BaseWeld ?? listed;
                var summary = ObjectSummaries.From(weld);
                var head = $"{(weld is PolygonWeld ? "Polygon weld" : "Weld")} (id {weld.Identifier.ID})";
                // Main and secondary objects that are not parts, or cannot be selected, come back
                // null and give a "missingPart" finding.
                var main = ctx.Select(weld.MainObject as Part);
                var secondary = ctx.Select(weld.SecondaryObject as Part);
                if (main == null || secondary == null)
                {
                    var missing = main == null && secondary == null ? "neither its main nor its secondary part"
                        : main == null ? "its main part" : "its secondary part";
                    var found = new[] { main, secondary }.Where(x => x != null).Select(x => ctx.Summary(x));
                    c.Add(head + ": " + missing + " could not be found in the model; the weld joins nothing there. Delete it or re-create it between the right parts.",
                        new[] { summary }.Concat(found), "missingPart");
                }
                else if (main.Identifier.ID == secondary.Identifier.ID)
                    c.Add(head + " welds " + PartLabel(main) + " to itself.", new[] { summary, ctx.Summary(main) }, "samePart");
                else
                {
                    var gap = Gap(ctx.Solid(main), ctx.Solid(secondary), out var measured);
                    // A gap that could not be measured is counted. A null gap here means the
                    // solids are more than 1000 mm apart.
                    if (!measured)
                        s.Count("unmeasured");
                    else if (gap == null || ModelAuditValidation.WeldGapOverTolerance(gap.Value, tol))
                        c.Add(gap == null
                                ? head + " joins " + PartLabel(main) + " (main) and " + PartLabel(secondary) + ", but no surface of either was found within 1000 mm of the other: the parts do not touch."
                                : Inv($"{head} joins {PartLabel(main)} (main) and {PartLabel(secondary)}, but they are {gap:0.#} mm apart (weldGapTolerance {tol:0.##} mm)."),
                            new[] { summary, ctx.Summary(main), ctx.Summary(secondary) }, gap == null ? "farApart" : "gap", gap);
                    else if (gap > 0.5)
                        s.RootGaps.Add(gap.Value);
                }
            }
            s.Cursor2 = welds.Count;
            s.Checked = welds.Count;
            if (s.Counted("unmeasured") > 0) c.Notes.Add($"{s.Counted("unmeasured")} weld(s) were not checked: a part's solid could not be read.");
            // The root-gap note is also stored on the run, so the summary shows it in this call
            // and in later ones.
            var rootGap = ModelAuditValidation.RootGapSentence(s.RootGaps, tol);
            if (rootGap != null)
            {
                c.Notes.Add(rootGap);
                ctx.RootGapNote = rootGap;
            }
            return true;
        }

        // the shortest distance between two solids (null beyond 1000 mm), from their
        // faces where they can be read, otherwise from probes around their boxes
        private static double? Gap(PartSolid a, PartSolid b, out bool measured)
        {
            // A solid whose read threw cannot be measured at all.
            if (a.ReadThrew || b.ReadThrew)
            {
                measured = false;
                return null;
            }
            var solidA = a.Solid;
            var solidB = b.Solid;
            var facesA = a.Set;
            if (facesA != null)
            {
                var facesB = b.Set;
                if (facesB != null)
                {
                    // With both face sets readable, the exact shortest distance is taken. Over
                    // 1000 mm it becomes null, still counted as measured.
                    var distance = SolidDistance.Distance(facesA, facesB);
                    if (distance.HasValue)
                    {
                        measured = true;
                        return distance.Value > 1000 ? (double?)null : distance.Value;
                    }
                }
            }
            // Without face sets, box-based probes from SolidProbe are used; missing boxes mean not
            // measured.
            var boxA = SolidProbe.BoxOf(solidA);
            var boxB = SolidProbe.BoxOf(solidB);
            if (!boxA.HasValue || !boxB.HasValue)
            {
                measured = false;
                return null;
            }
            measured = true;
            double? best = null;
            void Take(double? t)
            {
                if (t.HasValue && (!best.HasValue || t.Value < best.Value)) best = t.Value;
            }
            // A contact at 0 or less from the first probe ends the search early. A null best
            // compares false, so the remaining probes then run.
            Take(SolidProbe.NearestContact(boxB.Value, solidA, 1000)?.Item2);
            if (best <= 0) return 0;
            Take(SolidProbe.NearestContact(boxA.Value, solidB, 1000)?.Item2);
            Take(SolidProbe.ContactOrOverlap(boxB.Value, solidA, 1000)?.Item2);
            Take(SolidProbe.ContactOrOverlap(boxA.Value, solidB, 1000)?.Item2);
            // The smallest probe result is clamped to 0, since overlaps can give negative values;
            // null means nothing within 1000 mm.
            return best.HasValue ? Math.Max(0, best.Value) : (double?)null;
        }

        // the part's bolt groups and welds, read once per part
        private static (List<BoltGroup> Bolts, List<BaseWeld> Welds) Attached(Context ctx, PartInfo p)
        {
            // The lists are read once and cached on the PartInfo, which lives in the run, so later
            // checks and calls reuse them.
            if (p.Bolts == null || p.Welds == null)
            {
                p.Bolts = Enumerate<BoltGroup>(p.Part.GetBolts, ctx, p, "bolt groups");
                p.Welds = Enumerate<BaseWeld>(p.Part.GetWelds, ctx, p, "welds");
            }
            return (p.Bolts, p.Welds);
        }

        /// <summary>
        /// Collects the enumerated objects of type T. A throw is logged at debug level, and the
        /// items read before it are kept.
        /// </summary>
        private static List<T> Enumerate<T>(Func<ModelObjectEnumerator> read, Context ctx, PartInfo p, string what) where T : ModelObject
        {
            var list = new List<T>();
            try
            {
                var en = read();
                while (en.MoveNext())
                    if (en.Current is T item) list.Add(item);
            }
            catch (Exception e)
            {
                ctx.Logger.LogDebug(e, "obdedor_audit_model: reading the {What} of part {Id} threw.", what, p.Id);
            }
            return list;
        }

        private static string ReportString(ModelObject obj, string name)
        {
            try
            {
                string value = string.Empty;
                // Null when the property is not there or the read throws; callers treat null as no
                // value.
                return obj.GetReportProperty(name, ref value) ? value : null;
            }
            catch
            {
                return null;
            }
        }

        private static string PartLabel(Part part)
        {
            try
            {
                // When the profile or material cannot be read, the label falls back to the part id
                // alone.
                return Label(part, (part.Profile?.ProfileString ?? string.Empty).Trim(), (part.Material?.MaterialString ?? string.Empty).Trim());
            }
            catch
            {
                return $"part id {part.Identifier.ID}";
            }
        }

        // "Role PROFILE (id N, material, name 'X')"
        private static string Label(Part part, string profile, string material)
        {
            // Rods and cladding keep their own role. Other parts take the role the structure cache
            // holds for this model and id, falling back to their own role.
            string role = null;
            try
            {
                var own = ObjectSummaries.RoleOf(part, null);
                role = own == "rod" || own == "cladding"
                    ? own
                    : StructureRoleCache.Find(TeklaConnectionState.Current.ModelName, part.Identifier.ID, null) ?? own;
            }
            catch (Exception) { }
            string kind;
            // The role is capitalised. With no role the kind comes from the part type: Column or
            // Beam by beam type, Plate, Polybeam, or the type name.
            if (!string.IsNullOrWhiteSpace(role)) kind = char.ToUpperInvariant(role[0]) + role.Substring(1);
            else if (part is Beam beam) kind = beam.Type == Beam.BeamTypeEnum.COLUMN ? "Column" : "Beam";
            else if (part is ContourPlate) kind = "Plate";
            else if (part is PolyBeam) kind = "Polybeam";
            else kind = part.GetType().Name;
            var details = new List<string> { "id " + part.Identifier.ID.ToString(CultureInfo.InvariantCulture) };
            if (material.Length > 0) details.Add(material);
            var name = (part.Name ?? string.Empty).Trim();
            if (name.Length > 0) details.Add("name '" + name + "'");
            return kind + " " + (profile.Length > 0 ? profile : "with no profile") + " (" + string.Join(", ", details) + ")";
        }

        private static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Formats a point with one decimal in invariant culture, as used in the finding texts.
        /// </summary>
        private static string P(Point p) => Inv($"({p.X:0.#}, {p.Y:0.#}, {p.Z:0.#})");

        private static string Inv(FormattableString s) => FormattableString.Invariant(s);

        /// <summary>
        /// The per-part record made by Read and kept in AuditRun.Parts across calls. Bolts and
        /// Welds stay null until Attached fills them.
        /// </summary>
        private sealed class PartInfo
        {
            public PartInfo(Part part)
            {
                Part = part;
                Label = string.Empty;
                Profile = string.Empty;
                Material = string.Empty;
            }

            public Part Part { get; }
            public int Id => Part.Identifier.ID;
            public ObjectSummaryDto Summary { get; set; }
            public string Label { get; set; }
            public string Profile { get; set; }
            public string Material { get; set; }
            public Point Start { get; set; }
            public Point End { get; set; }
            public double? Length { get; set; }
            public List<Point> Contour { get; set; }
            public List<BoltGroup> Bolts { get; set; }
            public List<BaseWeld> Welds { get; set; }
            // "concrete" or another non-steel kind from the material catalog, or null for steel
            public string NonSteel { get; set; }
        }

        /// <summary>
        /// Gathers one check's findings across calls. Count counts every finding; Listed counts the
        /// rows listed so far, up to the cap; findings that fold into an earlier pattern add no
        /// row.
        /// </summary>
        private sealed class Collector
        {
            // the most rows listed per check
            private readonly int _cap;

            public Collector(int cap)
            {
                _cap = cap;
                Rows = new List<ModelAuditFindingDto>();
                Notes = new List<string>();
                Patterns = new FindingPatterns();
            }

            public int Count { get; private set; }
            public int Listed { get; private set; }

            // the rows listed by earlier calls
            public int ListedBefore { get; private set; }

            public List<ModelAuditFindingDto> Rows { get; private set; }
            public List<string> Notes { get; }

            // findings folded into pattern groups (FindingPatterns)
            public FindingPatterns Patterns { get; private set; }

            public long ElapsedMs { get; set; }

            // a new call lists only its own rows
            public void BeginCall()
            {
                ListedBefore = Listed;
                Rows = new List<ModelAuditFindingDto>();
            }

            public void Add(string detail, IEnumerable<ObjectSummaryDto> objects, string problem = null, double? valueMm = null, string end = null, PointDto at = null, string pattern = null, string patternText = null)
            {
                // Count goes up before any folding or capping, so it always gives the true number
                // of findings.
                Count++;
                var parts = objects.ToList();
                if (pattern != null
                    && !Patterns.Add(pattern, patternText ?? detail, problem, parts.Count > 0 ? parts[0].Id : (int?)null))
                    return;   // folded into an earlier find's pattern
                if (Listed >= _cap) return;
                Listed++;
                // The value is rounded to two decimals; null stays null.
                Rows.Add(new ModelAuditFindingDto(detail, parts, problem, valueMm == null ? (double?)null : Math.Round(valueMm.Value, 2), end, at));
            }

            /// <summary>
            /// Clears the findings, notes and patterns, and puts Listed back to where this call
            /// began.
            /// </summary>
            public void Reset()
            {
                Count = 0;
                Listed = ListedBefore;
                Rows = new List<ModelAuditFindingDto>();
                Notes.Clear();
                Patterns = new FindingPatterns();
            }

            /// <summary>
            /// The running pattern note appears only while the check is unfinished. Pattern rows
            /// are appended only once it is done, when the groups are final.
            /// </summary>
            public ModelAuditCheckDto ToDto(CheckState s, string extraNote)
            {
                var note = s.Done ? null : Patterns.RunningNote();
                var notes = Notes.Concat(extraNote is null ? Array.Empty<string>() : new[] { extraNote })
                    .Concat(note is null ? Array.Empty<string>() : new[] { note })
                    .ToList();
                // The more-findings flag is set while the check is unfinished, or when the
                // findings beyond those folded into patterns outnumber the rows listed.
                return new ModelAuditCheckDto(Count, !s.Done || Count - Patterns.Folded > Listed, notes.Count == 0 ? null : string.Join(" ", notes),
                        s.Done ? Rows.Concat(Patterns.TakeRows()).ToList() : Rows, ElapsedMs)
                {
                    Complete = s.Done,
                    Checked = s.Of > 0 || s.Done ? s.Checked : (int?)null,
                    Of = s.Of > 0 ? s.Of : null,
                    Unit = s.Of > 0 ? s.Unit : null,
                    RowsListedBefore = ListedBefore > 0 ? ListedBefore : (int?)null
                };
            }
        }

        /// <summary>
        /// Everything one check needs to resume across calls: cursors, collected groups or welds,
        /// seen ids, named counters and progress. It is kept in AuditRun.Checks under the check's
        /// name.
        /// </summary>
        private sealed class CheckState
        {
            public CheckState(string name, int cap)
            {
                Name = name;
                Collector = new Collector(cap);
                Seen = new HashSet<int>();
                RootGaps = new List<double>();
                Counts = new Dictionary<string, int>(StringComparer.Ordinal);
                Unit = "parts";
            }

            public string Name { get; }
            public Collector Collector { get; }
            public bool Started { get; set; }
            public bool Done { get; set; }
            /// <summary>
            /// The part index for part loops; for duplicateParts, the bucket index.
            /// </summary>
            public int Cursor { get; set; }

            // the second pass of the checks that first collect bolt groups or welds:
            // where in them it has got to, and whether the collection is done
            public int Cursor2 { get; set; }
            public bool Collected { get; set; }
            public List<BoltGroup> Groups { get; set; }
            public BoltCatalogIndex BoltIndex { get; set; }
            public List<BaseWeld> Welds { get; set; }
            public HashSet<int> Seen { get; }
            public List<double> RootGaps { get; }
            /// <summary>
            /// Named counters (skipped cases, notes, eligibility); a missing name reads as 0.
            /// </summary>
            public Dictionary<string, int> Counts { get; }
            public int Checked { get; set; }
            public int Of { get; set; }
            public string Unit { get; set; }

            // which of the check's two phases it is in (AuditWork)
            public int Phase { get; set; } = 1;
            public long PhaseStartMs { get; set; }
            public Stopwatch CallClock { get; set; }

            // the second phase starts at the model time the check has spent so far
            public void StartPhase2()
            {
                // The phase start is set once only, so calling it again on a resumed call keeps
                // the first value.
                if (Phase == 2) return;
                Phase = 2;
                PhaseStartMs = Collector.ElapsedMs + (CallClock?.ElapsedMilliseconds ?? 0);
            }

            /// <summary>
            /// Adds by to the named counter, starting from 0.
            /// </summary>
            public void Count(string what, int by = 1)
                => Counts[what] = Counted(what) + by;

            public int Counted(string what) => Counts.TryGetValue(what, out var n) ? n : 0;

            /// <summary>
            /// Sets part-based progress; the bolt checks override the unit afterwards.
            /// </summary>
            public void OnParts(int index, int total)
            {
                Unit = "parts";
                Checked = index;
                Of = total;
            }
        }

        // one read pass over the parts in scope, kept between calls
        private sealed class AuditRun
        {
            // what the pass reads (the parts, or the ids given), and where in it
            // it has got to
            public List<Part> ModelParts { get; set; }
            public List<string> Ids { get; set; }
            public string Source { get; set; } = string.Empty;
            public int ReadIndex { get; set; }
            public bool PartsRead { get; set; }
            public long ElapsedMs { get; set; }

            public int LinesFromFaces { get; set; }
            public int LinesAskedOfTekla { get; set; }
            public string RootGapNote { get; set; }

            /// <summary>
            /// The length of whichever list drives the read pass; 0 before the scope is known.
            /// </summary>
            public int Total => ModelParts?.Count ?? Ids?.Count ?? 0;
            public HashSet<int> SeenIds { get; } = new HashSet<int>();
            public List<PartInfo> Parts { get; } = new List<PartInfo>();
            public List<BoltGroup> GivenBolts { get; } = new List<BoltGroup>();
            public List<BaseWeld> GivenWelds { get; } = new List<BaseWeld>();
            public List<string> NotFound { get; } = new List<string>();
            public Dictionary<string, CheckState> Checks { get; }
                = new Dictionary<string, CheckState>(StringComparer.Ordinal);
        }

        // a part's solid and whether reading it threw
        private sealed class PartSolid
        {
            private bool? _valid;
            private bool _threw;

            public PartSolid(Solid solid, bool readThrew)
            {
                _threw = readThrew;
                Solid = solid;
                ReadThrew = readThrew;
            }

            public Solid Solid { get; }
            public bool ReadThrew { get; }

            public bool Valid
            {
                get
                {
                    if (_valid == null)
                    {
                        try { _valid = Solid != null && Solid.IsValid(); }
                        catch (Exception) { _valid = false; _threw = true; }
                    }
                    return _valid.Value;
                }
            }

            /// <summary>
            /// Reading Valid first makes sure a throw from IsValid is recorded before _threw is
            /// returned.
            /// </summary>
            public bool Threw { get { _ = Valid; return _threw; } }

            // the solid's faces, read once
            private bool _facesRead;
            private FaceLoops _loops;
            public FaceLoops Loops
            {
                get
                {
                    if (!_facesRead)
                    {
                        _facesRead = true;
                        _loops = SolidFaceOutlines.ReadLoops(Solid);
                    }
                    return _loops;
                }
            }

            private bool _setRead;
            private FaceSet _set;
            public FaceSet Set
            {
                get
                {
                    if (!_setRead)
                    {
                        _setRead = true;
                        _set = SolidFaceOutlines.SetOf(Loops);
                    }
                    return _set;
                }
            }
        }

        /// <summary>
        /// Built fresh for each call. It holds the shared state the checks use: caches of selected
        /// parts, summaries and solids by id, the rod index, progress weights, and warnings.
        /// Counters that must last across calls are forwarded to the AuditRun.
        /// </summary>
        private sealed class Context
        {
            public Context(Model model, ModelAuditRequest request, AuditRun run,
                ItemTimeBudget budget, ILogger logger)
            {
                Model = model;
                Request = request;
                Run = run;
                Budget = budget;
                Logger = logger;
                Warnings = new List<string>();
                PhaseWidth = 1;
                CheckName = string.Empty;
                _percent = new MonotonicPercent();
            }

            public Model Model { get; }
            public ModelAuditRequest Request { get; }
            public AuditRun Run { get; }
            public List<PartInfo> Parts => Run.Parts;
            public ItemTimeBudget Budget { get; }
            public ILogger Logger { get; }
            public List<string> Warnings { get; }

            // the bolt groups and welds given explicitly
            public List<BoltGroup> GivenBolts => Run.GivenBolts;
            public List<BaseWeld> GivenWelds => Run.GivenWelds;

            // the weld check's note on root gaps, for the summary
            public string RootGapNote { get => Run.RootGapNote; set => Run.RootGapNote = value; }

            // the weight of the checks before the running one, its own, and the whole (AuditWork)
            public double DoneWeight { get; set; }
            public double CheckWeight { get; set; }
            public double TotalWeight { get; set; }
            // the share of the running check that the next Step calls work inside
            public double PhaseFrom { get; set; }
            public double PhaseWidth { get; set; }
            public string CheckName { get; set; }

            private readonly Dictionary<int, Part> _selected = new Dictionary<int, Part>();
            private readonly Dictionary<int, ObjectSummaryDto> _summaries = new Dictionary<int, ObjectSummaryDto>();
            private readonly Dictionary<int, PartSolid> _solids = new Dictionary<int, PartSolid>();
            /// <summary>
            /// Built on first use from the parts read; for a repeated id, the first PartInfo wins.
            /// </summary>
            private Dictionary<int, PartInfo> _inScope;
            private readonly MonotonicPercent _percent;

            // the overall progress, never moving back
            public void Progress(int percent, string text)
                => ToolProgress.Percent(_percent.Next(percent), text);

            // the overall percentage where the running check is `fraction` done
            public int PercentAt(double fraction)
                => AuditWork.Percent(DoneWeight, CheckWeight, fraction, TotalWeight);

            public void SetPhase(double from, double width)
            {
                PhaseFrom = from;
                PhaseWidth = width;
            }

            /// <summary>
            /// Maps a loop's position into the running check's current phase. For example, with a
            /// phase from 0.6 of width 0.4, 50 of 100 groups is 0.8 of the check.
            /// </summary>
            public void Step(int done, int total, string what)
            {
                if (total > 0 && ToolProgress.Enabled)
                    Progress(PercentAt(PhaseFrom + PhaseWidth * done / total), Inv($"{CheckName}: {done} of {total} {what}"));
            }

            // bolt lines settled from the faces, and those asked of Tekla
            public int LinesFromFaces { get => Run.LinesFromFaces; set => Run.LinesFromFaces = value; }
            public int LinesAskedOfTekla { get => Run.LinesAskedOfTekla; set => Run.LinesAskedOfTekla = value; }

            // rod lookups in the model outside the scope, capped per call
            public int RodLookups { get; set; }

            private AuditRodIndex _rods;

            /// <summary>
            /// Built on first use from the rod lines of the in-scope parts, once per call.
            /// </summary>
            public AuditRodIndex Rods()
            {
                if (_rods == null)
                {
                    _rods = new AuditRodIndex();
                    foreach (var p in Parts)
                    {
                        var line = RodLineOf(p);
                        if (line != null) _rods.Add(line);
                    }
                }
                return _rods;
            }

            private Dictionary<int, PartInfo> InScope
                => _inScope ??= Parts.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());

            // the same part as this audit knows it, or null
            public Part Select(Part part)
            {
                if (part?.Identifier == null) return null;
                int id = part.Identifier.ID;
                if (InScope.TryGetValue(id, out var info)) return info.Part;
                if (!_selected.TryGetValue(id, out var selected))
                {
                    try { selected = Model.SelectModelObject(part.Identifier) as Part; }
                    catch { selected = null; }
                    _selected[id] = selected;
                }
                return selected;
            }

            public ObjectSummaryDto Summary(Part part)
            {
                int id = part.Identifier.ID;
                // The cached in-scope summary is used only when the very same instance is passed;
                // any other instance gets a summary of its own, cached by id.
                if (InScope.TryGetValue(id, out var info) && info.Part == part) return info.Summary;
                if (!_summaries.TryGetValue(id, out var summary)) _summaries[id] = summary = ObjectSummaries.From(part);
                return summary;
            }

            // the part's solid, read once
            public PartSolid Solid(Part part)
            {
                int id = part.Identifier.ID;
                if (!_solids.TryGetValue(id, out var solid))
                {
                    Solid raw;
                    bool threw = false;
                    // A throwing GetSolid is cached as a null solid flagged as threw, so the read
                    // is not tried again in this call.
                    try { raw = part.GetSolid(); }
                    catch { raw = null; threw = true; }
                    _solids[id] = solid = new PartSolid(raw, threw);
                }
                return solid;
            }
        }

        /// <summary>
        /// A part found at a member end. Non-steel parts carry no box; steel parts carry the
        /// oriented box and whether they count as a plate.
        /// </summary>
        private sealed class EndPart
        {
            public EndPart(Part part, OrientedBoxResult box, bool isPlatePart, bool nonSteel = false)
            {
                Part = part;
                Box = box;
                IsPlatePart = isPlatePart;
                NonSteel = nonSteel;
            }

            public Part Part { get; }
            public OrientedBoxResult Box { get; }
            public bool IsPlatePart { get; }
            public bool NonSteel { get; }
        }
    }
}
