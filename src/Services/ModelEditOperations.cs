/*
 * Moves, copies and deletes Tekla model objects for the server's edit tools, and turns each
 * per-object outcome into a result row or a warning instead of an exception. Each entry point
 * follows the same order. It resolves its targets from an explicit list, with duplicates removed,
 * or from the current Tekla selection. It validates and checks guards before any mutation, acts on
 * each object, then runs follow-up checks, and finally calls CommitIfRequested, which commits only
 * when asked, outside a dry run, and only when something changed. Moves read attached bolt groups
 * and cut positions beforehand, so afterwards they can carry the bolts along and report cuts that
 * stayed behind. Copies read the source welds and bolt groups beforehand and map each copied part
 * to its source. Afterwards they reconcile duplicates and attachments, continuing any earlier
 * series kept in CopySeriesRegistry. Deletes gather what may go along and which parts stay joined,
 * and can demand an explicit confirmation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    // The object-edit capabilities (move, copy, delete) behind the model edit tools. What this class
    // adds on top of the raw Tekla calls:
    //   - every mutation is announced in the server log at INFORMATION level;
    //   - validation and guardrails run BEFORE anything is touched;
    //   - moved bolt groups follow their parts, and cuts that stay behind are reported as warnings;
    //   - copies are reconciled against the source: duplicate welds and bolt groups are deleted and
    //     welds or bolt groups still attached to an original part are re-attached to its copy;
    //   - every commit is opt-in and reported in the result rather than thrown.
    public static class ModelEditOperations
    {
        /// <summary>At most this many cuts of the moved parts are checked after a move.</summary>
        private const int MaxCutsChecked = 2000;

        /// <summary>How far the computed target of a move may be from where the object actually reads
        /// back, before the result is flagged.</summary>
        private const double ReferenceToleranceMm = 1.0;

        /// <summary>Most identifiers one move, copy or delete call acts on.</summary>
        private const int MaxGuidsPerCall = 10000;

        /// <summary>Most identifiers one bulk batch registers.</summary>
        private const int MaxBulkTargets = 2000000;

        // ------------------------------------------------------------------
        // Resolution — one rule shared by move / copy / delete
        // ------------------------------------------------------------------

        /// <summary>Rejection message when the resolved model object is not a part.</summary>
        public static string NotAPart(ModelObject obj)
        {
            // Builds the rejection text from the object's runtime type name, for example "Beam"
            // for a beam; obj must not be null because GetType is called on it directly.
            return ModelEditValidation.NotAPartText(obj.GetType().Name);
        }

        /// <summary>Resolves a model-object identifier to its live object and states why it did not resolve.
        /// A Tekla object ID (a positive number, as the Inquire command shows it) resolves by ID; anything else
        /// must be a well-formed GUID.</summary>
        internal static ModelObject Resolve(Model model, string guid, out string error)
        {
            // The out parameter starts as an empty string, so a successful lookup leaves no stale
            // message for a caller that reads it.
            error = string.Empty;
            // A null identifier becomes an empty string here; it then fails both format checks and
            // gets the "neither ... nor" message, which quotes the raw value as given.
            string trimmed = (guid ?? string.Empty).Trim();
            // The object-ID form is tested first, and objectId only carries a meaning when it
            // returns true; anything that is not a positive ID must pass the GUID check below.
            bool isObjectId = ModelEditValidation.IsObjectId(trimmed, out int objectId);
            if (!isObjectId && !ModelEditValidation.IsWellFormedGuid(trimmed))
            {
                error = "'" + guid + "' is neither a well-formed GUID nor a Tekla object ID (a positive number, as Inquire shows).";
                return null;
            }
            try
            {
                // The two Identifier constructors pick the lookup: the int overload looks up by
                // numeric ID, the string overload by GUID. Both go through SelectModelObject, so
                // the object returned reflects the model's current state.
                ModelObject obj = isObjectId
                    ? model.SelectModelObject(new Identifier(objectId))
                    : model.SelectModelObject(new Identifier(trimmed));
                // SelectModelObject reports a missing object by returning null; obj is still
                // returned (as null) with the error text set to match the spelling that was used.
                if (obj == null)
                {
                    error = isObjectId
                        ? $"No object with ID {objectId} exists in the model."
                        : "No object with this GUID exists in the model.";
                }
                return obj;
            }
            catch (Exception ex)
            {
                // A throwing lookup is turned into error text and a null result, so one bad
                // identifier in a batch does not abort the calls that process the others.
                error = "Lookup failed: " + ex.Message;
                return null;
            }
        }

        /// <summary>The guids a call acts on: the given list without duplicates, or, when guids is omitted,
        /// the Tekla selection — but only when it holds 1..cap objects; an empty or over-cap selection is
        /// refused.</summary>
        internal static List<string> ResolveGuidsOrSelection(Model model, List<string> guids, int cap, string verb,
            string parameterName = "guids", List<string> duplicates = null)
        {
            // An explicit list, even an empty one, takes this path, and the Tekla selection is not
            // read at all.
            if (guids != null) return DistinctObjects(model, guids, duplicates);
            // Reads what is currently selected in the Tekla model view; this needs a running Tekla
            // session with a UI selection.
            ModelObjectEnumerator selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            List<string> ids = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (selected.MoveNext())
            {
                ModelObject obj = selected.Current;
                if (obj == null) continue;
                // Each selected object gets its GUID in "D" form (hyphenated) as its key, or its
                // numeric ID when the GUID is empty. With the case-insensitive set, an object
                // enumerated twice collapses to one entry.
                string key = obj.Identifier.GUID != Guid.Empty
                    ? obj.Identifier.GUID.ToString("D")
                    : obj.Identifier.ID.ToString(CultureInfo.InvariantCulture);
                // Repeats are skipped before the cap test, so they never count toward the limit.
                if (!seen.Add(key)) continue;
                // The test runs before adding, so exactly cap distinct objects pass, and finding
                // one more throws. With a cap of 10000, the 10001st distinct object refuses the
                // whole call rather than silently truncating the selection.
                if (ids.Count == cap)
                    throw new ModelEditValidationException(SelectionOverCap(parameterName, cap, verb));
                ids.Add(key);
            }
            // An empty selection is refused as well, so an omitted list never turns into a call
            // that does nothing without saying so.
            if (ids.Count == 0)
                throw new ModelEditValidationException(NothingSelected(parameterName, verb));
            return ids;
        }

        private static string NothingSelected(string parameterName, string verb)
        {
            // Both selection messages name the omitted parameter and the verb, so the caller
            // learns how to retry: select in Tekla, or pass the identifiers explicitly.
            return parameterName + " was omitted and nothing is selected in the Tekla model view, so there is nothing to " +
                verb + ". Select the objects in Tekla first, or pass " + parameterName + " explicitly.";
        }

        private static string SelectionOverCap(string parameterName, int cap, string verb)
        {
            return parameterName + " was omitted and more than " + cap + " objects are selected in the Tekla model view, but the limit " +
                "is " + cap + " per call. Refusing to " + verb + " an arbitrary " + cap + " of them: narrow the selection, or pass " +
                parameterName + " explicitly.";
        }

        /// <summary>The targets of the current Tekla selection read by object id (1..cap), or null when the
        /// selection cannot be read.</summary>
        internal static List<string> SelectionById(int cap, string verb, string parameterName = "guids")
        {
            // EnumeratorIds.Selection yields the selected objects' numeric IDs; null means the
            // selection could not be read this way, and the caller then uses the object-based
            // path.
            int[] ids = EnumeratorIds.Selection();
            if (ids == null) return null; // unreadable selection — the caller falls back
            if (ids.Length == 0)
                throw new ModelEditValidationException(NothingSelected(parameterName, verb));
            // This uses the same cap rule as the enumerating path: up to cap objects are accepted,
            // and one more is refused.
            if (ids.Length > cap)
                throw new ModelEditValidationException(SelectionOverCap(parameterName, cap, verb));
            // The IDs are converted into the target strings the callers work with by
            // IdScanRules.AsTargets.
            return IdScanRules.AsTargets(ids);
        }

        /// <summary>The given identifiers without duplicates. When the list mixes object ids and GUIDs, the
        /// smaller group is resolved and re-keyed in the other spelling, so one object given once by ID and once
        /// by GUID is seen as a duplicate. An identifier that does not resolve keeps its literal key.</summary>
        internal static List<string> DistinctObjects(Model model, List<string> given, List<string> duplicates = null)
        {
            // keys stays index-aligned with given throughout; ObjectKey marks numeric IDs with the
            // "I:" prefix, which the counts below rely on.
            string[] keys = given.Select(ModelEditValidation.ObjectKey).ToArray();
            int idKeyCount = keys.Count(k => k.StartsWith("I:", StringComparison.Ordinal));
            // Everything that is not an ID key counts toward the GUID side, including malformed
            // strings, which are never resolved below.
            int guidKeyCount = given.Count - idKeyCount;
            if (idKeyCount > 0 && guidKeyCount > 0)
            {
                // Only the smaller group is looked up, to keep model lookups few. With 3 IDs and
                // 50 GUIDs, the 3 IDs are re-keyed to "G:" plus their GUID; on a tie, the IDs are
                // the ones re-keyed.
                bool canonicaliseIds = idKeyCount <= guidKeyCount;
                for (int i = 0; i < given.Count; i++)
                {
                    bool wasIdKey = keys[i].StartsWith("I:", StringComparison.Ordinal);
                    // Entries of the larger group keep their original keys; only the chosen group
                    // is resolved.
                    if (wasIdKey != canonicaliseIds) continue;
                    try
                    {
                        // A malformed GUID skips the lookup and yields null, so it keeps its
                        // literal key.
                        ModelObject obj = wasIdKey
                            ? model.SelectModelObject(new Identifier(int.Parse(keys[i].Substring("I:".Length), CultureInfo.InvariantCulture)))
                            : (ModelEditValidation.IsWellFormedGuid(given[i]) ? model.SelectModelObject(new Identifier(given[i].Trim())) : null);
                        if (obj == null) continue;
                        // An entry is re-keyed only when the other spelling exists: a GUID-less
                        // object keeps its "I:" key, and an object without a positive ID keeps its
                        // GUID key.
                        if (wasIdKey && obj.Identifier.GUID != Guid.Empty) keys[i] = "G:" + obj.Identifier.GUID.ToString("D");
                        else if (!wasIdKey && obj.Identifier.ID > 0) keys[i] = "I:" + obj.Identifier.ID.ToString(CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        // Not resolvable by this spelling: keep the literal key, a plain duplicate still collides.
                    }
                }
            }
            // The final deduplication is done by the shared keys array; the optional duplicates
            // list is passed through so the callers can report what was dropped.
            return ModelEditValidation.DistinctByKeys(given, keys, duplicates);
        }

        // ------------------------------------------------------------------
        // Bulk batch registration
        // ------------------------------------------------------------------

        /// <summary>Registers the guids a bulk batch acts on: the selection read by id when guids is omitted
        /// (falling back to the selection by object when it cannot be read), otherwise the given guids.</summary>
        internal static (List<string> Guids, BulkBatch Batch) BeginBulk(Model model, string tool, List<string> guids,
            string verb, IEnumerable<string> arguments)
        {
            // When guids is omitted, the ID-based selection read is tried first, and its null
            // result (unreadable) falls through the ?? to the object-based selection read. When
            // guids is given, the left side is null and the explicit list is deduplicated. The
            // second argument of Ordered tells whether the list came from the selection.
            List<string> mutable = (guids == null ? SelectionById(MaxBulkTargets, verb, "guids") : null)
                ?? BulkBatch.Ordered(ResolveGuidsOrSelection(model, guids, MaxBulkTargets, verb, "guids"), guids == null);
            string modelKey;
            try
            {
                // If the model key cannot be read, the batch is still begun, with a null key.
                modelKey = TeklaMcpServer.Services.ModelKey.Of(model);
            }
            catch (Exception)
            {
                modelKey = null;
            }
            return (mutable, BulkBatch.Begin(tool, modelKey, mutable, arguments));
        }

        /// <summary>An object's GUID string (or the given identifier when it has none) and its Tekla object id.</summary>
        internal static (string Guid, int Id) RowIds(ModelObject obj, string given)
        {
            // Reading the identifier may throw on a stale object; the fallback (given, 0) keeps
            // the row, with 0 standing for an unknown object id.
            try
            {
                Guid guid = obj.Identifier.GUID;
                return (guid != Guid.Empty ? guid.ToString("D") : given, obj.Identifier.ID);
            }
            catch (Exception)
            {
                return (given, 0);
            }
        }

        // ------------------------------------------------------------------
        // obdedor_move_objects
        // ------------------------------------------------------------------

        internal static MoveObjectsResultDto MoveObjects(Model model, List<string> guids, TranslationDto translation,
            ValidatedRotation rotationInput, bool dryRun, bool commit, string commitMessage, ILogger logger)
        {
            // warnings doubles as the sink for duplicate notes, so identifiers dropped as
            // duplicates show up in the move result's warnings.
            List<string> warnings = new List<string>();
            List<string> guidList = ResolveGuidsOrSelection(model, guids, MaxGuidsPerCall, "move", duplicates: warnings);
            // Resolving the pivot throws a validation error when the pivot cannot be located,
            // before anything in the model is touched.
            ResolvedRotation rotation = ResolveRotation(model, rotationInput);
            // step is the translation that is applied after the rotation, or on its own when there
            // is no rotation.
            Vec3 step = new Vec3(translation.Dx, translation.Dy, translation.Dz);

            // Refuse a real mutation while a macro is running.
            if (!dryRun) MacroGuard.ThrowIfMacroRunning();

            List<MoveObjectResultDto> results = new List<MoveObjectResultDto>();
            int changed = 0;
            bool anyChanged = false;
            // Each identifier is resolved once, and its error is kept for its result row. OrderBy
            // is a stable sort, so the listed order is kept within each group, and unresolved
            // entries (null) sort with the first group.
            var resolved = guidList
                .Select(g => (guid: g, obj: Resolve(model, g, out string err), err))
                .OrderBy(r => r.obj is BaseComponent ? 1 : 0) // parts (and other single objects) first, components after them
                .ToList();

            // An object whose assembly is also listed goes with that assembly and is not moved a second time.
            Dictionary<int, int> coveredByListedAssembly = CoveredByListedAssembly(
                resolved.Where(r => r.obj != null).Select(r => r.obj).ToList());
            // Each placeholder records where in results its row goes, its identifier, its object
            // and the ID of the listed assembly that covers it.
            List<(int Index, string Guid, ModelObject Obj, int By)> partsOfMovedAssemblies = new List<(int Index, string Guid, ModelObject Obj, int By)>();

            // listedIds lets CollectAttachedBoltGroups skip bolt groups that were listed
            // themselves, so they move only once, as listed objects.
            HashSet<int> listedIds = new HashSet<int>(resolved.Where(r => r.obj != null).Select(r => r.obj.Identifier.ID));
            // Only Part instances count here, including parts that also move through a listed
            // assembly. Assemblies and components contribute no bolt groups or cuts to the follow
            // checks.
            List<Part> partsMoved = resolved.Where(r => r.obj is Part).Select(r => (Part)r.obj).ToList();
            HashSet<int> partIds = new HashSet<int>(partsMoved.Select(p => p.Identifier.ID));

            // Bolt groups of the moved parts that are not listed themselves: they follow when all the parts
            // they bolt move, and are reported as left behind otherwise.
            List<AttachedBoltGroup> boltsAttached = new List<AttachedBoltGroup>();
            List<string> boltsLeftBehind = new List<string>();
            // Each unlisted bolt group found on a listed part is sorted by whether every part it
            // bolts is listed.
            foreach (AttachedBoltGroup attached in CollectAttachedBoltGroups(partsMoved, listedIds, logger))
            {
                // If a group bolts parts 11 and 12 and only 11 is listed, the group goes to the
                // left-behind list; if both are listed, it is kept for MoveAttachedBoltGroups.
                if (MovedAttachmentCheck.AllPartsMoved(attached.PartIds, partIds))
                {
                    boltsAttached.Add(attached);
                    continue;
                }
                // Each entry names all the parts the group bolts and the subset of them that is
                // moving, so the caller can see what is missing.
                boltsLeftBehind.Add($"{attached.Id} (bolts parts {string.Join(", ", attached.PartIds)}; moved: {string.Join(", ", attached.PartIds.Where(partIds.Contains))})");
            }
            // Up to 10 left-behind groups are named, with "..." marking more; the wording switches
            // between "would" and "were" for dry runs.
            if (boltsLeftBehind.Count > 0)
                warnings.Add($"{boltsLeftBehind.Count} bolt group(s) {(dryRun ? "would be" : "were")} left where they are because only some of the parts " +
                    $"they bolt {(dryRun ? "would move" : "moved")}: {string.Join("; ", boltsLeftBehind.Take(10))}{(boltsLeftBehind.Count > 10 ? "; ..." : string.Empty)}. " +
                    "Move such a group yourself (list its id) or include all its parts.");

            // The cuts of the moved parts, read before the move, so the check afterwards can tell which stayed behind.
            Dictionary<int, CutPosition> cutsBefore = dryRun ? null : ReadCutPositions(partsMoved, logger);
            // Cuts are not read in a dry run (cutsBefore stays null there). movedOk collects the
            // IDs of objects that really moved, and the bolt follow-up, the cut check and the
            // assembly rows all rely on it.
            HashSet<int> movedOk = new HashSet<int>();
            foreach ((string g, ModelObject obj, string readErr) in resolved)
            {
                // An unresolved identifier gets a failed row carrying its lookup error, and the
                // loop continues with the next one.
                if (obj == null)
                {
                    results.Add(new MoveObjectResultDto(g, false, readErr, null, null, null, null));
                    continue;
                }
                // A covered object takes a null placeholder, so the rows keep the listed order. It
                // is not moved on its own because its assembly carries it.
                if (coveredByListedAssembly.TryGetValue(obj.Identifier.ID, out int partedByAssembly))
                {
                    partsOfMovedAssemblies.Add((results.Count, g, obj, partedByAssembly));
                    results.Add(null); // filled after the real ones, so the counts read true
                    continue;
                }
                string type = obj.GetType().Name;
                // Reference points are read only when rotating; a pure translation has no
                // before-and-after point check.
                PointDto before = rotation != null ? ReadReferencePoint(obj) : null;
                // Expected position: rotate about the pivot, then translate. For a pivot at the
                // origin, axis (0,0,1), +90 degrees and step (0,0,100), a reference point at
                // (1000,0,0) is expected at (0,1000,100).
                PointDto expected = rotation != null && before != null
                    ? RotationMath.Apply(Vec3.From(before), rotation, rotation.AngleDegrees, step).ToPoint()
                    : null;

                // A dry run counts the object as changed for the summary, touches nothing, and
                // reports where its reference point would go.
                if (dryRun)
                {
                    changed++;
                    string dryNote = rotation == null ? string.Empty
                        : expected == null
                            ? " (no reference point could be read for this object, so where it would go is not shown)"
                            : $" Reference point ({Fmt(before)}) would go to ({Fmt(expected)}).";
                    results.Add(new MoveObjectResultDto(g, true, "DRY RUN: would move." + dryNote, type, before, expected, null));
                    continue;
                }

                try
                {
                    // MoveOne returns Tekla's own success flag; false is reported as a rejection
                    // and is not counted.
                    bool moved = MoveOne(obj, translation, rotation, step);
                    if (moved)
                    {
                        changed++;
                        anyChanged = true;
                        // The object is only added to movedOk after a confirmed move, so the bolt
                        // and cut follow-ups act only on parts that actually moved.
                        movedOk.Add(obj.Identifier.ID);
                        logger.LogInformation(
                            "MUTATION move guid={Guid} type={Type} by ({Dx},{Dy},{Dz}) rotation={Rotation}.",
                            g, type, translation.Dx, translation.Dy, translation.Dz,
                            rotation == null ? "none" : $"{rotation.AngleDegrees} deg about ({Fmt(rotation.About.ToPoint())}) axis ({Fmt(rotation.Axis)})");

                        PointDto afterPoint = null;
                        string note = "Moved.";
                        if (rotation != null)
                        {
                            // The point is read again after calling Select, because obj may still
                            // carry its position from before the move; ReferenceCheckNote then
                            // compares it with the expected point.
                            afterPoint = ReadReferencePointFresh(obj);
                            note += ReferenceCheckNote(expected, afterPoint);
                        }
                        results.Add(new MoveObjectResultDto(g, true, note, type, before, expected, afterPoint));
                    }
                    else
                    {
                        // A false return is logged as a warning; the row keeps the type but has no
                        // points, because nothing moved.
                        logger.LogWarning("move guid={Guid} failed: MoveObject returned false.", g);
                        results.Add(new MoveObjectResultDto(g, false, "Tekla rejected the move (MoveObject returned false).", type, null, null, null));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "move guid={Guid} threw.", g);
                    // An exception affects only this object's row, and the loop goes on with the
                    // rest.
                    results.Add(new MoveObjectResultDto(g, false, "Move threw: " + ex.Message, type, null, null, null));
                }
            }

            // The filled-in rows: objects that go with their listed assembly. Only an assembly that
            // actually moved carries them along.
            foreach ((int index, string g, ModelObject obj, int by) in partsOfMovedAssemblies)
            {
                // The placeholders are filled only after the main loop, so every listed assembly
                // has been attempted by then. A dry run assumes the assembly would move.
                bool withAssembly = dryRun || movedOk.Contains(by);
                if (withAssembly)
                {
                    changed++;
                    // Adding the covered part to movedOk lets its bolt groups and cuts count as
                    // moved in the follow-up checks.
                    if (!dryRun) movedOk.Add(obj.Identifier.ID);
                }
                results[index] = new MoveObjectResultDto(g, withAssembly,
                    dryRun ? $"DRY RUN: would move with its assembly {by}, also in this call; not moved a second time."
                    : withAssembly ? $"Moved with its assembly {by}, also in this call; not moved a second time."
                    : $"Not moved: its assembly {by}, also in this call, did not move, and it is not moved on its own.",
                    obj.GetType().Name, null, null, null) with { MovedWithAssembly = withAssembly ? (int?)by : null };
            }

            int? boltsFollowed = null;
            int? cutsFollowed = null;
            if (dryRun)
            {
                // In a dry run, the number of bolt groups that would follow is reported, or null
                // when no parts are listed; cuts are not evaluated.
                boltsFollowed = partIds.Count != 0 ? boltsAttached.Count : (int?)null;
            }
            else if (anyChanged)
            {
                // The follow-ups run only when something moved, bolts before cuts. Both stay null
                // otherwise, which is distinct from zero.
                boltsFollowed = MoveAttachedBoltGroups(model, boltsAttached, movedOk, translation, rotation, step, warnings, logger);
                cutsFollowed = CheckCutsFollowed(model, cutsBefore, movedOk, rotation, step, warnings, logger);
            }

            // The commit runs only after every follow-up, so bolt moves are included in the same
            // commit.
            bool? committed = CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "move_objects", logger, out string commitError);

            // The summary is built from the number of distinct targets and the count of objects
            // changed or covered, plus the commit outcome.
            MoveObjectsResultDto answer = new MoveObjectsResultDto(
                ModelEditValidation.Summarize(guidList.Count, changed, dryRun, commit, committed, anyChanged, commitError, 0),
                translation, results, DescribeRotation(rotation), boltsFollowed, cutsFollowed, warnings.Count == 0 ? null : warnings);
            // BulkAnswer.Cut may shorten the listed rows by their success flag; RowsNotListed
            // tells how many rows were left out of the answer.
            var (listedResults, rowsNotListed) = BulkAnswer.Cut("obdedor_move_objects", answer, results, r => r.Success);
            return answer with { Results = listedResults, RowsNotListed = rowsNotListed };
        }

        private static bool MoveOne(ModelObject obj, TranslationDto translation, ResolvedRotation rotation, Vec3 step)
        {
            // Both branches use Tekla's MoveObject. A rotation maps the global frame onto a
            // rotated and shifted frame; a plain translation uses the vector overload.
            if (rotation != null)
            {
                // Rotating: move the object from the global frame to the rotated and translated target frame.
                RotationFrame target = RotationMath.TargetFrame(rotation, rotation.AngleDegrees, step);
                return Operation.MoveObject(obj, GlobalFrame(), ToCoordinateSystem(target));
            }

            // The vector overload shifts the object by (Dx, Dy, Dz) in global coordinates.
            return Operation.MoveObject(obj, new Vector(translation.Dx, translation.Dy, translation.Dz));
        }

        /// <summary>The bolt groups attached to the given parts that are not listed themselves, each read once.</summary>
        private static List<AttachedBoltGroup> CollectAttachedBoltGroups(IEnumerable<Part> parts, ISet<int> listedIds, ILogger logger)
        {
            // seen keeps a group that bolts several listed parts from being collected more than
            // once.
            List<AttachedBoltGroup> groups = new List<AttachedBoltGroup>();
            HashSet<int> seen = new HashSet<int>();
            foreach (Part part in parts)
            {
                try
                {
                    ModelObjectEnumerator enumerator = part.GetBolts();
                    while (enumerator.MoveNext())
                    {
                        // Only BoltGroup instances are kept; listed groups and groups already seen
                        // are skipped.
                        if (!(enumerator.Current is BoltGroup group)) continue;
                        if (listedIds.Contains(group.Identifier.ID) || !seen.Add(group.Identifier.ID)) continue;
                        // The probe points are captured now, before any move, as the "before"
                        // state for classifying the group afterwards.
                        groups.Add(new AttachedBoltGroup(group.Identifier.ID, BoltedPartIds(group), BoltProbePoints(group)));
                    }
                }
                catch (Exception ex)
                {
                    // A part whose bolts cannot be read is skipped with a debug log; its groups
                    // are then neither carried nor reported.
                    logger.LogDebug(ex, "move: reading the bolt groups of part {Id} threw.", part.Identifier.ID);
                }
            }
            return groups;
        }

        /// <summary>The ids of the parts a bolt group bolts: the part bolted to, the part bolted, then the
        /// other parts, without duplicates.</summary>
        internal static List<int> BoltedPartIds(BoltGroup group)
        {
            // The order is PartToBoltTo, then PartToBeBolted, then the other parts, without
            // duplicates. With bolt-to 5, to-be-bolted 7 and other parts 5 and 9, the result is
            // [5, 7, 9].
            List<int> ids = new List<int>();
            void Add(ModelObject part)
            {
                // Null parts are ignored, so a group with a missing main part still yields the
                // parts it does have.
                if (part != null && !ids.Contains(part.Identifier.ID)) ids.Add(part.Identifier.ID);
            }
            Add(group.PartToBoltTo);
            Add(group.PartToBeBolted);
            try
            {
                // A null OtherPartsToBolt list is treated as empty.
                foreach (ModelObject other in group.OtherPartsToBolt?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                    Add(other);
            }
            catch (Exception)
            {
                // Other parts unreadable: the two main parts still count.
            }
            return ids;
        }

        /// <summary>The first and last bolt position of a group, each as a plain point; a group whose positions
        /// cannot be read probes its two defining points.</summary>
        private static List<PointDto> BoltProbePoints(BoltGroup group)
        {
            // Non-Point entries are dropped; a null or empty position list falls back to the
            // group's two defining points.
            List<Point> positions = group.BoltPositions?.OfType<Point>().ToList() ?? new List<Point>();
            if (positions.Count == 0)
                positions = new List<Point> { group.FirstPosition, group.SecondPosition };
            // First and last are taken; a group with a single bolt yields the same point twice.
            // Two probes are enough to tell a shifted group from one left in place.
            Point first = positions[0], last = positions[positions.Count - 1];
            return new List<PointDto> { new PointDto(first.X, first.Y, first.Z), new PointDto(last.X, last.Y, last.Z) };
        }

        /// <summary>Carries each bolt group of the moved parts along with the move, unless it already moved with
        /// them or is somewhere else. Returns how many groups followed.</summary>
        private static int MoveAttachedBoltGroups(Model model, List<AttachedBoltGroup> bolts, ISet<int> movedOk,
            TranslationDto translation, ResolvedRotation rotation, Vec3 step, List<string> warnings, ILogger logger)
        {
            // Groups already carried by Tekla with their parts are counted as followed but not
            // moved again; they are named in a closing note.
            int followed = 0;
            List<int> alreadyFollowed = new List<int>();
            foreach (AttachedBoltGroup attached in bolts)
            {
                // This rechecks against movedOk, the parts that actually moved; a part whose own
                // move failed keeps its groups where they are.
                if (!attached.PartIds.All(movedOk.Contains))
                {
                    warnings.Add($"Bolt group {attached.Id} (parts {string.Join(", ", attached.PartIds)}) was not moved: not all of its parts moved " +
                        "(see results).");
                    continue;
                }
                // The expected probe positions use the same rotate-then-translate rule as the
                // moved objects.
                List<PointDto> expected = attached.Before.Select(p => RotateAndTranslate(p, rotation, step)).ToList();
                try
                {
                    // The group is re-read by ID to see where it is now, after its parts moved.
                    List<PointDto> now = ReadBoltProbePointsFresh(model, attached.Id);
                    // Classify compares the before, current and expected probes within 1 mm and
                    // names the case: "moved", "unchanged", "ambiguous", or anything else, which
                    // means the group is elsewhere.
                    string outcome = now == null ? null : MovedAttachmentCheck.Classify(attached.Before, now, expected, ReferenceToleranceMm);
                    // "moved" means the parts' move already carried the group, so moving it here
                    // would shift it twice.
                    if (outcome == "moved")
                    {
                        // Already carried by its parts' move: moving it again would move it twice.
                        alreadyFollowed.Add(attached.Id);
                        followed++;
                        continue;
                    }
                    // "ambiguous" (the transform leaves both probes in place) and "elsewhere" are
                    // reported and not touched; only "unchanged" goes on to be moved.
                    if (outcome != "unchanged")
                    {
                        warnings.Add(outcome == "ambiguous"
                            ? $"Bolt group {attached.Id} was not moved: this move does not displace its first and last bolts, so whether it " +
                                "already went with its parts cannot be told. Check it in the model."
                            : $"Bolt group {attached.Id} was not moved: " +
                                (now == null ? "its bolt positions could not be read" : "it is neither where it was nor where its parts went") +
                                ". Check it in the model.");
                        continue;
                    }
                    // The group is reselected by ID and moved with the same transform as its
                    // parts.
                    BoltGroup group = model.SelectModelObject(new Identifier(attached.Id)) as BoltGroup;
                    if (group == null || !MoveOne(group, translation, rotation, step))
                    {
                        warnings.Add($"Bolt group {attached.Id} was left behind: Tekla rejected moving it (MoveObject returned false). Move it yourself.");
                        continue;
                    }
                    followed++;
                    logger.LogInformation("MUTATION move attached bolt group id={Id} with its parts ({Parts}).", attached.Id, string.Join(",", attached.PartIds));
                    List<PointDto> after = ReadBoltProbePointsFresh(model, attached.Id);
                    // After the move, the group is read back; an unreadable result or any outcome
                    // but "moved" adds a warning that shows the first bolt's position against the
                    // expected one.
                    if (after == null || MovedAttachmentCheck.Classify(attached.Before, after, expected, ReferenceToleranceMm) != "moved")
                        warnings.Add($"Bolt group {attached.Id} was moved with its parts, but its bolts did not read back where expected (" +
                            (after == null ? "unreadable" : $"first bolt at ({Fmt(after[0])}), expected ({Fmt(expected[0])})") + "). Check it in the model.");
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "move: moving attached bolt group {Id} threw.", attached.Id);
                    // An exception leaves the group's state unknown, so the warning says it may
                    // have been left behind.
                    warnings.Add($"Bolt group {attached.Id} may have been left behind: moving it threw ({ex.Message}). Check it in the model.");
                }
            }
            // Up to 10 of the already-carried groups are named, with "..." for more.
            if (alreadyFollowed.Count > 0)
                warnings.Add($"NOTE: {alreadyFollowed.Count} bolt group(s) had already moved with their parts and were not moved again " +
                    $"({string.Join(", ", alreadyFollowed.Take(10))}{(alreadyFollowed.Count > 10 ? ", ..." : string.Empty)}).");
            return followed;
        }

        /// <summary>A bolt group re-read for the follow checks; null when it cannot be reselected.</summary>
        private static List<PointDto> ReadBoltProbePointsFresh(Model model, int id)
        {
            try
            {
                // Reselecting by ID gives the group's current state. A missing object, a non-bolt
                // object, or an exception gives null, which the callers report as unreadable.
                return model.SelectModelObject(new Identifier(id)) is BoltGroup group
                    ? BoltProbePoints(group)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static PointDto RotateAndTranslate(PointDto p, ResolvedRotation rotation, Vec3 step)
        {
            // Without a rotation this is a plain vector add: (100,0,0) with a step of (0,50,0)
            // gives (100,50,0).
            Vec3 v = rotation == null
                ? Vec3.From(p) + step
                : RotationMath.Apply(Vec3.From(p), rotation, rotation.AngleDegrees, step);
            return new PointDto(v.X, v.Y, v.Z);
        }

        /// <summary>Rotation carries a cut's normal direction with the cut.</summary>
        private static Vec3 RotateDirection(Vec3 v, ResolvedRotation rotation)
        {
            // Only the rotation applies to a direction, not the translation, and the angle is
            // converted from degrees to radians.
            return rotation == null
                ? v
                : RotationMath.RotateVector(v, rotation.Axis, rotation.AngleDegrees * Math.PI / 180.0);
        }

        /// <summary>The cuts of the given parts, at most MaxCutsChecked of them.</summary>
        private static Dictionary<int, CutPosition> ReadCutPositions(IEnumerable<Part> parts, ILogger logger)
        {
            // The map is keyed by cut ID, so a cut read twice overwrites its own entry instead of
            // taking up a second place.
            Dictionary<int, CutPosition> cuts = new Dictionary<int, CutPosition>();
            foreach (Part part in parts)
                foreach (CutPosition cut in ReadCutsOf(part, logger))
                {
                    // The cap is tested before each insert, so at most 2000 cuts are kept and
                    // reading stops as soon as that number is reached.
                    if (cuts.Count >= MaxCutsChecked) return cuts;
                    cuts[cut.Id] = cut;
                }
            return cuts;
        }

        private static List<CutPosition> ReadCutsOf(Part part, ILogger logger)
        {
            List<CutPosition> cuts = new List<CutPosition>();
            try
            {
                // GetBooleans enumerates the cuts, fittings and cut planes attached to the part.
                ModelObjectEnumerator enumerator = part.GetBooleans();
                while (enumerator.MoveNext())
                {
                    // Each cut has its own try block, so one unreadable cut does not end the
                    // enumeration of the others.
                    try
                    {
                        switch (enumerator.Current)
                        {
                            // For a cut solid, its position is the origin of the operative part's
                            // coordinate system.
                            case BooleanPart boolean when boolean.OperativePart != null:
                                CoordinateSystem solid = boolean.OperativePart.GetCoordinateSystem();
                                // A cut solid is judged on its origin only (Normal unset).
                                cuts.Add(new CutPosition(boolean.Identifier.ID, part.Identifier.ID, "cut",
                                    new PointDto(solid.Origin.X, solid.Origin.Y, solid.Origin.Z), null));
                                break;
                            // Fittings and cut planes carry a plane, recorded as an origin plus a
                            // unit normal.
                            case Fitting fitting when fitting.Plane != null:
                                cuts.Add(PlaneCut(fitting.Identifier.ID, part.Identifier.ID, "fitting", fitting.Plane));
                                break;
                            case CutPlane cutPlane when cutPlane.Plane != null:
                                cuts.Add(PlaneCut(cutPlane.Identifier.ID, part.Identifier.ID, "cut plane", cutPlane.Plane));
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogDebug(ex, "move: reading a cut of part {Id} threw.", part.Identifier.ID);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to start the enumeration leaves this part with no cuts, so nothing is
                // checked or warned for it.
                logger.LogDebug(ex, "move: reading the cuts of part {Id} threw.", part.Identifier.ID);
            }
            return cuts;
        }

        private static CutPosition PlaneCut(int id, int partId, string type, Plane plane)
        {
            // The plane normal is AxisX x AxisY.
            Vec3 normal = new Vec3(plane.AxisX.X, plane.AxisX.Y, plane.AxisX.Z)
                .Cross(new Vec3(plane.AxisY.X, plane.AxisY.Y, plane.AxisY.Z))
                .Normalized();
            // With AxisX (1,0,0) and AxisY (0,1,0), the stored normal is (0,0,1), and the origin
            // is the plane's origin.
            return new CutPosition(id, partId, type,
                new PointDto(plane.Origin.X, plane.Origin.Y, plane.Origin.Z),
                new PointDto(normal.X, normal.Y, normal.Z));
        }

        /// <summary>Judges each cut of the moved parts — where it was before the move, where it reads now, and
        /// where its part moved — and warns about every cut that stayed or went elsewhere. Returns how many cuts
        /// were found again after the move.</summary>
        private static int CheckCutsFollowed(Model model, Dictionary<int, CutPosition> before, ISet<int> movedOk, ResolvedRotation rotation, Vec3 step, List<string> warnings, ILogger logger)
        {
            int followed = 0;
            List<string> stayed = new List<string>();
            List<string> adrift = new List<string>();
            // Only the cuts of parts that actually moved are judged, grouped by part so each part
            // is reselected once.
            foreach (IGrouping<int, CutPosition> byPart in before.Values.Where(c => movedOk.Contains(c.PartId)).GroupBy(c => c.PartId))
            {
                Dictionary<int, CutPosition> after;
                try
                {
                    // The cuts are re-read from the reselected part. GroupBy with First keeps one
                    // entry per ID, because ToDictionary would throw on a repeated key.
                    after = (model.SelectModelObject(new Identifier(byPart.Key)) is Part part
                            ? ReadCutsOf(part, logger)
                            : new List<CutPosition>())
                        .GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
                }
                catch (Exception)
                {
                    // A part that cannot be reselected is skipped; its cuts are neither counted
                    // nor warned about.
                    continue;
                }
                foreach (CutPosition cut in byPart)
                {
                    // A cut that no longer appears on its part is not counted as found again and
                    // gets no warning.
                    if (!after.TryGetValue(cut.Id, out CutPosition now)) continue;
                    followed++;
                    PointDto expected = RotateAndTranslate(cut.Origin, rotation, step);
                    // A plane cut with a normal before and after is judged on its origin and its
                    // rotated normal; a cut solid is judged on its origin alone.
                    string outcome = cut.Normal != null && now.Normal != null
                        ? MovedAttachmentCheck.ClassifyPlane(cut.Origin, cut.Normal, now.Origin, now.Normal,
                            expected, RotateDirection(Vec3.From(cut.Normal), rotation).ToPoint(), ReferenceToleranceMm)
                        : MovedAttachmentCheck.Classify(new[] { cut.Origin }, new[] { now.Origin }, new[] { expected }, ReferenceToleranceMm);
                    string description = $"{cut.Type} {cut.Id} of part {cut.PartId}";
                    // Only "unchanged" (stayed put) and "elsewhere" (neither where it was nor
                    // where its part went) are reported; other outcomes stay silent.
                    if (outcome == "unchanged") stayed.Add(description);
                    else if (outcome == "elsewhere") adrift.Add(description);
                }
            }
            if (stayed.Count > 0)
                warnings.Add($"{stayed.Count} cut(s) did NOT move with their part ({string.Join("; ", stayed.Take(10))}{(stayed.Count > 10 ? "; ..." : string.Empty)}). " +
                    "This tool does not move cuts; check them in the model and move them yourself (obdedor_move_objects with their ids) if needed.");
            if (adrift.Count > 0)
                warnings.Add($"{adrift.Count} cut(s) are neither where they were nor where their part went ({string.Join("; ", adrift.Take(10))}" +
                    $"{(adrift.Count > 10 ? "; ..." : string.Empty)}). Check them in the model.");
            // Reaching the cap means ReadCutPositions stopped early, so any remaining cuts went
            // unchecked.
            if (before.Count >= MaxCutsChecked)
                warnings.Add($"Only the first {MaxCutsChecked} cuts of the moved parts were checked.");
            return followed;
        }

        /// <summary>
        /// The invariant culture keeps "." as the decimal point whatever the server locale. Points
        /// show up to 3 decimals and vectors up to 6, so (1000.12345, 0, 0) shows as "1000.123, 0,
        /// 0".
        /// </summary>
        private static string Fmt(PointDto p) => string.Format(CultureInfo.InvariantCulture, "{0:0.###}, {1:0.###}, {2:0.###}", p.X, p.Y, p.Z);
        private static string Fmt(Vec3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.######}, {1:0.######}, {2:0.######}", v.X, v.Y, v.Z);

        private static ResolvedRotationDto DescribeRotation(ResolvedRotation rotation)
        {
            // Returns null when there is no rotation; otherwise it echoes the pivot, axis and
            // angle as resolved, with the sign convention.
            return rotation == null ? null
                : new ResolvedRotationDto(rotation.About.ToPoint(), rotation.Axis.ToVector(), rotation.AngleDegrees,
                    "positive = counter-clockwise looking down the axis (right-hand rule); rotate about the pivot first, then translate");
        }

        /// <summary>Resolves the rotation pivot through the grid location resolver.</summary>
        private static ResolvedRotation ResolveRotation(Model model, ValidatedRotation rotation)
        {
            // No rotation means a pure translation; in that case nothing is resolved and nothing
            // can fail here.
            if (rotation == null) return null;
            (PointDto point, string error) = GridOperations.Resolve(model, new[] { rotation.About })[0];
            // Exactly one location is resolved and only its first result is used; a failure throws
            // a validation error prefixed with the parameter name.
            if (point == null) throw new ModelEditValidationException("rotation.about: " + error);
            return new ResolvedRotation(Vec3.From(point), rotation.Axis, rotation.AngleDegrees);
        }

        /// <summary>Tekla's global frame — the fixed reference MoveObject(CoordinateSystem, CoordinateSystem) is called with.</summary>
        private static CoordinateSystem GlobalFrame()
        {
            // The origin is (0,0,0) with unit X and Y axes. This is the source frame for
            // MoveObject and CopyObject, so the target frame alone defines the transform.
            return new CoordinateSystem(new Point(0.0, 0.0, 0.0), new Vector(1.0, 0.0, 0.0), new Vector(0.0, 1.0, 0.0));
        }

        private static CoordinateSystem ToCoordinateSystem(RotationFrame f)
        {
            // A field-by-field conversion of the rotation math's frame into Tekla's
            // CoordinateSystem.
            return new CoordinateSystem(
                new Point(f.Origin.X, f.Origin.Y, f.Origin.Z),
                new Vector(f.AxisX.X, f.AxisX.Y, f.AxisX.Z),
                new Vector(f.AxisY.X, f.AxisY.Y, f.AxisY.Z));
        }

        /// <summary>An object's reference point — the origin of its coordinate system (a part, a component, or an
        /// assembly's main part) — or null when it has none.</summary>
        private static PointDto ReadReferencePoint(ModelObject obj)
        {
            try
            {
                // Parts and components read their own coordinate system; an assembly uses its main
                // part's. An assembly whose main part is not a Part, and any other object type,
                // gives null.
                CoordinateSystem cs =
                    obj is Part part ? part.GetCoordinateSystem()
                    : obj is BaseComponent comp ? comp.GetCoordinateSystem()
                    : obj is Assembly asm ? (asm.GetMainPart() as Part)?.GetCoordinateSystem()
                    : null;
                return cs == null ? null : new Vec3(cs.Origin.X, cs.Origin.Y, cs.Origin.Z).ToPoint();
            }
            catch (Exception) { return null; }
        }

        private static PointDto ReadReferencePointFresh(ModelObject obj)
        {
            // Select reloads the object from the model; a false return means it cannot be re-read,
            // and the result is then null.
            try { return obj.Select() ? ReadReferencePoint(obj) : null; }
            catch (Exception) { return null; }
        }

        private static string ReferenceCheckNote(PointDto expected, PointDto after)
        {
            if (expected == null) return " (no reference point to check the rotation against)";
            if (after == null) return " WARNING: the reference point could not be read back, so the rotation is unconfirmed.";
            double off = ModelEditValidation.Distance(expected, after);
            // Within 1 mm counts as "as planned": 0.4 mm off passes, while 2.5 mm off gives a
            // warning ending "2.5 mm off", which advises checking and undoing.
            return off <= ReferenceToleranceMm
                ? " Reference point read back at (" + Fmt(after) + "), as planned."
                : " WARNING: reference point read back at (" + Fmt(after) + "), expected (" + Fmt(expected) + "): " +
                  off.ToString("0.#", CultureInfo.InvariantCulture) + " mm off. Check the model (and undo) before relying on this move.";
        }

        // ------------------------------------------------------------------
        // obdedor_copy_objects
        // ------------------------------------------------------------------

        internal static CopyObjectsResultDto CopyObjects(Model model, List<string> guids, TranslationDto translation,
            ValidatedRotation rotationInput, int copies, bool dryRun, bool commit, string commitMessage, ILogger logger)
        {
            List<string> duplicates = new List<string>();
            // Duplicate notes are gathered separately and seed the warnings list below.
            List<string> guidList = ResolveGuidsOrSelection(model, guids, MaxGuidsPerCall, "copy", duplicates: duplicates);
            ResolvedRotation rotation = ResolveRotation(model, rotationInput);
            // The number of copies is checked against the number of targets before the macro guard
            // and before any copying.
            ModelEditValidation.ValidateCopiesTotal(copies, guidList.Count);
            if (!dryRun) MacroGuard.ThrowIfMacroRunning();

            List<CopyObjectResultDto> results = new List<CopyObjectResultDto>();
            int copiedOk = 0;
            bool anyCopied = false;
            bool anyUncertain = false;
            // Unlike the move, entries are not reordered, so results follow the listed order apart
            // from the deferred rows added at the end.
            var resolved = guidList.Select(g => (guid: g, obj: Resolve(model, g, out string err), err)).ToList();
            // An object whose assembly is also listed is copied with that assembly, not on its own.
            Dictionary<int, int> coveredByListedAssembly = CoveredByListedAssembly(
                resolved.Where(r => r.obj != null).Select(r => r.obj).ToList());
            // The placeholders for covered objects work as they do in the move: they are filled
            // once it is known whether their assembly was copied in full.
            List<(int Index, string Guid, ModelObject Obj, int By)> coveredParts = new List<(int Index, string Guid, ModelObject Obj, int By)>();
            HashSet<int> copiedInFull = new HashSet<int>();
            // Only parts copied on their own count as source parts; parts covered by a listed
            // assembly are left out.
            List<Part> livePartsToCopy = resolved
                .Where(r => r.obj is Part && !coveredByListedAssembly.ContainsKey(r.obj.Identifier.ID))
                .Select(r => (Part)r.obj).ToList();
            // sourcePartIds decides whether a component's primary part is copied in this call and
            // scopes the weld and bolt reconciliation.
            List<int> sourcePartIds = livePartsToCopy.Select(p => p.Identifier.ID).Distinct().ToList();
            List<string> warnings = new List<string>(duplicates);
            // The source parts' welds and bolt groups, read before copying, for the reconciliation afterwards.
            List<WeldLink> originalWelds = null;
            // The source attachments are read only outside a dry run and only when source parts
            // exist. If they stay null, the reconciliation below is skipped.
            List<BoltLink> originalBolts = null;
            if (!dryRun && livePartsToCopy.Count > 0)
            {
                originalWelds = ReadWeldLinks(livePartsToCopy, logger, out int unreadable);
                originalBolts = ReadBoltLinks(livePartsToCopy, logger);
                if (unreadable > 0)
                    warnings.Add($"{unreadable} weld(s) of the source parts could not be read (main or secondary part unknown), so " +
                        "duplicate welds involving them may not be detected.");
            }

            // Index 0 is unused, so copy number n maps straight to index n. Each map goes from a
            // copy's part ID to its source part's ID.
            List<Dictionary<int, int>> copyToOriginal = Enumerable.Range(0, copies + 1).Select(_ => new Dictionary<int, int>()).ToList();
            List<List<Part>> copiesOfKey = Enumerable.Range(0, copies + 1).Select(_ => new List<Part>()).ToList();
            // These are the components whose copy is looked up on the copy of their primary part,
            // instead of being copied again.
            List<(string Guid, BaseComponent Obj, int Primary, string Type)> copiedWithPrimary =
                new List<(string Guid, BaseComponent Obj, int Primary, string Type)>();
            foreach ((string g, ModelObject obj, string readErr) in resolved)
            {
                if (obj == null)
                {
                    results.Add(new CopyObjectResultDto(g, false, readErr, null, Array.Empty<CopyInstanceDto>()));
                    continue;
                }
                if (coveredByListedAssembly.TryGetValue(obj.Identifier.ID, out int copiedByAssembly))
                {
                    coveredParts.Add((results.Count, g, obj, copiedByAssembly));
                    results.Add(null); // filled after the real ones, so the counts read true
                    continue;
                }
                string type = obj.GetType().Name;

                // A component whose primary part is copied in this call is copied by Tekla together with that
                // part; it is looked up on the part's copy instead of being copied a second time.
                if (!dryRun && obj is BaseComponent component)
                {
                    // PrimaryOf returns null for components other than connections, details and
                    // seams, so those are always copied directly.
                    Part componentInput = PrimaryOf(component);
                    // Deferral depends only on the primary being a listed source part; it happens
                    // even if that part's own copies later fail.
                    if (componentInput != null && sourcePartIds.Contains(componentInput.Identifier.ID))
                    {
                        copiedWithPrimary.Add((g, component, componentInput.Identifier.ID, type));
                        continue;
                    }
                }

                // The reference point is read once and reused for every copy number.
                PointDto before = rotation != null ? ReadReferencePoint(obj) : null;
                List<CopyInstanceDto> instances = new List<CopyInstanceDto>();

                for (int n = 1; n <= copies; n++)
                {
                    // Copy n is offset by n times the translation and turned by n times the angle:
                    // a Dx of 6000 with copies=3 gives offsets of 6000, 12000 and 18000.
                    TranslationDto accumulated = new TranslationDto(translation.Dx * n, translation.Dy * n, translation.Dz * n);
                    double angle = rotation != null ? rotation.AngleDegrees * n : 0.0;
                    Vec3 offset = new Vec3(accumulated.Dx, accumulated.Dy, accumulated.Dz);
                    PointDto expectedRef = rotation != null && before != null
                        ? RotationMath.Apply(Vec3.From(before), rotation, angle, offset).ToPoint()
                        : null;

                    if (dryRun)
                    {
                        string dryNote = rotation == null ? string.Empty
                            : expectedRef == null
                                ? " (no reference point could be read for this object, so where it would go is not shown)"
                                : " Reference point (" + Fmt(before) + ") would go to (" + Fmt(expectedRef) + ").";
                        instances.Add(new CopyInstanceDto(n, true, null, null, "DRY RUN: would copy." + dryNote, expectedRef, null));
                        continue;
                    }

                    try
                    {
                        // A plain translation uses the vector overload; a rotation copies from the
                        // global frame into copy n's target frame.
                        ModelObject copy = rotation == null
                            ? Operation.CopyObject(obj, new Vector(accumulated.Dx, accumulated.Dy, accumulated.Dz))
                            : Operation.CopyObject(obj, GlobalFrame(), ToCoordinateSystem(RotationMath.TargetFrame(rotation, angle, offset)));
                        // A returned object counts as a successful copy; null is treated as
                        // uncertain below, not as a failure.
                        if (copy != null)
                        {
                            anyCopied = true;
                            string newGuid = copy.Identifier.GUID.ToString();
                            logger.LogInformation(
                                "MUTATION copy source={Guid} type={Type} copy#{N} offset=({Dx},{Dy},{Dz}) rotation={Angle} deg -> new guid={NewGuid}.",
                                g, type, n, accumulated.Dx, accumulated.Dy, accumulated.Dz, angle, newGuid);
                            PointDto afterRef = null;
                            string note = null;
                            if (rotation != null)
                            {
                                afterRef = ReadReferencePointFresh(copy);
                                note = ReferenceCheckNote(expectedRef, afterRef).Trim();
                            }
                            instances.Add(new CopyInstanceDto(n, true, newGuid, copy.Identifier.ID, note, expectedRef, afterRef));
                            if (obj is Part)
                            {
                                // If the returned copy is not typed as a Part, it is reselected by
                                // its identifier so it can be mapped.
                                Part copyPart = copy as Part ?? SelectPart(model, copy.Identifier);
                                if (copyPart != null)
                                {
                                    // Mapping copy part to source part is what the weld and bolt
                                    // reconciliation and the component mapping rely on later.
                                    copyToOriginal[n][copyPart.Identifier.ID] = obj.Identifier.ID;
                                    copiesOfKey[n].Add(copyPart);
                                }
                            }
                        }
                        else
                        {
                            // An uncertain copy still counts as a possible change, for the commit
                            // decision and the status wording.
                            anyUncertain = true;
                            logger.LogWarning("copy source={Guid} copy#{N}: CopyObject returned null (uncertain outcome).", g, n);
                            instances.Add(new CopyInstanceDto(n, false, null, null,
                                "CopyObject returned null: uncertain outcome. This can mean the copy failed, or that it succeeded but could not be read back. Check the model before assuming nothing changed.", null, null));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "copy source={Guid} copy#{N} threw.", g, n);
                        instances.Add(new CopyInstanceDto(n, false, null, null, "Copy threw: " + ex.Message, null, null));
                    }
                }

                int okCount = instances.Count(i => i.Success);
                // An entry counts only when every copy succeeded; 2 out of 3 is reported as
                // PARTIAL and is not counted.
                bool entryOk = okCount == copies;
                if (entryOk) copiedOk++;
                string message = dryRun ? $"DRY RUN: would create {copies} cop{(copies == 1 ? "y" : "ies")}."
                    : entryOk ? $"Created {okCount} cop{(okCount == 1 ? "y" : "ies")}."
                    : $"PARTIAL: {okCount} of {copies} copies created.";
                results.Add(new CopyObjectResultDto(g, entryOk, message, type, instances));
                // copiedInFull decides whether the objects covered by this entry are reported as
                // copied with it.
                if (entryOk) copiedInFull.Add(obj.Identifier.ID);
            }

            // The filled-in rows: objects that copy with their listed assembly.
            foreach ((int index, string g, ModelObject obj, int by) in coveredParts)
            {
                // In a dry run every instance succeeds, so listed assemblies are in copiedInFull
                // and their covered objects read as "would be copied".
                bool withAssembly = copiedInFull.Contains(by);
                if (withAssembly) copiedOk++;
                results[index] = new CopyObjectResultDto(g, withAssembly,
                    dryRun ? $"DRY RUN: would be copied with its assembly {by}, also in this call; not copied a second time."
                    : withAssembly ? $"Copied with its assembly {by}, also in this call; not copied a second time."
                    : $"Not copied: its assembly {by}, also in this call, was not copied in full, and it is not copied on its own.",
                    obj.GetType().Name, Array.Empty<CopyInstanceDto>());
            }

            // Deferred components get their rows after the placeholders; each copy number is
            // searched for on the matching copy of the primary part.
            foreach ((string g, BaseComponent obj, int primary, string type) in copiedWithPrimary)
            {
                List<CopyInstanceDto> instances = new List<CopyInstanceDto>();
                for (int n = 1; n <= copies; n++)
                {
                    // The copy of this component on the copy of its primary part; it may take a moment to appear.
                    BaseComponent copied = null;
                    // The lookup is tried up to 12 times, sleeping 250 ms before each retry, which
                    // gives 11 sleeps of about 2.75 s in total, matching the "within 3 s" message.
                    for (int tries = 0; tries < 12 && copied == null; tries++)
                    {
                        if (tries > 0) Thread.Sleep(250);
                        copied = CopiedComponent(model, obj, primary, copyToOriginal[n]);
                    }
                    instances.Add(copied == null
                        ? new CopyInstanceDto(n, false, null, null,
                            "Its primary part was copied in this call, but no copy of this component was found on that part's copy within 3 s; " +
                            "check the model.", null, null)
                        : new CopyInstanceDto(n, true,
                            copied.Identifier.GUID.ToString(), copied.Identifier.ID,
                            "Copied by Tekla together with its input parts (found on the copy of its primary part); not copied a second time.", null, null));
                }
                int cpOk = instances.Count(i => i.Success);
                bool cpFine = cpOk == copies;
                // Like a directly copied object, a deferred component counts only when found for
                // every copy number.
                if (cpFine) copiedOk++;
                results.Add(new CopyObjectResultDto(g, cpFine,
                    cpFine ? $"Copied with its parts ({cpOk} cop{(cpOk == 1 ? "y" : "ies")})."
                        : $"PARTIAL: {cpOk} of {copies} copies found.", type, instances));
            }

            // Each copy's welds and bolt groups are checked against the source's: duplicates deleted,
            // attachments still on an original part moved to its copy, differences reported.
            int? welds = null;
            // Component child parts are added to each map before the reconciliation, so welds and
            // bolts on those parts can be matched as well.
            if (!dryRun)
            {
                for (int n = 1; n <= copies; n++)
                    MapComponentParts(model, copyToOriginal[n], logger);
            }
            if (!dryRun && originalWelds != null && originalBolts != null)
            {
                // This is the model key for the copy-series registry, built as "path|name", or
                // empty when the model info cannot be read.
                string modelKey = ModelKey(model);
                DateTime now = DateTime.UtcNow;
                // A null entry at index 0 keeps series[n] aligned with copy number n.
                List<CopySeriesWork> series = new List<CopySeriesWork> { null };
                List<CopySeriesEntry> entries = new List<CopySeriesEntry>();
                for (int n = 1; n <= copies; n++)
                {
                    string transformKey = TransformKeyFor(translation, rotation, n);
                    // Each entry takes a snapshot of copy n's map, so later changes to
                    // copyToOriginal do not alter what is registered.
                    CopySeriesEntry entry = new CopySeriesEntry(modelKey, transformKey, now, new Dictionary<int, int>(copyToOriginal[n]),
                        originalWelds, originalBolts, sourcePartIds);
                    entries.Add(entry);
                    // Earlier entries with the same model, transform and source parts are merged
                    // in, so copies made in separate calls are reconciled together.
                    series.Add(MergeSeries(model, entry, copiesOfKey[n], CopySeriesRegistry.Find(modelKey, transformKey, sourcePartIds, now)));
                }
                // welds receives only the number of duplicate welds deleted; bolt deletions and
                // other findings go into warnings.
                welds = ReconcileCopiedAttachments(model, series, copies, warnings, logger);
                // Entries are registered only after the reconciliation, and only when they mapped
                // at least one part, so a later call can continue the series.
                foreach (CopySeriesEntry entry in entries.Where(e => e.CopyToSource.Count > 0))
                    CopySeriesRegistry.Add(entry);
            }

            // Uncertain copies count as changes, so a commit is still attempted when every
            // CopyObject returned null.
            bool? committed = CommitIfRequested(model, dryRun, commit, anyCopied || anyUncertain, commitMessage, "copy_objects", logger, out string commitError);
            EditSummaryDto summary = ModelEditValidation.Summarize(guidList.Count, copiedOk, dryRun, commit, committed, anyCopied || anyUncertain, commitError, 0);
            // Something may have changed even though no source copied completely; the status is
            // rewritten so it does not read as a plain failure.
            if (!dryRun && (anyCopied || anyUncertain) && copiedOk == 0)
            {
                string commitNote = commit
                    ? (committed.GetValueOrDefault() ? "Changes committed."
                       : commitError != null ? "CommitChanges threw: " + commitError + ". Retry with obdedor_commit_changes."
                       : "CommitChanges returned false; retry with obdedor_commit_changes.")
                    : "Changes are pending; call obdedor_commit_changes to commit them.";
                // The with-expression replaces the status and reports Committed as true only when
                // a commit was asked for and succeeded.
                summary = summary with
                {
                    Committed = commit && committed.GetValueOrDefault(),
                    Status = "PARTIAL: some copies were created or returned an uncertain result, although no source copied completely. " + commitNote
                };
            }
            else if (!dryRun && anyUncertain)
            {
                // Otherwise the uncertainty note is appended to the normal status.
                summary = summary with { Status = summary.Status + " Some copies returned an uncertain result (CopyObject returned null); check the model before assuming nothing changed." };
            }
            return BulkAnswer.CutCopies(new CopyObjectsResultDto(summary, translation, copies, results, DescribeRotation(rotation), welds, warnings.Count == 0 ? null : warnings));
        }

        /// <summary>The primary part of a connection, detail or seam; null for other components.</summary>
        private static Part PrimaryOf(BaseComponent component)
        {
            // Exceptions from reading the primary give null, so the component is then copied
            // directly.
            try
            {
                switch (component)
                {
                    case Connection connection: return connection.GetPrimaryObject() as Part;
                    case Detail detail: return detail.GetPrimaryObject() as Part;
                    case Seam seam: return seam.GetPrimaryObject() as Part;
                    default: return null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>The copy of a source component: the component on the copy of its primary part with the same
        /// number and name whose ID is not the source's.</summary>
        private static BaseComponent CopiedComponent(Model model, BaseComponent source, int primaryId, Dictionary<int, int> copyToSource)
        {
            // This is a reverse lookup: the first copy part whose source is the primary. If none
            // is found, the default KeyValuePair has key 0, which is treated as not found.
            int copyPartId = copyToSource.FirstOrDefault(kv => kv.Value == primaryId).Key;
            Part copyPart = copyPartId != 0 ? SelectPart(model, new Identifier(copyPartId)) : null;
            if (copyPart == null) return null;
            // Components are matched by number and by name (an empty name matches any), and the ID
            // test keeps the source component itself from matching.
            ModelObjectEnumerator components = copyPart.GetComponents();
            while (components != null && components.MoveNext())
                if (components.Current is BaseComponent c && c.Number == source.Number
                    && SameName(c.Name, source.Name)
                    && c.Identifier.ID != source.Identifier.ID) return c;
            return null;
        }

        /// <summary>Adds the parts of the components on each copied part to the copy-to-source map, matching the
        /// source component to its copy by number and name, and their child parts in order by profile.</summary>
        private static void MapComponentParts(Model model, Dictionary<int, int> copyToSource, ILogger logger)
        {
            // done holds component IDs already paired, so each source and each copy component is
            // used once across all parts in the map.
            HashSet<int> done = new HashSet<int>();
            // The loop walks over a snapshot taken with ToList, because the body adds entries to
            // copyToSource while it runs.
            foreach (KeyValuePair<int, int> entry in copyToSource.ToList())
            {
                int copyId = entry.Key;
                int sourceId = entry.Value;
                try
                {
                    Part source = SelectPart(model, new Identifier(sourceId));
                    Part copy = SelectPart(model, new Identifier(copyId));
                    if (source == null || copy == null) continue;
                    List<BaseComponent> copyComponents = Components(copy);
                    foreach (BaseComponent sourceComponent in Components(source))
                    {
                        if (!done.Add(sourceComponent.Identifier.ID)) continue;
                        // The copy component picked is the first one with the same number and name
                        // that is not yet paired.
                        BaseComponent copyComponent = copyComponents.FirstOrDefault(c => c.Number == sourceComponent.Number
                            && SameName(c.Name, sourceComponent.Name) && !done.Contains(c.Identifier.ID));
                        if (copyComponent == null) continue;
                        done.Add(copyComponent.Identifier.ID);
                        List<Part> sourceParts = ChildParts(sourceComponent);
                        List<Part> copyParts = ChildParts(copyComponent);
                        // The child parts must match in count and, pair by pair, in profile, in
                        // enumeration order. Children listed as HEA200, PL10 against PL10, HEA200
                        // are not mapped.
                        if (sourceParts.Count != copyParts.Count) continue;
                        if (!sourceParts.Zip(copyParts, (a, b) => a.Profile.ProfileString == b.Profile.ProfileString).All(x => x)) continue;
                        // Child parts are mapped position by position, copy to source.
                        for (int i = 0; i < sourceParts.Count; i++)
                            copyToSource[copyParts[i].Identifier.ID] = sourceParts[i].Identifier.ID;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "copy: mapping the component parts of copy {Id} threw.", copyId);
                }
            }
        }

        /// <summary>Names match when equal, or when either is empty.</summary>
        private static bool SameName(string a, string b)
        {
            // Matching is ordinal and case-sensitive: "" matches "X", but "a" does not match "A".
            return string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || string.Equals(a, b, StringComparison.Ordinal);
        }

        private static List<BaseComponent> Components(Part part)
        {
            List<BaseComponent> components = new List<BaseComponent>();
            ModelObjectEnumerator enumerator = part.GetComponents();
            // GetComponents may give null, which yields an empty list; non-component entries are
            // skipped.
            while (enumerator != null && enumerator.MoveNext())
                if (enumerator.Current is BaseComponent component) components.Add(component);
            return components;
        }

        private static List<Part> ChildParts(BaseComponent component)
        {
            List<Part> parts = new List<Part>();
            ModelObjectEnumerator enumerator = component.GetChildren();
            // Only Part children are kept, in enumeration order, which MapComponentParts relies on
            // to pair them.
            while (enumerator != null && enumerator.MoveNext())
                if (enumerator.Current is Part part) parts.Add(part);
            return parts;
        }

        private static string ModelKey(Model model)
        {
            try
            {
                ModelInfo info = model.GetInfo();
                // The path and name are joined with "|"; any failure to read the model info
                // returns an empty string.
                return info.ModelPath + "|" + info.ModelName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>The key of the transform that produced copy n, so later calls with the same transform can
        /// continue the series.</summary>
        private static string TransformKeyFor(TranslationDto translation, ResolvedRotation rotation, int n)
        {
            // Copy n uses n times the translation. With Dx=500 and n=2, the key is built from
            // origin (1000,0,0) and the identity axes (1,0,0) and (0,1,0).
            Vec3 offset = new Vec3(translation.Dx * n, translation.Dy * n, translation.Dz * n);
            if (rotation == null)
                return CopySeriesRegistry.TransformKey(offset.X, offset.Y, offset.Z, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0);
            // With a rotation, copy n's key comes from its full target frame at n times the angle.
            RotationFrame frame = RotationMath.TargetFrame(rotation, rotation.AngleDegrees * n, offset);
            return CopySeriesRegistry.TransformKey(frame.Origin.X, frame.Origin.Y, frame.Origin.Z,
                frame.AxisX.X, frame.AxisX.Y, frame.AxisX.Z, frame.AxisY.X, frame.AxisY.Y, frame.AxisY.Z);
        }

        /// <summary>This call's copy merged with earlier calls' copies made with the same transform: their maps,
        /// source welds, bolt groups and parts, and the copy parts still in the model.</summary>
        private static CopySeriesWork MergeSeries(Model model, CopySeriesEntry mine, List<Part> myParts, List<CopySeriesEntry> earlier)
        {
            // The merge starts from copies of this call's data, so the registered entry itself is
            // not modified.
            Dictionary<int, int> map = mine.CopyToSource.ToDictionary(kv => kv.Key, kv => kv.Value);
            List<WeldLink> welds = mine.SourceWelds.ToList();
            List<BoltLink> bolts = mine.SourceBolts.ToList();
            List<int> parts = mine.SourceParts.ToList();
            List<Part> copyParts = myParts.ToList();
            foreach (CopySeriesEntry entry in earlier)
            {
                // Earlier copy parts are added only if they are not already mapped and still
                // resolve as parts; a deleted copy part drops out.
                foreach (KeyValuePair<int, int> kv in entry.CopyToSource.Where(kv => !map.ContainsKey(kv.Key)))
                {
                    Part copyPart = SelectPart(model, new Identifier(kv.Key));
                    if (copyPart != null)
                    {
                        map[kv.Key] = kv.Value;
                        copyParts.Add(copyPart);
                    }
                }
                // Welds, bolt groups and source parts from earlier calls are added only if their
                // IDs are not present yet.
                HashSet<int> weldIds = new HashSet<int>(welds.Select(w => w.WeldId));
                welds.AddRange(entry.SourceWelds.Where(w => weldIds.Add(w.WeldId)));
                HashSet<int> boltIds = new HashSet<int>(bolts.Select(b => b.BoltId));
                bolts.AddRange(entry.SourceBolts.Where(b => boltIds.Add(b.BoltId)));
                HashSet<int> partIds = new HashSet<int>(parts);
                parts.AddRange(entry.SourceParts.Where(partIds.Add));
            }
            // MergedCalls counts the earlier entries merged in; zero means this call starts a new
            // series.
            return new CopySeriesWork(map, welds, bolts, parts, copyParts, earlier.Count);
        }

        /// <summary>Checks each copy's welds and bolt groups against the source's: deletes duplicates, re-attaches
        /// attachments still on an original part to its copy, and reports differences. Returns how many duplicate
        /// welds were deleted.</summary>
        private static int ReconcileCopiedAttachments(Model model, List<CopySeriesWork> series, int copies, List<string> warnings, ILogger logger)
        {
            int weldsDeleted = 0;
            int boltsDeleted = 0;
            List<string> rebound = new List<string>();
            int mergedCalls = 0;
            List<string> deletedWelds = new List<string>();
            List<string> weldProblems = new List<string>();
            List<string> boltProblems = new List<string>();
            // Each copy number is reconciled on its own, and a failure in one is reported without
            // stopping the others.
            for (int n = 1; n <= copies; n++)
            {
                CopySeriesWork work = series[n];
                // A copy number without any copied parts, because every copy failed or was
                // uncertain, has nothing to reconcile.
                if (work == null || work.CopyParts.Count == 0) continue;
                Dictionary<int, int> map = work.Map;
                // The warning reports the largest merge count found among the copy numbers.
                mergedCalls = Math.Max(mergedCalls, work.MergedCalls);
                try
                {
                    List<WeldLink> copyWelds = ReadWeldLinks(work.CopyParts, logger, out int unreadable);
                    if (unreadable > 0) weldProblems.Add($"copy {n}: {unreadable} weld(s) could not be read");
                    // ReconcileWelds compares the copy welds with the source welds through the map
                    // and yields three lists: surplus welds to delete, missing welds and
                    // unexpected welds.
                    WeldReconciliation reconciliation = CopyAttachmentCheck.ReconcileWelds(work.Welds, copyWelds, map, work.Parts);
                    foreach (SurplusWeld surplus in reconciliation.Surplus)
                    {
                        bool removed;
                        try
                        {
                            // A weld is deleted only if the ID still resolves to a weld; a false
                            // Delete becomes a problem entry.
                            removed = model.SelectModelObject(new Identifier(surplus.WeldId)) is BaseWeld weld && weld.Delete();
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "copy: deleting duplicate weld {Id} threw.", surplus.WeldId);
                            removed = false;
                        }
                        if (removed)
                        {
                            weldsDeleted++;
                            logger.LogInformation("MUTATION copy: deleted duplicate weld id={Id} (main {Main}, secondary {Secondary}; source pair {A}/{B}; swapped={Swapped}, cross={Cross}) in copy {N}.",
                                surplus.WeldId, surplus.MainId, surplus.SecondaryId, surplus.SourceA, surplus.SourceB, surplus.Swapped, surplus.Cross, n);
                            // Up to 10 deletions are described in the warning, and the total count
                            // is still reported.
                            if (deletedWelds.Count < 10)
                                deletedWelds.Add($"copy {n}: weld {surplus.WeldId} between parts {surplus.MainId} and {surplus.SecondaryId}" +
                                    (surplus.Misbound ? " (joined two copied parts that no source weld joins)"
                                        : surplus.Swapped ? " (main/secondary swapped against the source)" : string.Empty));
                        }
                        else
                        {
                            weldProblems.Add($"copy {n}: duplicate weld {surplus.WeldId} between parts {surplus.MainId} and {surplus.SecondaryId} could NOT be deleted");
                        }
                    }
                    // A missing entry reports the shortfall as the source count minus the copy
                    // count between the source parts.
                    weldProblems.AddRange(reconciliation.Missing.Select(m =>
                        $"copy {n}: {m.SourceCount - m.CopyCount} weld(s) fewer than the source between source parts {string.Join(" and ", m.SourceParts)}"));
                    weldProblems.AddRange(reconciliation.Unexpected.Select(u =>
                        $"copy {n}: {u.CopyCount} weld(s) between (source) parts {string.Join(" and ", u.SourceParts)} that no source weld joins (not deleted)"));

                    // Deleted welds are excluded, so CrossLinks looks only at welds that remain.
                    HashSet<int> deletedWeldIds = new HashSet<int>(reconciliation.Surplus.Select(x => x.WeldId));
                    // CrossLinks finds the welds whose part list includes an original part that
                    // has a copy in the map; each is re-attached to that copy.
                    foreach (CrossRebind cross in CopyAttachmentCheck.CrossLinks(copyWelds
                        .Where(w => !deletedWeldIds.Contains(w.WeldId))
                        .Select(w => (w.WeldId, (IReadOnlyList<int>)new[] { w.MainId, w.SecondaryId })), map))
                        rebound.Add(RebindWeld(model, cross, n, logger));

                    List<BoltLink> copyBolts = ReadBoltLinks(work.CopyParts, logger);
                    // DuplicateBolts compares the copy groups with the source groups through the
                    // map; the groups it returns are deleted.
                    List<int> duplicateBolts = CopyAttachmentCheck.DuplicateBolts(work.Bolts, copyBolts, map);
                    foreach (int boltId in duplicateBolts)
                    {
                        bool removed;
                        try
                        {
                            removed = model.SelectModelObject(new Identifier(boltId)) is BoltGroup group && group.Delete();
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "copy: deleting duplicate bolt group {Id} threw.", boltId);
                            removed = false;
                        }
                        if (removed)
                        {
                            boltsDeleted++;
                            logger.LogInformation("MUTATION copy: deleted duplicate bolt group id={Id} in copy {N}.", boltId, n);
                        }
                        else
                        {
                            boltProblems.Add($"copy {n}: duplicate bolt group {boltId} could NOT be deleted");
                        }
                    }
                    // Deleted groups are removed from the list, so they are neither rebound nor
                    // compared.
                    copyBolts = copyBolts.Where(b => !duplicateBolts.Contains(b.BoltId)).ToList();
                    List<CrossRebind> boltCrossLinks = CopyAttachmentCheck.CrossLinks(copyBolts.Select(b => (b.BoltId, b.PartIds)), map);
                    foreach (CrossRebind cross in boltCrossLinks)
                        rebound.Add(RebindBolt(model, cross, n, logger));
                    // After rebinding, the groups are re-read, so the comparison sees the new part
                    // IDs; the deleted IDs are filtered out again.
                    if (boltCrossLinks.Count > 0)
                    {
                        HashSet<int> dropped = new HashSet<int>(duplicateBolts);
                        copyBolts = ReadBoltLinks(work.CopyParts, logger).Where(b => !dropped.Contains(b.BoltId)).ToList();
                    }
                    // CompareBolts only reports count differences per set of bolted source parts;
                    // nothing is changed here.
                    boltProblems.AddRange(CopyAttachmentCheck.CompareBolts(work.Bolts, copyBolts, map, work.Parts).Select(d =>
                        $"copy {n}: {d.CopyCount} bolt group(s) where the source has {d.SourceCount}, bolting (source) parts {string.Join(", ", d.SourceParts)}"));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "copy: checking the welds and bolt groups of copy {N} threw.", n);
                    weldProblems.Add($"copy {n}: its welds and bolt groups could not be checked ({ex.Message})");
                }
            }
            // The weld summary names up to 10 of the deleted welds, with "..." when more were
            // deleted.
            if (weldsDeleted > 0)
                warnings.Add($"Tekla copied {weldsDeleted} weld(s) twice (once with each of their parts); the duplicates were deleted so each copy has " +
                    "the same welds as the source: " + string.Join("; ", deletedWelds) + (weldsDeleted > deletedWelds.Count ? "; ..." : string.Empty) + ".");
            if (boltsDeleted > 0)
                warnings.Add($"Tekla copied {boltsDeleted} bolt group(s) more than once (once per part they bolt); the duplicates (same standard, " +
                    "size and bolt positions) were deleted, keeping the group whose parts match the source group's.");
            if (mergedCalls > 0)
                warnings.Add($"This copy continues {mergedCalls} earlier copy call(s) with the same move/rotation (in this server session): the welds " +
                    "and bolt groups between their copies and this call's were reconciled as one copy.");
            if (rebound.Count > 0)
                warnings.Add($"{rebound.Count} weld(s)/bolt group(s) of the copy were still attached to an ORIGINAL part whose copy exists; " +
                    "re-attached to the copy: " + string.Join("; ", rebound.Take(10)) + (rebound.Count > 10 ? "; ..." : string.Empty) + ".");
            // At most 15 problems are listed per kind, followed by "...and N more".
            if (weldProblems.Count > 0)
                warnings.Add("Weld check: " + string.Join("; ", weldProblems.Take(15)) +
                    (weldProblems.Count > 15 ? $"; ...and {weldProblems.Count - 15} more" : string.Empty) + ". Check these in the model (obdedor_get_welds on the parts).");
            if (boltProblems.Count > 0)
                warnings.Add("Bolt group check (nothing was changed): " + string.Join("; ", boltProblems.Take(15)) +
                    (boltProblems.Count > 15 ? $"; ...and {boltProblems.Count - 15} more" : string.Empty) + ". Check these in the model (obdedor_get_bolt_groups on the parts).");
            // Only the weld deletions are returned; the caller reports them as the welds figure.
            return weldsDeleted;
        }

        private static string RebindWeld(Model model, CrossRebind r, int n, ILogger logger)
        {
            try
            {
                // The part is looked up only when the weld was found; either one missing gives a
                // "NOT re-attached" line.
                BaseWeld weld = model.SelectModelObject(new Identifier(r.ObjectId)) as BaseWeld;
                Part target = weld != null ? SelectPart(model, new Identifier(r.ToPartId)) : null;
                if (weld == null || target == null)
                    return $"copy {n}: weld {r.ObjectId} NOT re-attached (weld or part {r.ToPartId} not found)";
                // Whichever end points at the original is replaced: the main object when it
                // matches, otherwise the secondary object.
                if (weld.MainObject?.Identifier.ID == r.FromPartId) weld.MainObject = target;
                else weld.SecondaryObject = target;
                bool ok = false;
                // Success requires Modify to succeed and a re-read showing the copy part at either
                // end.
                if (weld.Modify() && model.SelectModelObject(new Identifier(r.ObjectId)) is BaseWeld reread)
                    ok = reread.MainObject?.Identifier.ID == r.ToPartId || reread.SecondaryObject?.Identifier.ID == r.ToPartId;
                logger.LogInformation("MUTATION copy: weld {Id} re-attached from part {From} to {To} in copy {N}: {Ok}.", r.ObjectId, r.FromPartId, r.ToPartId, n, ok);
                // The returned line goes into the "re-attached" warning, whatever the outcome.
                return ok
                    ? $"copy {n}: weld {r.ObjectId} from part {r.FromPartId} to {r.ToPartId}"
                    : $"copy {n}: weld {r.ObjectId} could NOT be re-attached from part {r.FromPartId} to {r.ToPartId}";
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "copy: re-attaching weld {Id} threw.", r.ObjectId);
                return $"copy {n}: re-attaching weld {r.ObjectId} failed ({ex.Message})";
            }
        }

        private static string RebindBolt(Model model, CrossRebind r, int n, ILogger logger)
        {
            try
            {
                BoltGroup group = model.SelectModelObject(new Identifier(r.ObjectId)) as BoltGroup;
                Part target = group != null ? SelectPart(model, new Identifier(r.ToPartId)) : null;
                if (group == null || target == null)
                    return $"copy {n}: bolt group {r.ObjectId} NOT re-attached (group or part {r.ToPartId} not found)";
                // The slots are checked in order: bolt-to part, then to-be-bolted part, then the
                // other parts, where the original is removed and the copy added.
                if (group.PartToBoltTo?.Identifier.ID == r.FromPartId) group.PartToBoltTo = target;
                else if (group.PartToBeBolted?.Identifier.ID == r.FromPartId) group.PartToBeBolted = target;
                else
                {
                    Part other = group.GetOtherPartsToBolt()?.OfType<Part>().FirstOrDefault(p => p.Identifier.ID == r.FromPartId);
                    if (other != null)
                    {
                        group.RemoveOtherPartToBolt(other);
                        group.AddOtherPartToBolt(target);
                    }
                }
                bool ok = false;
                // Success requires Modify, a re-read that includes the copy part and no longer
                // includes the original.
                if (group.Modify() && model.SelectModelObject(new Identifier(r.ObjectId)) is BoltGroup reread && BoltedPartIds(reread).Contains(r.ToPartId))
                    ok = !BoltedPartIds(reread).Contains(r.FromPartId);
                logger.LogInformation("MUTATION copy: bolt group {Id} re-attached from part {From} to {To} in copy {N}: {Ok}.", r.ObjectId, r.FromPartId, r.ToPartId, n, ok);
                return ok
                    ? $"copy {n}: bolt group {r.ObjectId} from part {r.FromPartId} to {r.ToPartId}"
                    : $"copy {n}: bolt group {r.ObjectId} could NOT be re-attached from part {r.FromPartId} to {r.ToPartId}";
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "copy: re-attaching bolt group {Id} threw.", r.ObjectId);
                return $"copy {n}: re-attaching bolt group {r.ObjectId} failed ({ex.Message})";
            }
        }

        private static Part SelectPart(Model model, Identifier identifier)
        {
            // Returns null both for objects that are not parts and for lookups that throw.
            try { return model.SelectModelObject(identifier) as Part; }
            catch (Exception) { return null; }
        }

        /// <summary>Each weld on the parts, read once, with its main and secondary part. A weld whose ends cannot
        /// be read is counted as unreadable.</summary>
        private static List<WeldLink> ReadWeldLinks(IEnumerable<Part> parts, ILogger logger, out int unreadable)
        {
            // seen keeps a weld that joins two of the given parts from being listed twice.
            unreadable = 0;
            List<WeldLink> links = new List<WeldLink>();
            HashSet<int> seen = new HashSet<int>();
            foreach (Part part in parts)
            {
                try
                {
                    ModelObjectEnumerator welds = part.GetWelds();
                    while (welds.MoveNext())
                    {
                        if (!(welds.Current is BaseWeld weld) || !seen.Add(weld.Identifier.ID)) continue;
                        // Select is called only when an end is missing, to load both ends; if
                        // either is still null, the weld is counted as unreadable.
                        if (weld.MainObject == null || weld.SecondaryObject == null) weld.Select(); // populate the ends
                        if (weld.MainObject == null || weld.SecondaryObject == null)
                        {
                            unreadable++;
                            continue;
                        }
                        // Each link records the weld ID with its main and secondary part IDs, as
                        // read now.
                        links.Add(new WeldLink(weld.Identifier.ID, weld.MainObject.Identifier.ID, weld.SecondaryObject.Identifier.ID));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "copy: reading the welds of part {Id} threw.", part.Identifier.ID);
                }
            }
            return links;
        }

        /// <summary>Each bolt group on the parts, read once, with the parts it bolts and its signature.</summary>
        private static List<BoltLink> ReadBoltLinks(IEnumerable<Part> parts, ILogger logger)
        {
            // Each link carries the bolted part IDs in BoltedPartIds order and the group's
            // signature.
            List<BoltLink> links = new List<BoltLink>();
            HashSet<int> seen = new HashSet<int>();
            foreach (Part part in parts)
            {
                try
                {
                    ModelObjectEnumerator bolts = part.GetBolts();
                    while (bolts.MoveNext())
                    {
                        if (!(bolts.Current is BoltGroup group) || !seen.Add(group.Identifier.ID)) continue;
                        links.Add(new BoltLink(group.Identifier.ID, BoltedPartIds(group), BoltSignature(group)));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "copy: reading the bolt groups of part {Id} threw.", part.Identifier.ID);
                }
            }
            return links;
        }

        /// <summary>standard|size followed by the sorted bolt positions rounded to whole millimetres, or null
        /// when the positions cannot be read.</summary>
        private static string BoltSignature(BoltGroup group)
        {
            try
            {
                // Positions are rounded to whole millimetres and sorted ordinally, so the order
                // and sub-millimetre noise do not matter: (0.4, 100.2, 0) becomes "0,100,0".
                List<string> coordinates = group.BoltPositions?.OfType<Point>()
                    .Select(p => string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0}", p.X, p.Y, p.Z))
                    .OrderBy(t => t, StringComparer.Ordinal).ToList();
                // With standard STD and size 20, two bolts give "STD|20|0,0,0;0,100,0"; no
                // readable positions give null.
                return coordinates == null || coordinates.Count == 0 ? null
                    : group.BoltStandard + "|" + group.BoltSize.ToString("0.###", CultureInfo.InvariantCulture) + "|" + string.Join(";", coordinates);
            }
            catch (Exception) { return null; }
        }

        /// <summary>The objects a confirmation question is about, at most 8: a part by its name and profile,
        /// another object by its type, an unresolved identifier as given. Empty rather than throwing.</summary>
        private static string DescribeForQuestion(Model model, IReadOnlyList<string> guids)
        {
            try
            {
                // At most 8 objects are described, for the confirmation question only; nothing is
                // changed.
                List<string> described = new List<string>();
                foreach (string guid in guids.Take(8))
                {
                    ModelObject obj = Resolve(model, guid, out _);
                    // A part shows its name, or its type when the name is blank, followed by its
                    // profile; other objects show their type, and unresolved ones show the
                    // identifier as given.
                    described.Add(obj is Part p ? ((string.IsNullOrWhiteSpace(p.Name) ? p.GetType().Name : p.Name) + " " + p.Profile?.ProfileString).Trim() : obj != null ? obj.GetType().Name : guid);
                }
                // When more objects were given than described, " and N more." is appended.
                return described.Count == 0 ? string.Empty : "Objects: " + ConfirmedByUser.Sample(described, 8)
                    + (guids.Count > described.Count ? $" and {guids.Count - described.Count} more." : ".");
            }
            catch (Exception) { return string.Empty; }
        }

        // ------------------------------------------------------------------
        // obdedor_delete_objects
        // ------------------------------------------------------------------

        public static DeleteObjectsResultDto DeleteObjects(Model model, List<string> guids, bool confirm, bool dryRun,
            bool commit, string commitMessage, ILogger logger)
        {
            List<string> duplicates = new List<string>();
            List<string> guidList = ResolveGuidsOrSelection(model, guids, MaxGuidsPerCall, "delete", duplicates: duplicates);
            // Deleting an assembly deletes its parts too: they count toward what the call deletes.
            var (partsByAssembly, assemblyParts) = AssemblyPartsOf(model, guidList, logger);
            // The count covers the listed objects plus the distinct unlisted parts of listed
            // assemblies: two listed assemblies of 5 unlisted parts each give 2 + 10 = 12.
            int objectsInBatch = guidList.Count + assemblyParts;
            // The confirmation targets are derived from the listed identifiers and the "delete"
            // verb, so a stored user confirmation can be matched against this call.
            string confirmTargets = ConfirmTargets.Of(guidList, new[] { "delete" });
            // A real delete needs confirm=true or a prior user confirmation covering this count
            // and these targets; dry runs need neither.
            if (!dryRun && !confirm && !ConfirmedByUser.Covers("delete", objectsInBatch, confirmTargets))
            {
                string assemblyNote = partsByAssembly.Count == 0
                    ? string.Empty
                    : string.Format(CultureInfo.InvariantCulture,
                        " {0} of them {1} an assembly: deleting an assembly deletes its {2} other part(s) too, with their bolts, welds and cuts.",
                        partsByAssembly.Count, partsByAssembly.Count == 1 ? "is" : "are", assemblyParts);
                // The exception carries the refusal text, the operation, the count, a title and
                // the question shown to the user, so the client can ask and call again.
                throw new ConfirmRequiredException(
                    $"Refusing to delete {guidList.Count} object(s){(assemblyParts == 0 ? string.Empty : $" and the {assemblyParts} part(s) of the assemblies among them")} " +
                    "without confirm=true. Review with dryRun=true, then call again with confirm=true.",
                    "delete", objectsInBatch, "Delete model objects",
                    $"Delete {guidList.Count} model object(s) from the model? {DescribeForQuestion(model, guidList)}" + assemblyNote +
                    " Bolts, welds and cuts attached to a deleted part can go with it. This cannot be undone from here.",
                    confirmTargets);
            }
            // The macro guard runs after the confirmation check, so a refusal to confirm comes
            // first.
            if (!dryRun) MacroGuard.ThrowIfMacroRunning();

            List<DeleteObjectResultDto> results = new List<DeleteObjectResultDto>();
            int deleted = 0;
            bool anyChanged = false;
            // The ID and type of each identifier are recorded before any delete. After an object
            // vanishes, this tells taken-along objects apart from ones that never resolved.
            Dictionary<string, (int Id, string Type)> byGuid = new Dictionary<string, (int Id, string Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (string g in guidList)
                if (!byGuid.ContainsKey(g))
                {
                    ModelObject lookup = Resolve(model, g, out _);
                    if (lookup != null) byGuid[g] = (lookup.Identifier.ID, lookup.GetType().Name);
                }
            // requestedIds holds the IDs of all listed objects that resolved.
            HashSet<int> requestedIds = new HashSet<int>(byGuid.Values.Select(v => v.Id));

            // What each listed part or assembly may take with it, which listed objects are attached to a listed
            // part, and which unlisted parts stay joined to what is deleted.
            Dictionary<string, List<(ModelObject Obj, string Relation)>> attachedByGuid =
                new Dictionary<string, List<(ModelObject Obj, string Relation)>>(StringComparer.OrdinalIgnoreCase);
            // attachedToListed maps an attached object that is itself listed to the first listed
            // part it hangs on.
            Dictionary<int, int> attachedToListed = new Dictionary<int, int>();
            Dictionary<int, JoinedStay> joinedStays = new Dictionary<int, JoinedStay>();
            // goingIds covers everything the call removes, listed objects plus assembly parts;
            // neighbours among them are not reported as staying joined.
            HashSet<int> goingIds = new HashSet<int>(requestedIds.Concat(partsByAssembly.Values.SelectMany(p => p).Select(p => p.Identifier.ID)));
            foreach (string g in guidList)
            {
                // For an assembly, each unlisted member is reported as going along, with its
                // attachments that are not already going, each attachment once per assembly.
                if (partsByAssembly.TryGetValue(g, out List<Part> members))
                {
                    List<(ModelObject Obj, string Relation)> along = new List<(ModelObject Obj, string Relation)>();
                    HashSet<int> alongIds = new HashSet<int>();
                    foreach (Part member in members.Where(p => !requestedIds.Contains(p.Identifier.ID)))
                    {
                        along.Add((member, "part of this assembly"));
                        // Each member's attachments are gathered with an empty skip set; the
                        // filtering happens afterwards.
                        List<(ModelObject Obj, string Relation)> attached = AttachedTo(member, new HashSet<int>(), logger);
                        CollectJoinedNeighbours(member, attached, goingIds, joinedStays, logger);
                        along.AddRange(attached.Where(a => !goingIds.Contains(a.Obj.Identifier.ID) && alongIds.Add(a.Obj.Identifier.ID)));
                    }
                    attachedByGuid[g] = along;
                }
                else if (Resolve(model, g, out _) is Part part)
                {
                    List<(ModelObject Obj, string Relation)> attached = AttachedTo(part, new HashSet<int>(), logger);
                    CollectJoinedNeighbours(part, attached, goingIds, joinedStays, logger);
                    // A listed part's attachments that are listed themselves are not reported as
                    // going along; instead they are linked to this part in attachedToListed.
                    attachedByGuid[g] = attached.Where(a => !requestedIds.Contains(a.Obj.Identifier.ID)).ToList();
                    foreach ((ModelObject Obj, string Relation) end in attached.Where(a => requestedIds.Contains(a.Obj.Identifier.ID)))
                    {
                        if (!attachedToListed.ContainsKey(end.Obj.Identifier.ID))
                            attachedToListed[end.Obj.Identifier.ID] = part.Identifier.ID;
                    }
                }
            }

            // The state is captured before any delete, when history capture is active and this is
            // not a dry run; assembly parts are included by their numeric IDs.
            DeletedObjectCapture.Pending capture = !dryRun && HistoryCapture.Active
                ? DeletedObjectCapture.Before(model, guidList
                    .Concat(partsByAssembly.Values.SelectMany(p => p).Select(p => p.Identifier.ID.ToString(CultureInfo.InvariantCulture)))
                    .ToList(), logger)
                : null;
            HashSet<int> deletedIds = new HashSet<int>();
            foreach (string g in guidList)
            {
                // Each object is resolved again at its turn, because an earlier delete in this
                // call may already have removed it.
                ModelObject obj = Resolve(model, g, out string lookupError);
                bool known = byGuid.TryGetValue(g, out (int Id, string Type) listed);
                // attachedTo names the listed part this object is attached to, when it resolved
                // earlier and is known to be attached.
                int? attachedTo = known && attachedToListed.TryGetValue(listed.Id, out int partId) ? partId : (int?)null;
                if (obj == null)
                {
                    // An object that resolved before the deletes and is gone now was taken along by an
                    // earlier delete of this call.
                    if (!dryRun && known && deletedIds.Count > 0)
                    {
                        // A known object that is gone after at least one delete in this call
                        // counts as deleted, marked AlreadyDeleted.
                        deleted++;
                        // When its listed part was deleted earlier in the call, the message names
                        // that part; otherwise it stays generic.
                        string goneMessage = attachedTo.HasValue && deletedIds.Contains(attachedTo.Value)
                            ? $"Already deleted: Tekla removed it together with part {attachedTo.Value}, deleted earlier in this call."
                            : "Already deleted: Tekla removed it together with an object deleted earlier in this call.";
                        results.Add(new DeleteObjectResultDto(g, true, goneMessage, listed.Id, listed.Type, null, null, null, null)
                        {
                            AttachedToListed = attachedTo,
                            AlreadyDeleted = true
                        });
                    }
                    else
                    {
                        // If nothing was deleted yet, or in a dry run, a missing object is a plain
                        // failure with its lookup error.
                        results.Add(new DeleteObjectResultDto(g, false, lookupError, null, null, null, null, null, null));
                    }
                    continue;
                }

                string type = obj.GetType().Name;
                int? id = null;
                string name = null;
                string profile = null;
                string material = null;
                // Name, profile and material are read before the delete, because afterwards they
                // can no longer be read from the object.
                try
                {
                    id = obj.Identifier.ID;
                    if (obj is Part part)
                    {
                        name = part.Name;
                        profile = part.Profile?.ProfileString;
                        material = part.Material?.MaterialString;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "delete guid={Guid}: reading properties before delete threw.", g);
                }
                List<(ModelObject Obj, string Relation)> alongWith = attachedByGuid.TryGetValue(g, out List<(ModelObject Obj, string Relation)> found)
                    ? found
                    : new List<(ModelObject Obj, string Relation)>();

                // A dry run counts the object and lists what may go with it, including a note when
                // it is attached to a listed part or is an assembly.
                if (dryRun)
                {
                    deleted++;
                    string dryMessage = alongWith.Count == 0
                        ? "DRY RUN: would delete."
                        : $"DRY RUN: would delete. {alongWith.Count} attached object(s) may be deleted with it: see attached.";
                    if (attachedTo.HasValue)
                        dryMessage += $" It is attached to part {attachedTo}, also in this call: Tekla may delete it with that part, and then it reads as alreadyDeleted.";
                    if (partsByAssembly.TryGetValue(g, out List<Part> assemblyMembers))
                        dryMessage += $" It is an assembly: its {assemblyMembers.Count} part(s) are counted as deleted with it (listed in attached).";
                    results.Add(new DeleteObjectResultDto(g, true, dryMessage, id, type, name, profile, material,
                        alongWith.Count == 0 ? null : alongWith.Select(a => Attached(a.Obj, a.Relation, "may be deleted with it")).ToList())
                    {
                        AttachedToListed = attachedTo
                    });
                    continue;
                }

                try
                {
                    // Delete returns Tekla's success flag; false becomes a rejection row, not an
                    // exception.
                    if (obj.Delete())
                    {
                        deleted++;
                        anyChanged = true;
                        // deletedIds is what later lets a vanished object be recognised as taken
                        // along.
                        if (id.HasValue) deletedIds.Add(id.Value);
                        logger.LogInformation("MUTATION delete guid={Guid} id={Id} type={Type} name={Name} profile={Profile} material={Material}.",
                            g, id, type, name, profile, material);
                        // The attached rows are provisional here, marked "checked after the
                        // delete"; their fate is filled in below.
                        results.Add(new DeleteObjectResultDto(g, true, "Deleted.", id, type, name, profile, material,
                            alongWith.Count == 0 ? null : alongWith.Select(a => Attached(a.Obj, a.Relation, "checked after the delete")).ToList()));
                    }
                    else
                    {
                        logger.LogWarning("delete guid={Guid} failed: Delete returned false.", g);
                        results.Add(new DeleteObjectResultDto(g, false, "Tekla rejected the delete (Delete returned false).", id, type, name, profile, material, null));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "delete guid={Guid} threw.", g);
                    results.Add(new DeleteObjectResultDto(g, false, "Delete threw: " + ex.Message, id, type, name, profile, material, null));
                }
            }

            // The attached objects re-read after the deletes: each marked as deleted with its object or still
            // in the model, and the deleted ones listed once for the whole call.
            List<AttachedObjectDto> attachedList = null;
            // Only real deletes re-check the attachments; a dry run leaves attachedList null.
            if (!dryRun)
            {
                attachedList = new List<AttachedObjectDto>();
                HashSet<int> alsoDeletedIds = new HashSet<int>();
                for (int i = 0; i < results.Count; i++)
                {
                    IReadOnlyList<AttachedObjectDto> attached = results[i].Attached;
                    if (attached == null || attached.Count == 0) continue;
                    // An attachment that no longer resolves by its numeric ID is marked "deleted
                    // with it"; otherwise it is "still in the model".
                    List<AttachedObjectDto> fates = attached.Select(a => a with
                        {
                            Fate = Resolve(model, a.Id.ToString(CultureInfo.InvariantCulture), out _) == null ? "deleted with it" : "still in the model"
                        }).ToList();
                    List<AttachedObjectDto> gone = fates.Where(a => a.Fate == "deleted with it").ToList();
                    // alsoDeletedIds makes each object appear once in the call-wide list, even if
                    // several deleted objects listed it.
                    attachedList.AddRange(gone.Where(a => alsoDeletedIds.Add(a.Id)));
                    results[i] = results[i] with
                    {
                        Attached = fates,
                        Message = gone.Count == 0 ? results[i].Message
                            : results[i].Message + $" {gone.Count} attached object(s) were deleted with it: see attached."
                    };
                }
                if (attachedList.Count > 0)
                    logger.LogInformation("MUTATION delete also removed {Count} attached object(s): {Objects}.", attachedList.Count,
                        string.Join(", ", attachedList.Select(a => $"{a.Type} {a.Id}")));
            }

            // The captured state is recorded only when something was actually deleted.
            if (capture != null && anyChanged)
                DeletedObjectCapture.Record(model, capture, logger);

            // The commit is attempted only after the attachment re-check, so the check reads the
            // uncommitted model state.
            bool? committed = CommitIfRequested(model, dryRun, commit, anyChanged, commitMessage, "delete_objects", logger, out string commitError);

            // Parts that go with a component deleted in this call are not reported as staying joined.
            foreach (int stayId in joinedStays.Where(kv => GoesWithItsComponent(kv.Value.Part, requestedIds)).Select(kv => kv.Key).ToList())
                joinedStays.Remove(stayId);
            // What remains after the component filter is reported; parts that were deleted after
            // all are dropped outside dry runs.
            List<RemainingJoinedPartDto> remaining = RemainingJoined(model, joinedStays, dryRun);

            DeleteObjectsResultDto answer = new DeleteObjectsResultDto(
                ModelEditValidation.Summarize(guidList.Count, deleted, dryRun, commit, committed, anyChanged, commitError, 0),
                results, attachedList) { RemainingJoined = remaining };
            // The message is built from the whole answer, with any duplicate notes appended.
            answer = answer with { Message = EditMessages.Delete(answer) + (duplicates.Count == 0 ? string.Empty : " " + string.Join(" ", duplicates)) };
            // Trim may shorten the rows; the answer is only rebuilt when rows were actually left
            // out.
            var (listedResults, rowsNotListed) = BulkAnswer.Trim(answer.Results, r => r.Success);
            return rowsNotListed != 0 ? answer with { Results = listedResults, RowsNotListed = rowsNotListed } : answer;
        }

        /// <summary>The parts of each listed assembly, keyed by the identifier it was listed with, and how many
        /// distinct parts among them are not listed themselves.</summary>
        private static (Dictionary<string, List<Part>> PartsByAssembly, int OtherParts) AssemblyPartsOf(Model model, List<string> identifiers, ILogger logger)
        {
            // The dictionary is keyed by the identifier as listed, case-insensitively, so the
            // lookups by guidList entries line up.
            Dictionary<string, List<Part>> partsByAssembly = new Dictionary<string, List<Part>>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> listedIds = new HashSet<int>();
            foreach (string identifier in identifiers)
            {
                ModelObject obj = Resolve(model, identifier, out _);
                if (obj == null) continue;
                // Every resolved object, not only assemblies, goes into listedIds, so listed parts
                // are not counted twice.
                listedIds.Add(obj.Identifier.ID);
                if (!(obj is Assembly assembly)) continue;
                List<Part> parts = new List<Part>();
                try
                {
                    // A failure partway through keeps the parts collected so far; the assembly is
                    // still recorded with that list.
                    CollectPartsOf(assembly, parts, new HashSet<int>(), new HashSet<int>(), 0);
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "delete: reading the parts of assembly {Id} threw.", assembly.Identifier.ID);
                }
                partsByAssembly[identifier] = parts;
            }
            // Parts shared by two listed assemblies count once: assemblies with parts {1,2,3} and
            // {3,4}, where part 1 is listed, give 3 other parts.
            int otherParts = partsByAssembly.Values.SelectMany(p => p).Select(p => p.Identifier.ID)
                .Where(id => !listedIds.Contains(id)).Distinct().Count();
            return (partsByAssembly, otherParts);
        }

        /// <summary>For each listed part or assembly that lies inside a listed assembly (up to 10 levels up), the
        /// id of that assembly, keyed by the object's id.</summary>
        internal static Dictionary<int, int> CoveredByListedAssembly(IReadOnlyList<ModelObject> listed)
        {
            // The walk up the assembly chain overwrites as it climbs, so the outermost listed
            // assembly within 10 levels wins. For a part in A1 inside A2, both listed, the part
            // maps to A2.
            Dictionary<int, int> covered = new Dictionary<int, int>();
            HashSet<int> listedAssemblies = new HashSet<int>(listed.OfType<Assembly>().Select(a => a.Identifier.ID));
            // With no listed assemblies nothing can be covered, so the walk is skipped.
            if (listedAssemblies.Count == 0) return covered;
            foreach (ModelObject obj in listed)
            {
                try
                {
                    Assembly owner = obj is Part part ? part.GetAssembly()
                        : obj is Assembly assembly ? assembly.GetAssembly()
                        : null;
                    for (int depth = 0; owner != null && depth < 10; owner = owner.GetAssembly(), depth++)
                    {
                        // The ID comparison keeps an object from being mapped to itself.
                        if (owner.Identifier.ID != obj.Identifier.ID && listedAssemblies.Contains(owner.Identifier.ID))
                            covered[obj.Identifier.ID] = owner.Identifier.ID;
                    }
                }
                catch (Exception)
                {
                    // Unreadable assembly chain: the object is handled on its own.
                }
            }
            return covered;
        }

        /// <summary>The main part, secondaries and sub-assembly parts of an assembly, each once, at most 10 levels deep.</summary>
        internal static void CollectPartsOf(Assembly assembly, List<Part> parts, HashSet<int> seenParts, HashSet<int> seenAssemblies, int depth)
        {
            // The depth limit and the seen set bound the recursion and keep a sub-assembly that is
            // reached twice from being walked twice.
            if (depth > 10 || !seenAssemblies.Add(assembly.Identifier.ID)) return;
            if (assembly.GetMainPart() is Part mainPart && seenParts.Add(mainPart.Identifier.ID))
                parts.Add(mainPart);
            // A null secondaries list is treated as empty; non-part entries are skipped.
            foreach (object secondary in assembly.GetSecondaries() ?? new ArrayList())
            {
                if (secondary is Part part && seenParts.Add(part.Identifier.ID))
                    parts.Add(part);
            }
            foreach (object sub in assembly.GetSubAssemblies() ?? new ArrayList())
            {
                if (sub is Assembly subAssembly)
                    CollectPartsOf(subAssembly, parts, seenParts, seenAssemblies, depth + 1);
            }
        }

        /// <summary>Records the unlisted parts a deleted part is joined to — through its welds, its bolt groups
        /// and the parts of unlisted components on it — as parts that stay joined.</summary>
        private static void CollectJoinedNeighbours(Part part, List<(ModelObject Obj, string Relation)> attached, HashSet<int> listed,
            Dictionary<int, JoinedStay> stay, ILogger logger)
        {
            // Join ignores anything that is not a part, the deleted part itself, and parts that
            // are going anyway.
            int self = part.Identifier.ID;
            void Join(ModelObject other, string via)
            {
                if (!(other is Part neighbour) || neighbour.Identifier.ID == self || listed.Contains(neighbour.Identifier.ID)) return;
                if (!stay.TryGetValue(neighbour.Identifier.ID, out JoinedStay joined))
                {
                    joined = new JoinedStay(neighbour);
                    stay[neighbour.Identifier.ID] = joined;
                }
                // Each neighbour records which deleted parts it was joined to and through what,
                // each value once.
                joined.Add(self, via);
            }

            foreach ((ModelObject obj, string relation) in attached)
            {
                try
                {
                    // The relation strings must match the ones AttachedTo writes, or nothing is
                    // joined.
                    if (relation == "weld" && obj is BaseWeld weld)
                    {
                        Join(weld.MainObject, "weld");
                        Join(weld.SecondaryObject, "weld");
                    }
                    else if (relation == "bolt group" && obj is BoltGroup bolts)
                    {
                        Join(bolts.PartToBoltTo, "bolt group");
                        Join(bolts.PartToBeBolted, "bolt group");
                        foreach (ModelObject other in bolts.OtherPartsToBolt?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                            Join(other, "bolt group");
                    }
                }
                catch (Exception)
                {
                    // An unreadable attachment joins nothing.
                }
            }
            try
            {
                ModelObjectEnumerator components = part.GetComponents();
                int read = 0;
                // At most 100 components are read: read is incremented before MoveNext, so the
                // 101st MoveNext is never called.
                while (components != null && read++ < 100 && components.MoveNext())
                {
                    // Components that are being deleted are skipped; their children are handled by
                    // GoesWithItsComponent afterwards.
                    if (!(components.Current is BaseComponent component) || listed.Contains(component.Identifier.ID)) continue;
                    string via = "component " + component.Name;
                    ModelObjectEnumerator children = component.GetChildren();
                    while (children != null && children.MoveNext())
                        Join(children.Current, via);
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "delete: reading the components on part {Id} threw.", self);
            }
        }

        /// <summary>Whether a part belongs to a component (up to 5 levels up) that is listed, or whose primary
        /// part is listed.</summary>
        private static bool GoesWithItsComponent(Part part, HashSet<int> listed)
        {
            try
            {
                // The walk climbs at most 5 component levels from the part's father component.
                BaseComponent component = part.GetFatherComponent();
                for (int depth = 0; component != null && depth < 5; component = component.GetFatherComponent(), depth++)
                {
                    ModelObject primary = component is Connection connection ? connection.GetPrimaryObject()
                        : component is Detail detail ? detail.GetPrimaryObject()
                        : component is Seam seam ? seam.GetPrimaryObject()
                        : null;
                    // The part goes when the component itself or its primary part is being
                    // deleted; only connections, details and seams have a primary part here.
                    if (listed.Contains(component.Identifier.ID) || primary != null && listed.Contains(primary.Identifier.ID))
                        return true;
                }
            }
            catch (Exception)
            {
                // Unreadable component chain: the part is reported.
            }
            return false;
        }

        /// <summary>The parts that stay joined to deleted objects and are still in the model (all of them in a
        /// dry run), or null when there are none.</summary>
        private static List<RemainingJoinedPartDto> RemainingJoined(Model model, Dictionary<int, JoinedStay> stay, bool dryRun)
        {
            List<RemainingJoinedPartDto> rows = new List<RemainingJoinedPartDto>();
            // Rows come out sorted by part ID, so the output is stable.
            foreach (KeyValuePair<int, JoinedStay> entry in stay.OrderBy(k => k.Key))
            {
                int id = entry.Key;
                Part part = entry.Value.Part;
                List<int> to = entry.Value.To;
                List<string> via = entry.Value.Via;
                try
                {
                    // Outside dry runs, a part that no longer resolves was deleted along after all
                    // and gets no row.
                    if (!dryRun && Resolve(model, id.ToString(CultureInfo.InvariantCulture), out _) == null) continue;
                    Guid guid = part.Identifier.GUID;
                    rows.Add(new RemainingJoinedPartDto(id, guid == Guid.Empty ? null : guid.ToString(), part.GetType().Name, part.Name,
                        part.Profile?.ProfileString, to, via));
                }
                catch (Exception)
                {
                    // If the part's properties cannot be read, a minimal row keeps the ID and the
                    // join details.
                    rows.Add(new RemainingJoinedPartDto(id, null, "Part", null, null, to, via));
                }
            }
            return rows.Count != 0 ? rows : null;
        }

        /// <summary>The bolt groups, welds, cuts or fittings, surface treatments and reinforcements attached to a
        /// part, each once, skipping the given ids, at most 100 in all.</summary>
        internal static List<(ModelObject Obj, string Relation)> AttachedTo(Part part, ISet<int> skip, ILogger logger)
        {
            // The 100-entry cap covers all relations together, filled in call order: bolts, welds,
            // booleans, surface treatments, reinforcements. A part with many bolts can crowd out
            // the later kinds.
            List<(ModelObject Obj, string Relation)> found = new List<(ModelObject Obj, string Relation)>();
            HashSet<int> seen = new HashSet<int>();
            void Collect(Func<ModelObjectEnumerator> read, string relation)
            {
                try
                {
                    ModelObjectEnumerator enumerator = read();
                    // MoveNext is called before the cap test, so one extra item is read and then
                    // dropped once the cap is reached.
                    while (enumerator.MoveNext() && found.Count < 100)
                    {
                        ModelObject obj = enumerator.Current;
                        // Skipped IDs and IDs already seen in another relation are left out, so an
                        // object appears once with its first relation.
                        if (obj != null && !skip.Contains(obj.Identifier.ID) && seen.Add(obj.Identifier.ID))
                            found.Add((obj, relation));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "delete: reading the {Relation}s attached to part {Id} threw.", relation, part.Identifier.ID);
                }
            }
            Collect(part.GetBolts, "bolt group");
            Collect(part.GetWelds, "weld");
            Collect(part.GetBooleans, "cut or fitting");
            Collect(part.GetSurfaceTreatments, "surface treatment");
            Collect(part.GetReinforcements, "reinforcement");
            return found;
        }

        private static AttachedObjectDto Attached(ModelObject o, string relation, string fate)
        {
            // An empty GUID is reported as null rather than as the all-zero string.
            Guid guid = o.Identifier.GUID;
            return new AttachedObjectDto(o.Identifier.ID, guid == Guid.Empty ? null : guid.ToString(), o.GetType().Name, relation, fate);
        }

        // ------------------------------------------------------------------
        // Commit
        // ------------------------------------------------------------------

        internal static (bool? Committed, string Error) TryCommit(Model model, string message, string operation, ILogger logger)
        {
            try
            {
                // CommitChanges' own result is logged and returned; false means Tekla declined.
                bool ok = model.CommitChanges(message);
                logger.LogInformation("MUTATION commit after {Operation} (message: {Message}) -> {Result}.", operation, message, ok);
                return (ok, null);
            }
            catch (Exception ex)
            {
                // An exception becomes (false, message), so the edit result can report the commit
                // error instead of failing the call.
                logger.LogWarning(ex, "MUTATION commit after {Operation} threw.", operation);
                return (false, ex.Message);
            }
        }

        /// <summary>Commits only when asked, not in a dry run, and only when something changed; null when no
        /// commit was attempted.</summary>
        internal static bool? CommitIfRequested(Model model, bool dryRun, bool commit, bool anyChanged, string message, string operation,
            ILogger logger, out string commitError)
        {
            commitError = null;
            // null means no commit was attempted, which is distinct from false, a commit that
            // failed.
            if (dryRun || !commit || !anyChanged) return null;
            (bool? committed, string error) = TryCommit(model, message, operation, logger);
            commitError = error;
            return committed;
        }

        // ------------------------------------------------------------------
        // Working data
        // ------------------------------------------------------------------

        private sealed record AttachedBoltGroup(int Id, List<int> PartIds, List<PointDto> Before);

        /// <summary>
        /// Normal is null for cut solids, which are judged on their origin only.
        /// </summary>
        private sealed record CutPosition(int Id, int PartId, string Type, PointDto Origin, PointDto Normal);

        /// <summary>
        /// One per copy number: Map goes from copy part to source part, and Welds, Bolts and Parts
        /// hold the merged source data, alongside the copy parts still in the model.
        /// </summary>
        private sealed class CopySeriesWork
        {
            public CopySeriesWork(Dictionary<int, int> map, List<WeldLink> welds, List<BoltLink> bolts, List<int> parts,
                List<Part> copyParts, int mergedCalls)
            {
                Map = map;
                Welds = welds;
                Bolts = bolts;
                Parts = parts;
                CopyParts = copyParts;
                MergedCalls = mergedCalls;
            }

            public Dictionary<int, int> Map { get; }
            public List<WeldLink> Welds { get; }
            public List<BoltLink> Bolts { get; }
            public List<int> Parts { get; }
            public List<Part> CopyParts { get; }
            public int MergedCalls { get; }
        }

        /// <summary>
        /// For one unlisted part that stays joined, To lists the deleted parts it was joined to and
        /// Via lists the distinct joins.
        /// </summary>
        private sealed class JoinedStay
        {
            public JoinedStay(Part part)
            {
                Part = part;
                To = new List<int>();
                Via = new List<string>();
            }

            public Part Part { get; }
            public List<int> To { get; }
            public List<string> Via { get; }

            public void Add(int to, string via)
            {
                // Each ID and each description is added once, so a part welded twice to the same
                // deleted part reads "weld" once.
                if (!To.Contains(to)) To.Add(to);
                if (!Via.Contains(via)) Via.Add(via);
            }
        }
    }
}
