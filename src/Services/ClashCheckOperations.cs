using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    // The obdedor_run_clash_check worker: runs Tekla's own clash check over the
    // object set, waits for it with a deadline, and reports what the events
    // delivered.
    internal static class ClashCheckOperations
    {
        // How long trailing clash events are waited for after Tekla reports
        // the check done; kept short so the whole reply fits the tool's timeout.
        private static readonly TimeSpan DrainGrace = TimeSpan.FromSeconds(3);
        /// <summary>
        /// This floor applies even when the deadline is already spent. A completed check still
        /// waits half a second for trailing events, so the reply can run that much past the
        /// timeout.
        /// </summary>
        private static readonly TimeSpan MinDrain = TimeSpan.FromSeconds(0.5);
        // Below this much of the deadline left nothing is started at all: a
        // check begun with a second to give can only hand back a timeout.
        private static readonly TimeSpan MinWaitToStart = TimeSpan.FromSeconds(5);

        // How long a check whose stop Tekla refused is assumed to keep
        // running; a new check within this window is warned, never refused.
        private static readonly TimeSpan UnfinishedWarningWindow = TimeSpan.FromMinutes(10);
        // Set when a check may still be running in Tekla; cleared when a later
        // one completes.
        private static DateTime? s_unfinishedSince;

        /// <summary>
        /// This matches the cap on an explicit guid list, so the whole-model path, the selection
        /// path and a listed set all stop at the same object count.
        /// </summary>
        internal const int WholeModelCap = ClashCheckValidation.MaxGuids;
        // The cap on the caller's selection that is read to be put back after
        // the check.
        internal const int RestoreCap = 50000;
        // The most clash events the collector keeps.
        internal const int MaxCollected = 10000;
        /// <summary>
        /// This bounds how many cross-process id reads are spent after the check, whatever the
        /// number of kept clashes.
        /// </summary>
        private const int MaxIdLookups = 2000;

        // ---- the worker ----

        internal static ClashCheckResultDto Run(Model model, ClashCheckRequest rq, CancellationToken ct, ILogger log)
        {
            // Filled by Close() in the finally below, whether or not the check
            // ran.
            ClashCollector.Snapshot snap = default;
            // Time is measured here and passed down as a deadline shared by the
            // wait and the drain. Started before anything else so reading the
            // objects counts against the timeout.
            var clock = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Before any object is read or selected.
            MacroGuard.ThrowIfMacroRunning();
            // Pairwise returns here, so the selector, the event listener, the selection restore
            // and the unfinished-check marker below never apply to it.
            if (rq.Method == ClashCheckValidation.MethodPairwise)
                return PairwiseClashes.Run(model, rq, ct, clock, warnings);

            var ui = new ModelObjectSelector();

            var input = new ClashReportInput(rq, clock, warnings) { Method = ClashCheckValidation.MethodTekla };

            // The explicit object set, or null when the check covers the
            // current selection (and only its count is read). Resolved before
            // anything else is touched, so a typo refuses with nothing changed.
            ArrayList targets = null;
            // Read before the check: the objects are selected for it after this,
            // and the prior selection is what gets restored.
            ArrayList restore = null;
            if (rq.Guids != null || rq.WholeModel)
            {
                // ResolveAll records misses in NotFound instead of throwing. Only a set where
                // nothing resolves is refused below.
                targets = rq.WholeModel ? AllCheckableObjects(model) : ResolveAll(model, rq.Guids, input.NotFound);
                // An empty resolved set would be handed to the check as the
                // whole model - a huge run aimed at nothing - so it is refused,
                // before the selection is touched.
                if (targets.Count == 0)
                    throw new ArgumentException("None of the given objects exist in the model, so nothing was checked: " + string.Join("; ", input.NotFound.Take(10)));
                // The selection is snapshotted only on this path, because only here are the
                // targets selected in place of the caller's selection.
                restore = ReadSelection(ui, RestoreCap);
                foreach (ModelObject o in targets)
                    input.ScopeIds.Add(o.Identifier.ID);
                input.ObjectsChecked = targets.Count;
            }
            else
            {
                // On the selection path nothing is re-selected, so there is nothing to restore.
                // CountSelection fills ScopeIds while it counts.
                input.ObjectsChecked = CountSelection(ui, WholeModelCap, input.ScopeIds);
                // An empty selection would start Tekla's check over the whole
                // model - a huge run aimed at nothing.
                if (input.ObjectsChecked == 0)
                    throw new ArgumentException("Nothing is selected in the Tekla model view. Select the objects to check, pass guids, or set wholeModel=true.");
            }

            bool hazard = false;
            // The marker is copied once, so the age test and the message both use the same value.
            var done = s_unfinishedSince;
            // A marker 4 minutes old gives a warning. One 11 minutes old is ignored.
            if (done.HasValue && DateTime.UtcNow - done.Value < UnfinishedWarningWindow)
            {
                hazard = true;
                warnings.Add($"A clash check this server started {(DateTime.UtcNow - done.Value).TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} s ago timed out and may still be running in Tekla; its clashes can be mixed into this result.");
            }

            var collector = new ClashCollector(MaxCollected, clock);
            if (!ClashCollector.IdentifierFieldsFound)
                warnings.Add("This Tekla version's ClashCheckData has no _Identifier1/_Identifier2 fields; object ids were read through Object1/Object2 after the check (one Tekla call per object).");

            Events events = null;
            string status = "notStarted";
            // Set when Tekla did not accept the stop of a timed-out or
            // cancelled check.
            bool stopRefused = false;
            TimeSpan deadline = TimeSpan.FromSeconds(rq.TimeoutSeconds);
            try
            {
                // Objects are selected after the restore snapshot above.
                if (targets != null && !ui.Select(targets))
                    throw new InvalidOperationException("Tekla refused to select the objects to check; nothing was run.");

                // A check that cannot be waited for at least MinWaitToStart (or
                // half the timeout, if less) is not started: it could only come
                // back as a timeout.
                var minWait = MinWaitToStart < TimeSpan.FromTicks(deadline.Ticks / 2)
                    ? MinWaitToStart : TimeSpan.FromTicks(deadline.Ticks / 2);
                if (Remaining(deadline, clock) < minWait)
                {
                    // Status stays "notStarted", and the reason is carried into the report instead
                    // of an exception.
                    input.NotStartedReason = $"Reading the objects to check took {clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s of the {rq.TimeoutSeconds} s timeout, leaving less than {minWait.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s " +
                        "to wait for Tekla, so the clash check was NOT started. Raise timeoutSeconds, or check fewer objects.";
                }
                else
                {
                    ToolProgress.Percent(10, FormattableString.Invariant($"{input.ObjectsChecked} object(s) to check; Tekla's clash check running"));
                    // events is passed by ref so the finally block can unregister a listener that
                    // was registered before StartAndWait threw.
                    status = StartAndWait(model, rq, input, collector, clock, deadline, ct, ref events, out stopRefused);
                    ToolProgress.Percent(70, $"clash check {status}; reading the clashes");
                }
            }
            finally
            {
                if (events != null)
                {
                    try { events.UnRegister(); }
                    catch (Exception ex)
                    {
                        log.LogWarning(ex, "obdedor_run_clash_check: Events.UnRegister failed.");
                        warnings.Add("Could not unregister the clash event listener: " + ex.Message);
                    }

                    // If the unregister did not take, finalizing the listener
                    // could deliver an event into a later operation, so it is
                    // excluded from finalization. Best effort.
                    try { GC.SuppressFinalize(events); }
                    catch { }
                }

                // Closing in the finally block gives a snapshot on every path, including one where
                // the select or the start threw.
                snap = collector.Close();

                // The check re-selected its objects, and the caller's selection
                // was read before it - so it is put back.
                if (restore != null)
                {
                    try
                    {
                        // A false result from Select is reported through the "NOT restored"
                        // warning further down.
                        input.SelectionRestored = ui.Select(restore);
                        // A previously empty selection cannot be restored (there
                        // is no "select nothing" in this API), so the checked
                        // objects may still be selected; that is surfaced.
                        if (input.SelectionRestored == true && restore.Count == 0 && HasAnySelected(ui))
                        {
                            input.SelectionRestored = false;
                            warnings.Add("Your selection was empty before the check, but the checked objects are still selected afterwards.");
                        }
                    }
                    catch (Exception ex)
                    {
                        input.SelectionRestored = false;
                        warnings.Add("Could not restore your selection: " + ex.Message);
                    }
                }
            }

            // A check whose stop Tekla refused and that never reported its end
            // may still be running, so later checks are warned. A completed
            // check clears the marker, unless an earlier one may overlap it.
            if (stopRefused && snap.ReportedTotal == null)
            {
                s_unfinishedSince = DateTime.UtcNow;
                warnings.Add("Tekla did not accept the stop (StopClashCheck only works with the advanced option XS_USE_NEW_CLASH_CHECK), so the clash check may still be running in Tekla.");
            }
            else if (status == "completed" && !hazard)
                s_unfinishedSince = null;
            if (input.SelectionRestored == false)
                warnings.Add("Your previous selection was NOT restored.");
            // This compares only a completed check. A timed-out or cancelled one may legitimately
            // have received fewer clashes.
            if (status == "completed"
                && snap.ReportedTotal is int reportedTotal
                && snap.Received < reportedTotal)
                warnings.Add($"Tekla reported {reportedTotal} clash(es) but only {snap.Received} arrived within the grace period after it finished.");
            if (snap.CallbackFailures > 0)
                warnings.Add($"{snap.CallbackFailures} clash event(s) could not be read and were skipped.");

            // The result fields are filled before the clash objects are read
            // back.
            input.Status = status;
            input.ReportedByTekla = snap.ReportedTotal;
            input.Received = snap.Received;
            input.CallbackFailures = snap.CallbackFailures;
            input.SecondsToDone = snap.DoneSeconds;
            input.Late = snap.Late;

            return GlobalPlane.Run(model, () =>
            {
                // Own stopwatch: the post-processing has a budget of its own,
                // and what the id reads leave of it goes to the report.
                var post = Stopwatch.StartNew();
                // At most MaxIdLookups object-identity reads, within the
                // post-processing budget.
                var idBudget = new ItemTimeBudget(MaxIdLookups, ClashReport.PostProcessBudget);
                input.Records.AddRange(ToRecords(model, snap.Kept, idBudget, warnings));
                // The reads the report makes are cross-process too, so they get
                // a per-item budget of their own.
                var locBudget = new ItemTimeBudget(rq.MaxClashes * 4 + 500, ClashReport.RemainingPostProcess(post));
                var report = ClashReport.Build(model, input, locBudget);
                ToolProgress.Percent(100, "done");
                return report;
            });
        }

        // ---- orchestration ----

        private static string StartAndWait(Model model, ClashCheckRequest rq, ClashReportInput input,
            ClashCollector collector, Stopwatch clock, TimeSpan deadline, CancellationToken ct,
            ref Events events, out bool stopRefused)
        {
            stopRefused = false;
            events = new Events();
            // Both handlers are attached before Register, so the first event already finds them.
            events.ClashDetected += collector.OnDetected;
            events.ClashCheckDone += collector.OnDone;
            // Registered before the start so nothing can fire unobserved.
            events.Register();

            var handler = model.GetClashCheckHandler();
            bool started;
            if (rq.HasOptions)
            {
                // When only some options are given, the rest take these values: betweenParts true,
                // the reference-model switches false, and distance 0.
                bool betweenParts = rq.BetweenParts ?? true;
                bool refs = rq.BetweenReferenceModels ?? false;
                bool refsComponents = rq.BetweenReferenceModelsAndComponents ?? false;
                bool inside = rq.ObjectsInsideReferenceModels ?? false;
                double minDistance = rq.MinDistance ?? 0.0;
                input.Options = $"RunClashCheckWithOptions(betweenReferenceModels={refs}, betweenReferenceModelsAndComponents={refsComponents}, " +
                    FormattableString.Invariant($"objectsInsideReferenceModels={inside}, minDistance={minDistance} (mm; no MINDISTANCE result seen live), betweenParts={betweenParts})");
                started = handler.RunClashCheckWithOptions(refs, refsComponents, inside, minDistance, betweenParts);
            }
            else
            {
                // No options: Tekla's own clash check settings apply.
                input.Options = "RunClashCheck() with Tekla's own clash check settings";
                started = handler.RunClashCheck();
            }
            input.SecondsToStart = clock.Elapsed.TotalSeconds;
            if (!started)
                return "notStarted";

            // Index 0 is done and index 1 is cancellation. On timeout WaitAny returns
            // WaitHandle.WaitTimeout, which ends up as "timedOut" below.
            int which = WaitHandle.WaitAny(new[] { collector.DoneHandle, ct.WaitHandle }, Remaining(deadline, clock));
            if (which == 0)
            {
                // Done can fire before the trailing ClashDetected events are
                // delivered; give them a bounded moment, never the whole budget.
                TimeSpan drain = Remaining(deadline, clock);
                // With 10 s left the drain waits 3 s, with 1 s left it waits 1 s, and with 0.2 s
                // or nothing left it waits 0.5 s.
                collector.AllReceivedHandle.Wait(drain < DrainGrace ? (drain < MinDrain ? MinDrain : drain) : DrainGrace);
                return "completed";
            }

            // Timed out or cancelled: ask Tekla to stop its check, where it
            // supports that.
            try { input.StopAccepted = handler.StopClashCheck(); }
            catch (Exception ex) { input.Warnings.Add("StopClashCheck threw: " + ex.Message); }
            // A StopClashCheck that threw leaves StopAccepted unset, and that counts as refused.
            stopRefused = input.StopAccepted != true;
            return which == 1 ? "cancelled" : "timedOut";
        }

        // Whether anything is selected in the model view.
        private static bool HasAnySelected(ModelObjectSelector ui)
        {
            var e = ui.GetSelectedObjects();
            while (e.MoveNext())
                if (e.Current != null) return true;
            return false;
        }

        // ---- results ----

        // Maps the kept raw clashes to records with object ids. Ids the
        // callback did not provide fall back to a guid lookup, cached so
        // overlapping clashes share one call per object; every read takes an
        // item from the budget.
        private static List<ClashRecord> ToRecords(Model model, List<RawClash> raws, ItemTimeBudget budget, List<string> warnings)
        {
            var records = new List<ClashRecord>(raws.Count);
            var guidCache = new Dictionary<Guid, int>();
            int unresolved = 0;

            foreach (var raw in raws)
            {
                int id1 = raw.Id1, id2 = raw.Id2;
                // A passive clash carries its event instead of ids; only a
                // listed one pays the two reads.
                if (raw.Deferred is not ClashCheckData deferred)
                {
                    // A positive id from the callback is used as is. Only a missing one costs a
                    // guid lookup.
                    id1 = id1 > 0 ? id1 : IdFromGuid(model, raw.Guid1, guidCache, budget);
                    id2 = id2 > 0 ? id2 : IdFromGuid(model, raw.Guid2, guidCache, budget);
                }
                else
                {
                    // Each deferred object read takes one budget item. Once the budget is
                    // exhausted the id stays 0 and the clash counts as unresolved.
                    id1 = budget.TryTakeItem() ? IdOf(() => deferred.Object1) : 0;
                    id2 = budget.TryTakeItem() ? IdOf(() => deferred.Object2) : 0;
                }
                // A clash counts once here, even when both of its ids are missing.
                if (id1 <= 0 || id2 <= 0) unresolved++;

                string type = ClashReport.TypeName(raw.Type);
                records.Add(new ClashRecord(type,
                    type == "CLASH" ? Math.Round(raw.Overlap, 1) : null, id1, id2, null));
            }

            if (unresolved > 0)
                warnings.Add($"{unresolved} clash(es) had no readable object id; they are counted by type but not listed.");
            return records;
        }

        // The object's current id, or 0 when it cannot be read - an object can
        // already have been deleted by the time it is being reported.
        private static int IdOf(Func<ModelObject> read)
        {
            try { return read()?.Identifier?.ID ?? 0; }
            catch { return 0; }
        }

        private static int IdFromGuid(Model model, Guid guid, Dictionary<Guid, int> cache, ItemTimeBudget budget)
        {
            // An empty GUID returns 0 without a lookup and without spending budget.
            if (guid == Guid.Empty) return 0;
            if (cache.TryGetValue(guid, out int cached)) return cached;
            // An unknown GUID costs the same full lookup as a known one, and
            // there is a distinct one per clash, so the resolution is budgeted.
            var id = budget.TryTakeItem() ? IdOf(() => model.SelectModelObject(new Identifier(guid))) : 0;
            // A failed lookup is cached as 0 too, so the same GUID is not retried or charged
            // again.
            cache[guid] = id;
            return id;
        }

        // ---- object sets ----

        // Clamps at zero instead of going negative.
        private static TimeSpan Remaining(TimeSpan deadline, Stopwatch clock)
        {
            var r = deadline - clock.Elapsed;
            return r < TimeSpan.Zero ? TimeSpan.Zero : r;
        }

        // Every part, bolt group and reinforcement of the model, capped at
        // WholeModelCap.
        private static ArrayList AllCheckableObjects(Model model)
        {
            return ModelQueryOperations.WithAutoFetch(() =>
            {
                var list = new ArrayList();
                var objects = model.GetModelObjectSelector().GetAllObjectsWithType(
                    typeof(Part), typeof(BoltGroup), typeof(Reinforcement));
                while (objects.MoveNext())
                {
                    // Null entries are skipped and do not count towards the cap.
                    if (objects.Current == null) continue;
                    // The throw comes before the add, so exactly WholeModelCap objects pass and
                    // one more refuses the whole call.
                    if (list.Count >= WholeModelCap)
                        throw new ArgumentException($"The model has more than {WholeModelCap.ToString("N0", CultureInfo.InvariantCulture)} parts, bolt groups and reinforcement, too many for one clash check through this tool. Select a region in Tekla and check the selection instead (omit guids and wholeModel).");
                    list.Add(objects.Current);
                }
                return list;
            });
        }

        // Resolves every given value through ModelEditOperations.Resolve,
        // collecting what does not resolve instead of failing on the first
        // miss. Two values that reach the same object are kept once, by id.
        internal static ArrayList ResolveAll(Model model, IReadOnlyList<string> guids, List<string> notFound)
        {
            var objects = new ArrayList();
            // Two values that resolve to the same object give one target, so ObjectsChecked counts
            // it once.
            var seen = new HashSet<int>();
            foreach (var guid in guids)
            {
                var o = ModelEditOperations.Resolve(model, guid, out string error);
                if (o == null)
                    notFound.Add($"{guid}: {error}");
                else if (seen.Add(o.Identifier.ID))
                    objects.Add(o);
            }
            return objects;
        }

        // A snapshot, not a live enumerator: selecting the checked objects
        // afterwards changes what the enumerator would return.
        // Capped: the caller's selection is otherwise unbounded.
        private static ArrayList ReadSelection(ModelObjectSelector ui, int cap)
        {
            return ModelQueryOperations.WithAutoFetch(() =>
            {
                var items = new ArrayList();
                var objects = ui.GetSelectedObjects();
                while (objects.MoveNext())
                {
                    if (objects.Current == null) continue;
                    // The call refuses instead of truncating, because a partial snapshot would
                    // restore only part of the caller's selection.
                    if (items.Count >= cap)
                        throw new ArgumentException($"Your current selection has more than {cap.ToString("N0", CultureInfo.InvariantCulture)} objects, too many to restore after the check. Reduce it first, or omit guids and wholeModel to check the selection itself.");
                    items.Add(objects.Current);
                }
                return items;
            });
        }

        // Counts the checked selection and records its identities, capped like
        // the whole-model path. The identities become the clash scope of the
        // report.
        private static int CountSelection(ModelObjectSelector ui, int cap, HashSet<int> ids)
        {
            return ModelQueryOperations.WithAutoFetch(() =>
            {
                int count = 0;
                var objects = ui.GetSelectedObjects();
                while (objects.MoveNext())
                {
                    if (objects.Current == null) continue;
                    // Exactly cap selected objects pass. The next non-null one throws before its
                    // id is recorded.
                    if (count >= cap)
                        throw new ArgumentException($"More than {cap.ToString("N0", CultureInfo.InvariantCulture)} objects are selected, too many for one clash check through this tool (the same limit as wholeModel). Select a smaller region and check that.");
                    ids.Add(objects.Current.Identifier.ID);
                    count++;
                }
                return count;
            });
        }
    }

    // One clash as the event callback captured it. Deferred carries the event
    // of a clash whose ids were not read in the callback; only the listed ones
    // are read afterwards.
    internal readonly record struct RawClash(
        int Type, double Overlap, int Id1, Guid Guid1, int Id2, Guid Guid2,
        ClashCheckData Deferred);
}
