using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// <c>obdedor_set_object_properties</c>: change named Tekla properties of an already-selected
    /// object (part, bolt group, weld, fitting, cut plane - never an assembly or a component)
    /// through its property paths. Three run modes: <c>dryRun</c> plans and changes
    /// nothing; <c>trial</c> writes, reads back and then puts back EVERY changed setting plus
    /// whole-object snapshot verification, so nothing is left changed and nothing is committed;
    /// <c>dryRun=false</c> writes, verifies by read-back, then commits or leaves the change pending
    /// exactly like the other edit tools. Every change is logged once Modify() accepts it.
    /// </summary>
    public static class ObjectPropertyWriteOperations
    {
        private const string Tool = "obdedor_set_object_properties";
        /// <summary>
        /// This caps the alsoChanged and sideEffects rows per object at 100.
        /// </summary>
        private const int MaxMemberChanges = 100;

        private static bool IsObjectReference(Type type)
        {
            // A Tekla Identifier is treated as an object reference just like a ModelObject, so the
            // resolver handles it as a reference rather than as a plain value.
            return typeof(ModelObject).IsAssignableFrom(type) || type == typeof(Tekla.Structures.Identifier);
        }

        public static ObjectPropertyWriteResultDto Run(
            Model model,
            IReadOnlyList<ObjectPropertyWriteRequest> requests,
            PropertyWriteMode mode,
            bool commit,
            string? commitMessage,
            ILogger logger)
        {
            return GlobalPlane.Run(model, () =>
            {
            List<string> warnings = new List<string>();
            List<ObjectPlan> plans = Plan(model, requests, warnings);
            // A dry run returns before the macro guard, so planning is allowed while a macro runs.
            // Only the writing modes are refused.
            if (mode == PropertyWriteMode.DryRun)
            {
                return DryRunResult(plans, warnings);
            }

            // From here the tool changes the active model: refuse while a Tekla macro is
            // running, before anything is written.
            MacroGuard.ThrowIfMacroRunning();
            List<ObjectPropertyWriteRowDto> rows = new List<ObjectPropertyWriteRowDto>();
            int succeeded = 0;
            bool modified = false;
            int unverified = 0;
            // These are call-wide put-back problems gathered from every object. In a trial, the
            // call counts as restored only when this list is empty.
            List<string> restoreFailures = new List<string>();
            foreach (ObjectPlan plan in plans)
            {
                WriteProgress progress = new WriteProgress();
                WriteOutcome outcome;
                try
                {
                    outcome = WriteOne(model, plan, mode, logger, progress);
                }
                catch (Exception ex)
                {
                    // WriteOne catches everything it can attribute; this guard keeps one fault
                    // from discarding the rows of the objects already written.
                    outcome = FailedOutcome(plan, mode, progress, ex, logger);
                }
                rows.Add(outcome.Row);
                // The totals are summed per object, so a thrown object still counts as failed and
                // any write it made still counts toward the commit.
                succeeded += outcome.Row.Success ? 1 : 0;
                // One accepted Modify() anywhere is enough to make the call commit or leave a
                // pending change.
                modified |= outcome.Modified;
                unverified += outcome.Unverified ? 1 : 0;
                restoreFailures.AddRange(outcome.RestoreFailures);
            }

            // Say from the aggregate what the rows say per object; the per-row alsoChanged and
            // driftBeforeWrite arrays carry the names.
            int withSideEffects = rows.Count(r => r.AlsoChanged is { Count: > 0 });
            string sideEffectsClause = withSideEffects == 0
                ? string.Empty
                : string.Format(
                    " {0} object(s) had members OTHER than the requested paths changed by the write " +
                    "(alsoChanged on the row).",
                    withSideEffects);
            int drifted = rows.Count(r => r.DriftBeforeWrite is { Count: > 0 });
            string driftClause = drifted == 0
                ? string.Empty
                : string.Format(
                    " {0} object(s) had changed since the plan (driftBeforeWrite); they were written " +
                    "from a fresh select.",
                    drifted);

            if (mode == PropertyWriteMode.Trial)
            {
                // A trial restores every object it wrote: with no restore failure nothing from
                // this call is left pending.
                bool restored = restoreFailures.Count == 0;
                // Every failed object was restored if restored is true, so in a trial "failed"
                // means refused or not read back, never left changed.
                int failed = plans.Count - succeeded;
                string trialMessage = (restored, failed) switch
                {
                    (true, > 0) =>
                        $"TRIAL: {failed} of {plans.Count} object(s) FAILED (Tekla refused the change " +
                        "or a field did not read back; see each row); every object is back as it " +
                        "was before the write (nothing to commit).",
                    (true, _) =>
                        "TRIAL: every change was written, read back and restored, and each object's " +
                        "whole snapshot matches the one before the write; nothing is left changed " +
                        "by this call (nothing to commit).",
                    _ =>
                        $"TRIAL RESTORE FAILED: {restoreFailures.Count} problem(s); the model IS " +
                        $"LEFT CHANGED there (pending, not committed). Check each object in Tekla " +
                        $"(sideEffects on the row lists every member that still differs).",
                };
                string trialSummary = trialMessage +
                    $" {succeeded} of {plans.Count} object(s) OK." + sideEffectsClause + driftClause +
                    (restored ? string.Empty : " Not restored: " + string.Join(" | ", restoreFailures) + ".");
                // The edit summary carries trialMessage alone. The longer trialSummary, with the
                // OK count and clauses, goes in the result's own summary.
                return new ObjectPropertyWriteResultDto(
                    new EditSummaryDto(plans.Count, succeeded, plans.Count - succeeded, false, false, trialMessage),
                    "trial",
                    rows,
                    restored,
                    trialSummary,
                    warnings);
            }

            // Commit is attempted only through this call, and it receives whether any object was
            // actually modified.
            bool? committed = ModelEditOperations.CommitIfRequested(
                model, false, commit, modified, commitMessage, "set_object_properties", logger, out string message);
            string summary = $"{succeeded} of {plans.Count} object(s) written and verified by read-back.";
            if (unverified > 0)
            {
                summary += $" {unverified} object(s) were accepted by Tekla but the read-back did NOT confirm " +
                           "every value; those changes ARE in the model and are " +
                           "part of this call's " + (commit ? "commit." : "pending change.");
            }
            summary += sideEffectsClause + driftClause;
            // On a real write, failures come only from refused writes that were not fully put
            // back.
            if (restoreFailures.Count > 0)
            {
                summary += $" {restoreFailures.Count} refused write(s) could not be fully put back: " +
                           string.Join(" | ", restoreFailures) + ".";
            }
            return new ObjectPropertyWriteResultDto(
                ModelEditValidation.Summarize(plans.Count, succeeded, false, commit, committed, modified, message),
                "write",
                rows,
                null,
                summary,
                warnings);
            });
        }
        #region Planning (reads only: resolution, conversion, catalog)

        private static List<ObjectPlan> Plan(
            Model model, IReadOnlyList<ObjectPropertyWriteRequest> requests, List<string> warnings)
        {
            List<string> problems = new List<string>();
            List<ObjectPlan> plans = new List<ObjectPlan>();
            // Duplicates are keyed by the Tekla ID of the resolved object, so two different GUID
            // strings that select the same object are still caught.
            Dictionary<int, string> seen = new Dictionary<int, string>();
            foreach (ObjectPropertyWriteRequest request in requests)
            {
                string label = $"changes[{request.Index}] ({request.Guid})";
                ModelObject? obj = ModelEditOperations.Resolve(model, request.Guid, out string unresolved);
                if (obj == null)
                {
                    problems.Add(label + ": " + unresolved);
                    continue;
                }

                // The dictionary holds the first label seen for each ID, so the problem text
                // points at the earlier request.
                int id = obj.Identifier.ID;
                if (seen.TryGetValue(id, out string? earlier))
                {
                    problems.Add($"{label}: the same object as {earlier} (ID {id}); give each object once.");
                    continue;
                }
                seen[id] = label;

                // The object TYPE must allow property writes. Refused outright rather than warned:
                // components are changed with obdedor_modify_component and assemblies are numbered
                // with their own tool.
                string type = obj.GetType().Name;
                string? refusal = ObjectTypeRefusal(obj);
                if (refusal != null)
                {
                    problems.Add(label + ": " + refusal);
                    continue;
                }

                List<FieldPlan> fields = new List<FieldPlan>();
                foreach (PropertyWriteRequest requested in request.Paths)
                {
                    PropertyPathResolution? resolution = Resolver.Resolve(obj, requested.Path, out string? reason);
                    if (resolution == null)
                    {
                        problems.Add($"{label} '{requested.Path}': {reason}");
                        continue;
                    }

                    object? converted = PropertyValueConverter.Convert(
                        requested.Value, resolution.LeafType, resolution.Kind, TeklaPoint, out reason);
                    if (reason != null)
                    {
                        problems.Add($"{label} '{resolution.Canonical}': {reason}");
                        continue;
                    }

                    // Catalog names are checked BEFORE writing anything, because Tekla (and Modify)
                    // accept names that are not in the catalog.
                    string? profileOrMaterial = CatalogCheck(resolution, converted as string, problems, warnings, label);
                    // Bolt fields get no catalog lookup. This note replaces whatever CatalogCheck
                    // returned so the row says the value was not checked.
                    if (IsBoltCatalogField(resolution))
                    {
                        // Tekla accepts any standard or size on a bolt group without complaint,
                        // so the note says the value was not checked.
                        profileOrMaterial =
                            "Not checked against the bolt catalog (Tekla accepts any standard or size " +
                            "silently); obdedor_modify_bolt_groups checks it.";
                    }

                    object? original = PropertyValueConverter.Snapshot(resolution.Current, resolution.Kind, TeklaPoint);
                    fields.Add(Decide(obj, resolution, original, converted, profileOrMaterial));
                }

                plans.Add(new ObjectPlan(request, obj, type, fields));
            }

            // One problem anywhere refuses the whole call before anything is written: a typo in
            // the last object must not leave half a set applied.
            if (problems.Count > 0)
            {
                throw new ModelEditValidationException(
                    $"Refused: {problems.Count} problem(s); nothing was written. " + string.Join(" | ", problems));
            }
            return plans;
        }

        /// <summary>
        /// Why an object's TYPE allows no property writes, or null when it is a kind the tool
        /// writes (parts, bolt groups, welds, fittings, cut planes). Component parameters are
        /// changed through obdedor_modify_component; assemblies are numbered by obdedor_modify_parts.
        /// Neither is silently accepted here.
        /// </summary>
        private static string? ObjectTypeRefusal(ModelObject obj)
        {
            return obj switch
            {
                BaseComponent component =>
                    $"is a component ({component.GetType().Name} '{component.Name}'); its parameters " +
                    "are component attributes: use obdedor_modify_component.",
                Assembly =>
                    "is an assembly; its numbering is changed with obdedor_modify_parts " +
                    "(assemblyPrefix/assemblyStartNumber; its parts by their own GUIDs).",
                // The five kinds this tool writes.
                Part or BoltGroup or BaseWeld or Fitting or CutPlane =>
                    null,
                _ =>
                    $"is a {obj.GetType().Name}; this tool writes parts, bolt groups, welds, " +
                    "fittings and cut planes only.",
            };
        }

        /// <summary>
        /// Looks a profile or material value up in the model's catalog before any change is made.
        /// Tekla (and Modify) accept unknown names, so the write would otherwise "succeed" with a
        /// profile that is not there: a name not in the catalog is a problem.
        /// </summary>
        private static string? CatalogCheck(
            PropertyPathResolution resolution, string? value, List<string> problems, List<string> warnings, string where)
        {
            // The profile string and the material string get a lookup in their own catalog;
            // every other string value ('NAME', 'IFCTYPE', ...) is written as given.
            System.Reflection.PropertyInfo leaf = resolution.Chain[resolution.Chain.Count - 1];
            // The declaring type is checked as well as the name, so only the profile and material
            // objects' strings are looked up, never another member with the same name.
            bool profileField = leaf.Name == "ProfileString" && leaf.DeclaringType == typeof(Profile);
            bool materialField = leaf.Name == "MaterialString" && leaf.DeclaringType == typeof(Material);
            if (value == null || (!profileField && !materialField))
            {
                return null;
            }

            CatalogCheckResult result = profileField
                ? TeklaCatalog.CheckProfile(value)
                : TeklaCatalog.CheckMaterial(value);
            switch (result.Status)
            {
                case "not-found":
                    problems.Add(
                        $"{where} '{resolution.Canonical}': '{value}' is not in this model's " +
                        $"{(profileField ? "profile" : "material")} catalog" +
                        (result.Suggestions.Count > 0
                            ? "; closest: " + string.Join(", ", result.Suggestions)
                            : string.Empty) + "." +
                        (profileField
                            ? " Find the real name with obdedor_find_profiles (family and sizes in words, " +
                              "e.g. \"lipped channel 200 x 75 x 2.5\", \"round bar 30\") instead of " +
                              "guessing spellings; if the family is not in the catalog, ask the " +
                              "engineer before substituting another one."
                            : string.Empty));
                    // A name not in the catalog is added to problems, which refuses the whole call
                    // in Plan. The null note is never used.
                    return null;
                case "unverified":
                    warnings.Add($"{where} '{resolution.Canonical}': {result.Detail}");
                    // When the catalog cannot be read, the write goes ahead with a warning and a
                    // note instead of being refused.
                    return "Catalog check not possible: " + result.Detail;
                default:
                    return "Found in the catalog (" + result.Kind + ").";
            }
        }

        /// <summary>
        /// True for the two bolt group strings Tekla accepts without checking: BoltStandard
        /// and BoltSize. A name the catalog does not have is accepted silently, so the
        /// "verified by read-back" summary would never tell the caller the value was not checked.
        /// </summary>
        private static bool IsBoltCatalogField(PropertyPathResolution resolution)
        {
            System.Reflection.PropertyInfo leaf = resolution.Chain[resolution.Chain.Count - 1];
            return typeof(BoltGroup).IsAssignableFrom(leaf.DeclaringType) &&
                   leaf.Name is "BoltStandard" or "BoltSize";
        }

        private static FieldPlan Decide(object obj, PropertyPathResolution resolution,
            object? original, object? requested, string? baseNote)
        {
            // Equality is judged by value kind through the converter, not by reference. For
            // example, two Points with the same X, Y and Z count as no change.
            bool changes = !PropertyValueConverter.AreEqual(original, requested, resolution.Kind, TeklaPoint);
            string? note = baseNote;
            // A bolt-hole path may add its own note and count as a change even when the
            // path's own values match.
            (string HoleNote, bool HoleChanges)? holes =
                BoltHoleFacade.Check(obj, resolution.Canonical, requested, resolution.Kind,
                    TeklaPoint, changes);
            // The bolt-hole check can only add to changes, never clear a change that the path's
            // own comparison found.
            if (holes != null)
            {
                changes |= holes.Value.HoleChanges;
                // Notes are joined with a space, with the catalog note first and the hole note
                // after it.
                note = note == null ? holes.Value.HoleNote : note + " " + holes.Value.HoleNote;
            }
            // BaseNote is kept apart from the combined note so WriteOne can call Decide again
            // without adding the hole note twice.
            return new FieldPlan(resolution, original, requested, changes, note, baseNote);
        }

        private static ObjectPropertyWriteResultDto DryRunResult(List<ObjectPlan> plans, List<string> warnings)
        {
            List<ObjectPropertyWriteRowDto> rows = plans.Select(p =>
            {
                // The dry run counts only paths whose value differs. An object that holds every
                // value still counts as a success.
                int changing = p.Fields.Count(f => f.Changes);
                string text = changing == 0
                    ? "DRY RUN: already holds every requested value; nothing would be written."
                    : $"DRY RUN: would set {changing} of {p.Fields.Count} path(s) and call Modify() once.";
                return new ObjectPropertyWriteRowDto(
                    GuidOf(p.Obj), p.Obj.Identifier.ID, p.Type, true, text, false, null,
                    p.Fields.Select(f => Field(f)).ToList());
            }).ToList();
            int fields = plans.Sum(p => p.Fields.Count);
            int wouldChange = plans.Sum(p => p.Fields.Count(f => f.Changes));
            return new ObjectPropertyWriteResultDto(
                ModelEditValidation.Summarize(plans.Count, plans.Count, true, false, null, false),
                "dryRun",
                rows,
                null,
                $"DRY RUN: {plans.Count} object(s), {fields} path(s) planned, {wouldChange} would change. " +
                "Nothing was written. " +
                "Run with trial=true to see what Tekla does with the change and put it back, or dryRun=false to keep it.",
                warnings);
        }

        #endregion

        #region Writing, verification and restore (Tekla I/O)

        /// <summary>
        /// One object's own result when writing it threw: once Modify() had accepted the change,
        /// that fact (and, for a trial stopped before its restore, the restore failure) is kept
        /// in the row and never dropped with the exception.
        /// </summary>
        private static WriteOutcome FailedOutcome(
            ObjectPlan plan, PropertyWriteMode mode, WriteProgress progress, Exception ex, ILogger logger)
        {
            bool trial = mode == PropertyWriteMode.Trial;
            string guid;
            int? id;
            // Reading the identifier can itself throw on a broken object. The GUID from the
            // request is used so the row still names the object.
            try
            {
                guid = GuidOf(plan.Obj);
                id = plan.Obj.Identifier.ID;
            }
            catch
            {
                guid = plan.Request.Guid;
                id = null;
            }

            // Unwrap is applied so the message shown is the inner cause rather than a wrapper
            // exception.
            string detail = PropertyPathResolver.Unwrap(ex).Message;
            logger.LogWarning(ex, "{Tool}: the write or its result failed for guid={Guid} (modified={Modified}, restoreDone={RestoreDone}).",
                Tool, guid, progress.Modified, progress.RestoreDone);
            // This copies the restore failures already gathered before the exception, so they
            // survive next to the new one.
            List<string> failures = new List<string>(progress.RestoreFailures);
            string text;
            if (!progress.Modified)
            {
                text = "Failed before Modify() returned true (" + detail + "); nothing was written for this object.";
            }
            else if (trial && !progress.RestoreDone)
            {
                text = "Modify() returned true, then the trial failed (" + detail + ") BEFORE its restore " +
                       "finished: the model IS LEFT CHANGED there (pending, not committed). Check the object in Tekla.";
                // The trial never reached its restore, so this object stays changed and must
                // appear in the call's not-restored list.
                failures.Add(plan.Type + " " + guid + ": the trial stopped before its restore finished (" + detail + ")");
            }
            else
            {
                text = "Modify() returned true, then building this object's result failed (" + detail + "); " +
                       (trial
                            ? "the restore had run: the call's message lists anything it did not put back."
                            : "the change IS in the model and part of this call's commit/pending change.");
            }

            // Only a real write counts as unverified here. A trial's leftover change is carried by
            // RestoreFailures instead.
            return new WriteOutcome(
                new ObjectPropertyWriteRowDto(guid, id, plan.Type, false, text, progress.Modified, null,
                    Array.Empty<PropertyWriteFieldDto>()),
                Modified: progress.Modified,
                Unverified: !trial && progress.Modified,
                RestoreFailures: failures);
        }

        /// <summary>An outcome for an object whose row failed before anything changed on it.</summary>
        private static WriteOutcome Unwritten(
            ObjectPlan plan, string guid, int id, string text,
            List<FieldPlan>? fields = null, IReadOnlyList<PropertyDriftDto>? drift = null)
        {
            return new WriteOutcome(
                new ObjectPropertyWriteRowDto(guid, id, plan.Type, false, text, false, null,
                    (fields ?? plan.Fields).Select(f => Field(f)).ToList(), drift),
                Modified: false,
                Unverified: false,
                RestoreFailures: Array.Empty<string>());
        }

        /// <summary>
        /// One object: re-select it, change every planned setting (the originals are put back if
        /// Modify refuses the set), check Modify()'s return, then read each value straight
        /// back from a FRESH copy of the object and compare the whole object with its snapshot
        /// before the write. A trial then puts every changed setting back and checks the restored
        /// object against that snapshot; a real write leaves the change pending for the caller's commit.
        /// </summary>
        private static WriteOutcome WriteOne(Model model, ObjectPlan plan, PropertyWriteMode mode, ILogger logger,
            WriteProgress progress)
        {
            string guid = GuidOf(plan.Obj);
            int id = plan.Obj.Identifier.ID;
            bool trial = mode == PropertyWriteMode.Trial;
            // Re-select the object right before the write and modify the fresh copy.
            ModelObject? obj = Reselect(model, plan.Obj);
            // A failed re-select stops this object before any setter runs.
            if (obj == null)
            {
                return Unwritten(plan, guid, id,
                    "The object could not be re-selected right before the write; nothing was written for this object.");
            }

            // Drift guard: the plan is a select plus reads, and the write re-selects the
            // object, so an edit made between the two would otherwise be swallowed silently.
            // Compare the original the plan took against the freshly selected object; on a
            // mismatch the fresh value is what the write copies and what a restore puts back,
            // so the drift never survives a trial and a real write is made over it knowingly.
            List<PropertyDriftDto> drift = new List<PropertyDriftDto>();
            List<FieldPlan> fields = new List<FieldPlan>(plan.Fields.Count);
            foreach (FieldPlan planned in plan.Fields)
            {
                PropertyPathResolution? paths;
                string? reason;
                try
                {
                    paths = Resolver.Resolve(obj, planned.Resolution.Canonical, out reason);
                }
                catch (Exception reResolveFailure)
                {
                    paths = null;
                    reason = PropertyPathResolver.Unwrap(reResolveFailure).Message;
                }
                // A path that resolved at plan time but not now stops this object before anything
                // is set. A plan is never applied to a structure that has changed.
                if (paths == null)
                {
                    return Unwritten(plan, guid, id,
                        $"{planned.Resolution.Canonical} no longer resolves on the freshly selected " +
                        $"object ({reason}); nothing was written for this object.");
                }

                object? current = PropertyValueConverter.Snapshot(paths.Current, paths.Kind, TeklaPoint);
                // If this value differs from the planned original, someone edited the object
                // between the plan and the write. The drift is reported on the row, not refused.
                if (!PropertyValueConverter.AreEqual(current, planned.Original, paths.Kind, TeklaPoint))
                {
                    drift.Add(new PropertyDriftDto(
                        paths.Canonical.Text,
                        PropertyValueConverter.ToJson(planned.Original, paths.Kind, TeklaPoint),
                        PropertyValueConverter.ToJson(current, paths.Kind, TeklaPoint)));
                }
                // Decide runs again against the value just read, not the planned original. A path
                // that drifted to the requested value becomes "no change", and a drifted path
                // becomes a change even if the plan found none. The fresh value also becomes the
                // Original that a restore writes back.
                fields.Add(Decide(obj, paths, current, planned.Requested, planned.BaseNote));
            }
            List<PropertyDriftDto>? driftList = drift.Count > 0 ? drift : null;
            string driftText = string.Empty;
            if (drift.Count > 0)
            {
                driftText = "Changed since the plan (driftBeforeWrite): "
                            + string.Join(", ", drift.Select(d => d.Path))
                            + "; the write and any restore use the values read from a fresh select right before it.";
                logger.LogWarning("{Tool}: guid={Guid} changed between the plan and the write: {Paths}.",
                    Tool, guid, string.Join(", ", drift.Select(d => d.Path)));
            }

            List<FieldPlan> changing = fields.Where(f => f.Changes).ToList();
            // If every path already holds its value (possibly because of drift), there is no
            // Modify() call and the row is a success with Modified=false.
            if (changing.Count == 0)
            {
                return new WriteOutcome(
                    new ObjectPropertyWriteRowDto(guid, id, plan.Type, true,
                        Join(driftText, "Already holds every requested value; nothing was written."), false, null,
                        fields.Select(f => Field(f)).ToList(), driftList),
                    Modified: false,
                    Unverified: false,
                    RestoreFailures: Array.Empty<string>());
            }

            Guid originalGuid = obj.Identifier.GUID;
            // The whole-object snapshot before the write, the changing paths, and the originals
            // as ordered pairs for any restore.
            ObjectState before = ObjectState.Capture(obj, Resolver);
            List<string> changingPaths = changing.Select(f => f.Resolution.Canonical.Text).ToList();
            // The originals are taken from the fresh select (drift included), and only for the
            // changing paths. These are what any restore writes back.
            List<(PropertyPath Path, object? Value)> originals = changing
                .Select(f => (f.Resolution.Canonical, f.Original)).ToList();
            // A setter that throws stops this object before Modify() is called.
            foreach (FieldPlan field in changing)
            {
                try
                {
                    PropertyPathResolver.Write(obj, field.Resolution.Chain, field.Requested);
                }
                catch (Exception setterFailure)
                {
                    return Unwritten(plan, guid, id,
                        Join(driftText, $"Setting {field.Resolution.Canonical} threw " +
                        $"({PropertyPathResolver.Unwrap(setterFailure).Message}); Modify() was not called, " +
                        "nothing was written for this object."), fields, driftList);
                }
            }

            // One Modify() for every changed setting; a refusal puts the originals back.
            bool modified;
            try
            {
                modified = obj.Modify();
            }
            catch (Exception setterFailure)
            {
                logger.LogWarning(setterFailure, "{Tool}: Modify threw for guid={Guid}.", Tool, guid);
                modified = false;
            }

            if (!modified)
            {
                // A refused set is never left half applied. RefusedModify writes the originals
                // back and checks them with a fresh select, and the row reports Modified=false.
                return RefusedModify(model, obj, plan, guid, id, fields, changing, before, originals, driftText, driftList, logger);
            }
            // This is set straight after Modify() accepts the change, before any logging or
            // read-back. An exception from here on still reaches FailedOutcome with Modified=true,
            // so the change is never reported as unwritten.
            progress.Modified = true;
            foreach (FieldPlan field in changing)
            {
                logger.LogInformation(
                    "MUTATION {Tool} {Mode} guid={Guid} id={Id} type={Type} path={Path} before={Before} after={After}.",
                    Tool, trial ? "trial-write" : "write", guid, id, plan.Type, field.Resolution.Canonical,
                    Text(field, field.Original), Text(field, field.Requested));
            }

            // Every field is read back from a freshly selected copy, and the whole object is
            // compared with its snapshot before the write, leaving out the changed paths.
            ModelObject? fresh = Reselect(model, obj);
            // The read-back is keyed by FieldPlan reference identity. Records compare by value, so
            // two identical plans would share an entry.
            Dictionary<FieldPlan, (object? Value, bool Matches, string? Failure)> readBack = new Dictionary<FieldPlan, (object? Value, bool Matches, string? Failure)>();
            bool? stillSaved = null;
            List<MemberChangeDto>? sideEffects = null;
            if (fresh != null)
            {
                // Both copies must still carry the GUID taken before the write. A mismatch on
                // either one turns stillSaved false and marks the row unverified.
                stillSaved = fresh.Identifier.GUID == originalGuid && obj.Identifier.GUID == originalGuid;
                foreach (FieldPlan field in changing)
                {
                    readBack[field] = ReadField(fresh, field, field.Requested);
                }
                // The requested paths are left out of this diff because they are meant to differ.
                // Anything else that changed shows up as alsoChanged.
                sideEffects = ToChanges(ObjectState.Diff(before, ObjectState.Capture(fresh, Resolver), changingPaths));
            }

            if (sideEffects is { Count: > 0 })
            {
                logger.LogInformation(
                    "{Tool}: guid={Guid} the write also changed {Count} other member(s): {Members}.",
                    Tool, guid, sideEffects.Count, Names(sideEffects.Select(c => c.Member)));
            }

            // The paths whose read-back does not match the written value.
            List<FieldPlan> restoreChanges = readBack
                .Where(r => !r.Value.Matches)
                .Select(r => r.Key).ToList();
            Dictionary<FieldPlan, (object? Value, bool Matches, string? Failure)> restored = new Dictionary<FieldPlan, (object? Value, bool Matches, string? Failure)>();
            string? restoreClause = null;
            List<MemberChangeDto>? restoreSideEffects = null;
            if (trial)
            {
                restoreClause = Restore(model, obj, fresh, plan, changing, before, originals, restored, progress.RestoreFailures, out restoreSideEffects, logger);
                // RestoreDone is set only after Restore returns. If Restore throws, it stays false
                // and FailedOutcome reports the object as left changed.
                progress.RestoreDone = true;
            }

            // Each changed path's row carries its read-back, its restored value and their notes.
            PropertyWriteFieldDto PresentResult(FieldPlan f)
            {
                if (!f.Changes)
                {
                    return Field(f);
                }
                (object? Value, bool Matches, string? Failure)? readResult = null;
                if (readBack.TryGetValue(f, out (object? Value, bool Matches, string? Failure) read))
                {
                    readResult = read;
                }
                (object? Value, bool Matches, string? Failure)? restoreResult = null;
                if (restored.TryGetValue(f, out (object? Value, bool Matches, string? Failure) back))
                {
                    restoreResult = back;
                }
                IEnumerable<string?> notes = new[] { f.Note, readResult?.Failure, restoreResult?.Failure }
                    .Where(n => n != null);
                // The `with { }` copy lets the read-back and restore columns be filled in without
                // touching the row that Field built. The same Field output serves unchanged paths
                // and the dry run.
                PropertyWriteFieldDto presented = Field(f) with
                {
                    ReadBack = readResult.HasValue
                        ? PropertyValueConverter.ToJson(readResult.Value.Value, f.Resolution.Kind, TeklaPoint)
                        : null,
                    ReadBackMatches = readResult?.Matches,
                    RestoredReadBack = restoreResult.HasValue
                        ? PropertyValueConverter.ToJson(restoreResult.Value.Value, f.Resolution.Kind, TeklaPoint)
                        : null,
                    // In a trial, a changed path with no restore result counts as not restored
                    // (false), never as unknown. A real write leaves this null.
                    Restored = trial ? (bool?)(restoreResult?.Matches ?? false) : null,
                    Note = notes.Any() ? string.Join(" ", notes) : null,
                };
                return presented;
            }

            List<PropertyWriteFieldDto> outputFields = fields.Select(PresentResult).ToList();
            List<string> verification = new List<string> { driftText };
            // allVerified starts true and each check below can only clear it.
            bool allVerified = true;
            bool unverified = false;
            if (fresh == null)
            {
                allVerified = false;
                unverified = true;
                verification.Add("Tekla accepted the change (Modify returned true), but the object could not be " +
                                 "re-selected, so nothing was read back; the change IS in the model.");
            }
            else if (restoreChanges.Count > 0)
            {
                allVerified = false;
                unverified = true;
                verification.Add((trial ? "Tekla did NOT keep every value as written: " : "Tekla accepted the change, but the read-back differs; the change IS in the model and part of this call's commit/pending change: ")
                                 + string.Join("; ", restoreChanges.Select(m => $"{m.Resolution.Canonical} set {Text(m, m.Requested)}, read {Text(m, readBack[m].Value)}")) + ".");
            }
            else
            {
                verification.Add($"Written and verified by read-back ({changing.Count} path(s), one Modify()).");
            }
            if (sideEffects is { Count: > 0 })
            {
                verification.Add($"The write also changed {sideEffects.Count} other member(s) (alsoChanged): " +
                                 Names(sideEffects.Select(c => c.Member)) + (trial ? "." : "; they are in the model too."));
            }
            // A snapshot cut at the node cap means members past the cap were neither diffed nor
            // restored.
            if (before.Truncated)
            {
                verification.Add("The object snapshot was cut at the formatter's node cap; members beyond it were not compared.");
            }
            if (stillSaved == false)
            {
                allVerified = false;
                verification.Add("WARNING: the GUID changed through Modify().");
            }
            if (trial)
            {
                if (progress.RestoreFailures.Count > 0)
                {
                    allVerified = false;
                }
                // In a trial, restoreClause is always set by Restore, and it states whether the
                // object is back.
                verification.Add(restoreClause ?? string.Empty);
            }

            ObjectPropertyWriteRowDto row = new ObjectPropertyWriteRowDto(
                guid,
                id,
                plan.Type,
                allVerified,
                string.Join(" ", verification.Where(s => s.Length > 0)),
                true,
                stillSaved,
                outputFields,
                driftList,
                sideEffects is { Count: > 0 } ? sideEffects : null,
                restoreSideEffects is { Count: > 0 } ? restoreSideEffects : null);
            return new WriteOutcome(row,
                Modified: true,
                Unverified: !trial && unverified,
                RestoreFailures: progress.RestoreFailures.ToList());
        }

        /// <summary>
        /// Modify() refused the change: the originals (and any member the setters changed) are
        /// written back and modified once, then a fresh select is compared with the originals
        /// and with the whole-object snapshot before the write.
        /// </summary>
        private static WriteOutcome RefusedModify(Model model, ModelObject obj, ObjectPlan plan, string guid, int id,
            List<FieldPlan> fields, List<FieldPlan> changing, ObjectState before,
            IReadOnlyList<(PropertyPath Path, object? Value)> originals, string driftText, List<PropertyDriftDto>? driftList, ILogger logger)
        {
            // Modify is called once with the originals; whatever it returns, the fresh select
            // below decides whether the object is back as it was.
            RestoreReport report = ObjectStateRestore.Restore(obj, before, originals, Resolver);
            bool? putBack = null;
            try
            {
                putBack = obj.Modify();
            }
            catch (Exception setterFailure)
            {
                logger.LogWarning(setterFailure, "{Tool}: Modify with the originals threw for guid={Guid}.", Tool, guid);
            }
            ModelObject? fresh = Reselect(model, obj);
            // The per-path check uses the original values. The whole-object diff below can still
            // fail an object that passes this check.
            var (matches, note) = VerifyOriginals(fresh, changing);
            List<MemberChangeDto>? sideEffects = null;
            if (fresh != null)
            {
                // Passing null excludes nothing. After a refusal every member, requested paths
                // included, must match the snapshot taken before the write.
                sideEffects = ToChanges(ObjectState.Diff(before, ObjectState.Capture(fresh, Resolver), null));
                if (sideEffects.Count > 0)
                {
                    // A member that still differs overrides a clean per-path check. The object
                    // counts as restored only when the whole snapshot matches.
                    matches = false;
                    note = Join(note, $"{sideEffects.Count} member(s) differ from the snapshot before the write " +
                                      $"(sideEffects): {Names(sideEffects.Select(s => s.Member))}");
                }
            }
            if (matches)
            {
                logger.LogWarning("{Tool}: Modify returned false for guid={Guid} type={Type}; " +
                                  "originals put back (Modify {PutBack}); a fresh select matches the object before the write.",
                    Tool, guid, plan.Type, putBack);
            }
            else
            {
                logger.LogWarning("{Tool}: Modify returned false for guid={Guid} type={Type}; " +
                                  "originals put back (Modify {PutBack}) but the model is LEFT CHANGED: {Note}.",
                    Tool, guid, plan.Type, putBack, note);
            }
            string text = "Tekla rejected the change: Modify() returned false (the Open API gives no reason; " +
                          "check the values against Tekla's dialog). The originals were put back" + ExtraText(report) +
                          " (Modify " + (putBack == true ? "true" : putBack == false ? "false" : "threw") + "); " +
                          (matches
                              ? "a fresh select matches the object as it was before the write."
                              : "the fresh select does NOT match the object as it was before the write: " + note + ". " +
                                "The model IS LEFT CHANGED there (pending, not committed).");
            return new WriteOutcome(
                new ObjectPropertyWriteRowDto(guid, id, plan.Type, false, Join(driftText, text), false, null,
                    fields.Select(f => Field(f)).ToList(), driftList,
                    null, sideEffects is { Count: > 0 } ? sideEffects : null),
                Modified: false,
                Unverified: false,
                RestoreFailures: matches ? Array.Empty<string>() : new[] { plan.Type + " " + guid + ": " + note });
        }

        /// <summary>
        /// A trial only: the originals are written back and modified once, each changed path is
        /// read back from a fresh select against its original, and the whole object AS SAVED is
        /// compared with the snapshot taken BEFORE the write. Every problem is added to
        /// <paramref name="failures"/>.
        /// </summary>
        private static string Restore(Model model, ModelObject written, ModelObject? fresh, ObjectPlan plan,
            List<FieldPlan> changing, ObjectState before,
            IReadOnlyList<(PropertyPath Path, object? Value)> originals,
            Dictionary<FieldPlan, (object? Value, bool Matches, string? Failure)> restored, List<string> failures, out List<MemberChangeDto>? sideEffects, ILogger logger)
        {
            string guid = GuidOf(written);
            // The originals go onto the freshly selected copy when there is one, so the restore is
            // applied to what Tekla saved. The object that was written is only a fallback for when
            // the re-select after the write returned null.
            ModelObject target = fresh ?? written;
            RestoreReport report = ObjectStateRestore.Restore(target, before, originals, Resolver);

            // Restore problems on the requested paths are recorded before Modify(), so they are
            // reported even if the restore's Modify() succeeds.
            foreach (string structural in report.RequestedProblems)
            {
                failures.Add(plan.Type + " " + guid + " " + structural);
            }

            bool accepted;
            try
            {
                // A single Modify() puts back every original. A false return is recorded below as
                // a failure, but the read-back still runs so the row shows what Tekla kept.
                accepted = target.Modify();
            }
            catch (Exception setterFailure)
            {
                logger.LogWarning(setterFailure, "{Tool}: restore Modify threw for guid={Guid}.", Tool, guid);
                accepted = false;
            }
            foreach (FieldPlan field in changing)
            {
                logger.LogInformation(
                    "MUTATION {Tool} trial-restore guid={Guid} type={Type} path={Path} before={Before} after={After} modify={Modified}.",
                    Tool, guid, plan.Type, field.Resolution.Canonical, Text(field, field.Requested),
                    Text(field, field.Original), accepted);
            }
            foreach (string member in report.ExtraRestored)
            {
                logger.LogInformation(
                    "MUTATION {Tool} trial-restore guid={Guid} type={Type} member={Member} (changed by the write, written back) modify={Modified}.",
                    Tool, guid, plan.Type, member, accepted);
            }

            // This is a second fresh select, made after the restore's Modify(). Checking the copy
            // that was just modified would only show the values set in memory.
            ModelObject? verify = Reselect(model, written);
            foreach (FieldPlan field in changing)
            {
                restored[field] = verify == null
                    ? (null, false, "Could not re-select the object after the restore.")
                    : ReadField(verify, field, field.Original);
            }

            // Each path that does not read back as its original becomes a failure. When nothing
            // could be re-selected, the value shown is "(not re-selected)".
            foreach (KeyValuePair<FieldPlan, (object? Value, bool Matches, string? Failure)> result in restored.Where(r => !r.Value.Matches))
            {
                failures.Add(string.Format(
                    "{0} {1} {2}: original {3}, read after restore ",
                    plan.Type, guid, result.Key.Resolution.Canonical, Text(result.Key, result.Key.Original))
                    + (verify == null ? "(not re-selected)" : Text(result.Key, result.Value.Value)));
            }

            // The restored object is compared as it is SAVED: every member that still differs
            // from the snapshot before the write is named.
            sideEffects = null;
            if (verify != null)
            {
                // Null excludes nothing: after a restore, the requested paths must match the
                // earlier snapshot too.
                List<MemberDifference> leftChanged = ObjectState.Diff(before, ObjectState.Capture(verify, Resolver), null);
                if (leftChanged.Count > 0)
                {
                    sideEffects = ToChanges(leftChanged);
                    failures.Add(string.Format(
                        "{0} {1}: after the restore {2} member(s) still differ from the object before the write (sideEffects): ",
                        plan.Type, guid, leftChanged.Count) + Names(leftChanged.Select(d => d.Member)));
                }
            }

            if (!accepted)
            {
                failures.Add($"{plan.Type} {guid}: Modify() with the originals returned false");
            }
            // The failures list belongs to this object's progress, so its count covers this object
            // alone, including problems recorded before Modify().
            if (failures.Count > 0)
            {
                logger.LogWarning("{Tool}: TRIAL RESTORE FAILED for {Type} guid={Guid}: {Failures}. The model is LEFT CHANGED there.",
                    Tool, plan.Type, guid, string.Join(" | ", failures));
                return "TRIAL RESTORE FAILED: " + string.Join("; ", failures) +
                       (report.Notes.Count > 0 ? ". Not written back: " + string.Join("; ", report.Notes) : string.Empty) +
                       ". The model IS LEFT CHANGED there (pending, not committed): check the object in Tekla.";
            }
            return "Trial: the originals were written back" + ExtraText(report) +
                   ", and a fresh select matches the whole object as it was before the write (restored).";
        }
        private static string ExtraText(RestoreReport report)
        {
            return report.ExtraRestored.Count == 0
                ? string.Empty
                : $", with {report.ExtraRestored.Count} other member(s) the setters had changed " +
                  $"({Names(report.ExtraRestored)})";
        }

        /// <summary>Reads each changing path on a fresh copy against its original (match flag, note).</summary>
        private static (bool Matches, string Note) VerifyOriginals(ModelObject? fresh, List<FieldPlan> changing)
        {
            if (fresh == null)
            {
                return (false, "the object could not be re-selected to check.");
            }
            List<string> off = new List<string>();
            foreach (FieldPlan field in changing)
            {
                (object? value, bool matches, string? failure) = ReadField(fresh, field, field.Original);
                if (!matches)
                {
                    // When the read failed, the failure text is shown in place of the value.
                    off.Add($"{field.Resolution.Canonical} reads {failure ?? Text(field, value)}, original {Text(field, field.Original)}");
                }
            }
            return (off.Count == 0, string.Join("; ", off));
        }

        /// <summary>A snapshot diff as verification rows: ordered, truncated at 100.</summary>
        private static List<MemberChangeDto> ToChanges(List<MemberDifference> differences)
        {
            // At most 100 differences are turned into rows. The counts in messages come from the
            // lists, which here are also capped at 100.
            return differences.Take(MaxMemberChanges).Select(d =>
                new MemberChangeDto(d.Member,
                    PropertyValueConverter.AnyToJson(ObjectState.DisplayValue(d.Before)),
                    PropertyValueConverter.AnyToJson(ObjectState.DisplayValue(d.After)))).ToList();
        }

        /// <summary>Up to ten member names for a message, with a count of the rest.</summary>
        private static string Names(IEnumerable<string> members)
        {
            List<string> names = members.ToList();
            // For example, 13 member names give the first ten followed by " (+3 more)".
            return string.Join(", ", names.Take(10)) + (names.Count > 10 ? $" (+{names.Count - 10} more)" : string.Empty);
        }

        private static string Join(string first, string second)
        {
            // Empty parts are dropped, so there is no leading or doubled space. For example, ""
            // and "x" give "x", and "a" and "b" give "a b".
            return (first.Length, second.Length) switch
            {
                (0, _) => second,
                (_, 0) => first,
                _ => first + " " + second,
            };
        }

        /// <summary>Reads one path back from a freshly selected copy and compares it with <paramref name="expected"/>.</summary>
        private static (object? Value, bool Matches, string? Failure) ReadField(ModelObject fresh, FieldPlan field, object? expected)
        {
            // A failing read fails the read-back only, never the write or restore before it.
            try
            {
                // The path is resolved again on the fresh copy because the chain resolved earlier
                // belongs to a different instance.
                PropertyPathResolution? resolution = Resolver.Resolve(fresh, field.Resolution.Canonical, out string? reason);
                if (resolution == null)
                {
                    return (null, false, "Could not be read back: " + reason);
                }
                object? value = resolution.Current;
                // The comparison uses the kind from the plan, so a read-back is judged by the same
                // rules as the planning step.
                bool matches = PropertyValueConverter.AreEqual(value, expected, field.Resolution.Kind, TeklaPoint);
                return (value, matches, null);
            }
            catch (Exception ex)
            {
                return (null, false, "Could not be read back: " + PropertyPathResolver.Unwrap(ex).Message);
            }
        }

        /// <summary>Re-selects the object by identifier; null when it cannot be selected.</summary>
        private static ModelObject? Reselect(Model model, ModelObject obj)
        {
            try
            {
                // Any exception during the select is reported as null, and callers treat null as
                // "could not be re-selected".
                return model.SelectModelObject(obj.Identifier);
            }
            catch
            {
                return null;
            }
        }

        private static PropertyWriteFieldDto Field(FieldPlan f)
        {
            PropertyPathResolution paths = f.Resolution;
            string path = paths.Canonical.Text;
            string type = PropertyValueConverter.FriendlyTypeName(paths.LeafType);
            string kind = PropertyValueConverter.KindName(paths.Kind);
            JsonElement? before = PropertyValueConverter.ToJson(f.Original, paths.Kind, TeklaPoint);
            JsonElement? after = PropertyValueConverter.ToJson(f.Requested, paths.Kind, TeklaPoint);
            bool written = f.Changes;
            // Only enum leaves list their allowed names. Other kinds return null.
            string[]? allowed = paths.Kind == PropertyValueKind.Enum ? Enum.GetNames(paths.LeafType) : null;
            string? access = paths.Access;
            // A changed path shows its note as it stands. An unchanged one always gets a "No
            // change" text, with any note added after it.
            string note = f.Changes
                ? f.Note!
                : f.Note == null
                    ? "No change: the object already holds this value."
                    : "No change. " + f.Note;
            return new PropertyWriteFieldDto(path, type, kind, before, after, written, allowed, access, null, null, null, null, note);
        }

        private static string Text(FieldPlan field, object? value)
        {
            return PropertyValueConverter.ToText(value, field.Resolution.Kind, TeklaPoint);
        }

        /// <summary>
        /// The object's GUID as text, or its ID when it has no GUID.
        /// </summary>
        private static string GuidOf(ModelObject obj)
        {
            // A GUID of Guid.Empty falls back to the ID written in invariant culture. Otherwise
            // the GUID uses the hyphenated "D" form.
            return obj.Identifier.GUID == Guid.Empty
                ? obj.Identifier.ID.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : obj.Identifier.GUID.ToString("D");
        }
        /// <summary>
        /// Mutable state the write/restore cycle leaves behind even when the OUTER catch of
        /// <see cref="WriteOne"/> gets an exception: whether Modify() accepted the change, whether
        /// a trial's restore finished, and the restore failures so far. A Modify() that returned
        /// true with a trial still running is reported by <see cref="FailedOutcome"/>.
        /// </summary>
        private sealed class WriteProgress
        {
            public bool Modified;
            public bool RestoreDone;
            public readonly List<string> RestoreFailures = new List<string>();
        }

        /// <summary>One resolved object, its type name and its planned paths.</summary>
        private sealed record ObjectPlan(
            ObjectPropertyWriteRequest Request,
            ModelObject Obj,
            string Type,
            List<FieldPlan> Fields)
        {
            public bool AnyChange => Fields.Any(f => f.Changes);
        }

        /// <summary>One writable path on an object: its original value, the converted request, and the notes.</summary>
        private sealed record FieldPlan(
            PropertyPathResolution Resolution,
            object? Original,
            object? Requested,
            bool Changes,
            string? Note,
            string? BaseNote);

        /// <summary>One object's result: its row, the modified/unverified flags, and restore failures.</summary>
        private sealed record WriteOutcome(
            ObjectPropertyWriteRowDto Row,
            bool Modified,
            bool Unverified,
            IReadOnlyList<string> RestoreFailures);

        /// <summary>Tekla's point type for the value converter.</summary>
        private static readonly PointKind TeklaPoint = new PointKind(
            typeof(Point),
            (x, y, z) => new Point(x, y, z),
            p => { Point pt = (Point)p; return (pt.X, pt.Y, pt.Z); });

        /// <summary>The Tekla-specific resolver: which types are object references.</summary>
        private static readonly PropertyPathResolver Resolver = new PropertyPathResolver(TeklaPoint, IsObjectReference);
        #endregion
    }
}
