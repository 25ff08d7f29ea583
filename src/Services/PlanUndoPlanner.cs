/*
 * Plans the undo of one recorded run without touching the model: it reads the history entry and a
 * snapshot of current fingerprints and returns an ordered list of tool calls, what it left out
 * with reasons, and blockers. The actions come in a fixed order. First come the unbolts of parts
 * added to existing bolt groups, then the deletes of created objects and one re-create of deleted
 * ones. After those come the inverse moves and handle edits walked from the newest step back,
 * main-part swaps, component attributes, welds, bolts, part fields, empty texts and user-property
 * sets and clears. Helper methods turn the recorded text values into typed JSON arguments for each
 * tool. Each call is cut to that tool's per-call cap, and objects with identical argument sets
 * share one call.
 */
namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;

using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Models;

/// <summary>
/// Plans what obdedor_undo does, without touching the model. It decides what to
/// delete, what to re-create and what to put back, and it lists what is left out.
/// </summary>
public static class PlanUndoPlanner
{
    /// <summary>Two floats within this distance count as the same coordinate.</summary>
    public const double Tolerance = 0.01;

    /// <summary>"500 objects per call" - respected by a restore too.</summary>
    public const int DeleteChunk = 500;

    /// <summary>The modify call's own "up to 500 targets".</summary>
    public const int ModifyChunk = 500;

    /// <summary>One property write covers this many parts.</summary>
    public const int PropertyChunk = 50;

    /// <summary>The handle tool takes at most this many edits per call.</summary>
    public const int MaxHandleEdits = 20;

    /// <summary>One weld spec call covers this many welds.</summary>
    public const int WeldChunk = 50;

    /// <summary>One bolt spec call covers this many bolt groups.</summary>
    public const int BoltChunk = 100;

    /// <summary>The tool the unbolt and re-create actions are planned for.</summary>
    public const string RecreateTool = "obdedor_undo_plan";

    /// <summary>The undo of adding a part to an existing bolt group is taking it out again.</summary>
    public const string UnboltKind = "unbolt";

    /// <summary>How many parts a bolt group bolts, under this key in a fingerprint.</summary>
    public const string BoltPartsKey = "boltParts";

    /// <summary>
    /// Re-create order: parts first, then what cuts, fits or treats them,
    /// then the bolts and last the welds.
    /// </summary>
    public static int RecreateRank(string type) => type switch
    {
        "Beam" or "PolyBeam" or "ContourPlate" or "BentPlate" or "LoftedPlate" => 0,
        "CutPlane" or "BooleanPart" or "Fitting" or "SurfaceTreatment" => 1,
        "BoltArray" or "BoltCircle" or "BoltXYList" => 2,
        "Weld" or "PolygonWeld" => 3,
        _ => 4,
    };

    /// <summary>
    /// Field-key prefixes that send a recorded change to the weld, bolt or attribute-type tools
    /// instead of the part tool; IsToolField checks these and the literal "attr." prefix.
    /// </summary>
    private const string WeldPrefix = "weld.";
    private const string BoltPrefix = "bolt.";
    private const string AttributeTypePrefix = "attrType.";

    /// <summary>
    /// Drops the listed objects from a delete action: null when nothing is
    /// kept, the original when nothing is dropped.
    /// </summary>
    public static UndoAction? WithoutObjects(UndoAction delete, ISet<string> drop)
    {
        // Keeps the original order of Objects; membership uses the comparer of the set the caller
        // passes in.
        var keep = delete.Objects.Where(o => !drop.Contains(o)).ToList();
        // An equal count means nothing matched, so the very same record comes back and a caller
        // can compare by reference.
        if (keep.Count == delete.Objects.Count)
        {
            return delete;
        }

        // Every object was dropped, so no delete call is left to make.
        if (keep.Count == 0)
        {
            return null;
        }

        // A with-copy keeps Kind and Tool and rebuilds only the text, the list and the
        // guids/confirm arguments; for example, 3 objects with one dropped give "2 objects the run
        // created".
        return delete with
        {
            What = Count(keep.Count, "object") + " the run created",
            Objects = keep,
            Args = Args(new JsonObject { ["guids"] = Strings(keep), ["confirm"] = true }),
        };
    }

    /// <summary>Guids a run created directly or in any of its merged steps - a part
    /// deletion of one of them was not there before the run, so it is not re-created.</summary>
    internal static HashSet<string> CreatedByRun(PlanHistoryEntry entry)
    {
        // Step lists may be null and count as empty; the case-insensitive set collapses a guid
        // recorded both at the top level and in a step.
        return new HashSet<string>(
            entry.Created.Concat(entry.Steps.SelectMany(s => s.Created ?? new List<string>())),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Plans without lifting the drift refusals.</summary>
    public static UndoPlan Plan(
        PlanHistoryEntry entry,
        IReadOnlyDictionary<string, Dictionary<string, string>> current)
        => Plan(entry, current, includeChanged: false);

    /// <summary>
    /// Plans the undo. <paramref name="current"/> is every whole-object guid of
    /// the model mapped to its textual fingerprint (null = read, but not
    /// there); <paramref name="includeChanged"/> lifts ONLY the drift refusals -
    /// the recorded item is then restored from its recorded state regardless of
    /// what changed since. It never re-creates an object whose owner is gone.
    /// </summary>
    public static UndoPlan Plan(
        PlanHistoryEntry entry,
        IReadOnlyDictionary<string, Dictionary<string, string>> current,
        bool includeChanged)
    {
        // skipped carries one reason per object left out, actions the calls in the order they must
        // run, alreadyDone the created objects that are gone already, and blockers messages that
        // travel on the plan beside the actions.
        var skipped = new List<PlanUndoSkipDto>();
        var actions = new List<UndoAction>();
        var alreadyDone = 0;
        var blockers = new List<string>();

        // A bolt group this run made that a later call added parts to cannot be
        // deleted without taking the bolts of those parts along.
        foreach (var id in entry.Created)
        {
            // Every link must hold for a blocker: a recorded bolt-part count, a current non-null
            // read with a count, both parsing as integers, and the current count larger. For
            // example, 1 after the run and 2 now gives a blocker; a missing or unparsable value
            // gives none. The group is still handled by the deletion loop below.
            if (entry.Fingerprints.TryGetValue(id, out var fingerprint)
                && fingerprint.TryGetValue(BoltPartsKey, out var boltsBefore)
                && current.TryGetValue(id, out var groupNow)
                && groupNow != null
                && groupNow.TryGetValue(BoltPartsKey, out var boltsNow)
                && int.TryParse(boltsBefore, NumberStyles.Integer, CultureInfo.InvariantCulture, out var before)
                && int.TryParse(boltsNow, NumberStyles.Integer, CultureInfo.InvariantCulture, out var now)
                && now > before)
            {
                // Counts are written with the invariant culture so the message reads the same on
                // every machine.
                blockers.Add("bolt group " + id + ", made by this run, bolts " + now.ToString(CultureInfo.InvariantCulture)
                    + " parts now and " + before.ToString(CultureInfo.InvariantCulture)
                    + " right after the run: a later call added a part to it (a back-to-back end plate on the other web face shares its bolts)."
                    + " Deleting it, or a part it bolts, would delete the bolts of that part too (Tekla deletes a bolt group with any part it bolts)."
                    + " Undo that later call first (list=true shows the runs), then this one.");
            }
        }

        // A part the run ADDED to an EXISTING bolt group is taken back out of
        // that group, not deleted: deleting the part deletes the group, and the
        // group's other parts lose their bolts with it.
        var unbolt = new List<(string Group, string Part)>();
        // Parts listed here are protected from the deletion loop below because their group could
        // not be read; a part only listed in unbolt is not protected this way.
        var unboltKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only boltPart changes with a field map qualify; the group guid is the change's Object
        // and the part guid sits under the "part" field.
        foreach (var change in entry.Modified.Where(m => m.Kind == "boltPart" && m.Fields != null))
        {
            // A blank part, a group or part already gone, or a pair seen before is passed over;
            // the tuple comparison of the pair is case-sensitive.
            if (change.Fields.TryGetValue("part", out var part)
                && !string.IsNullOrWhiteSpace(part)
                && !AlreadyGone(change.Object)
                && !AlreadyGone(part)
                && !unbolt.Contains((change.Object, part)))
            {
                // Absent from the snapshot means it was not read, and null means it was read as
                // gone; either way the group cannot be worked on.
                if (!current.TryGetValue(change.Object, out var group) || group == null)
                {
                    // The group could not be read, so the part is neither
                    // taken out nor deleted.
                    unboltKeys.Add(part);
                    skipped.Add(new PlanUndoSkipDto(part,
                        "not deleted: the run added it to the existing bolt group " + change.Object
                        + ", which could not be read now to take it out first (Tekla deletes a bolt group with any part it bolts)"));
                    continue;
                }

                // Unbolt actions are added before any delete, so a part the run both created and
                // bolted into an existing group is taken out before its own delete.
                unbolt.Add((change.Object, part));
            }
        }

        // One action per pair; both guids go into Objects so they count toward the removed-object
        // total.
        foreach (var (group, part) in unbolt)
        {
            actions.Add(new UndoAction(UnboltKind, RecreateTool,
                "take " + part + " out of the existing bolt group " + group + " (the run added it)",
                new List<string> { group, part },
                Args(new JsonObject { ["group"] = group, ["part"] = part })));
        }

        // Created objects that pass every check, collected newest first.
        var deletions = new List<string>();
        // Enumerable.Reverse yields a reversed sequence and leaves entry.Created as it is; the
        // newest objects are deleted first.
        foreach (var id in Enumerable.Reverse(entry.Created))
        {
            // A created object read as gone with a fingerprint counts as already undone, not as a
            // failure.
            if (AlreadyGone(id))
            {
                alreadyDone++;
                skipped.Add(new PlanUndoSkipDto(id, "already gone"));
            }
            else if (!unboltKeys.Contains(id))
            {
                // Created objects go through the same drift check as restores: without a recorded
                // fingerprint, a current read, and no differences (unless includeChanged), the
                // delete is refused.
                var drift = DriftReason(id, "deleted");
                if (drift != null)
                {
                    skipped.Add(new PlanUndoSkipDto(id, drift));
                }
                else
                {
                    deletions.Add(id);
                }
            }
        }

        // Example: 1,203 deletions give three delete calls of 500, 500 and 203 guids.
        for (var i = 0; i < deletions.Count; i += DeleteChunk)
        {
            var chunk = deletions.Skip(i).Take(DeleteChunk).ToList();
            actions.Add(new UndoAction("delete", "obdedor_delete_objects",
                Count(chunk.Count, "object") + " the run created",
                chunk,
                Args(new JsonObject { ["guids"] = Strings(chunk), ["confirm"] = true })));
        }

        // Objects the run deleted are re-created from their recorded entries,
        // in RecreateRank order.
        var recreate = new List<string>();
        // Guids already accepted for re-creation, so a later object that hangs on one of them
        // passes the reference check; the rank order puts parts ahead of what hangs on them.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Built once and used both for re-creation and for skipping modified objects the run
        // itself made.
        var createdByRun = CreatedByRun(entry);

        // A null Deleted list counts as empty; OrderBy is stable, so objects of equal rank keep
        // their recorded order.
        foreach (var deleted in (entry.Deleted ?? new List<PlanHistoryDeleted>()).OrderBy(r => RecreateRank(r.Type)))
        {
            // The history's own test against the run-created set decides this; such an object was
            // not there before the run.
            if (PlanHistory.CreatedByRun(deleted, createdByRun))
            {
                skipped.Add(new PlanUndoSkipDto(deleted.Guid,
                    "not re-created: the same run created it, so it was not there before the run"));
                continue;
            }

            // A guid absent from the snapshot was not read, so its state now is unknown and
            // nothing is re-created.
            if (!current.TryGetValue(deleted.Guid, out var selfNow))
            {
                skipped.Add(new PlanUndoSkipDto(deleted.Guid, "not re-created: it could not be checked now"));
                continue;
            }

            // A non-null read means an object with this guid exists again, and re-creating it
            // would make a second one.
            if (selfNow != null)
            {
                skipped.Add(new PlanUndoSkipDto(deleted.Guid,
                    "not re-created: an object with its GUID is in the model again (put back by Tekla's own undo?)"));
                continue;
            }

            // An object whose owner is gone and not re-created itself would
            // have nothing to hang on.
            var missingRef = PlanHistory.RefIds(deleted)
                .FirstOrDefault(r => !planned.Contains(r) && !ExistsNow(r));
            // A reference is fine when it was planned earlier in this loop or exists now; the
            // first one that is neither is named in the reason.
            if (missingRef != null)
            {
                skipped.Add(new PlanUndoSkipDto(deleted.Guid,
                    "not re-created: " + missingRef + ", which it hangs on, is gone and is not re-created either"));
                continue;
            }

            // Marked as planned before later, higher-ranked objects are checked against it.
            planned.Add(deleted.Guid);
            recreate.Add(deleted.Guid);
        }

        // All re-creations go into one call with no chunking; the object list and the "objects"
        // argument carry the same guids in rank order.
        if (recreate.Count > 0)
        {
            actions.Add(new UndoAction("recreate", RecreateTool,
                "re-create " + Count(recreate.Count, "object") + " the run deleted (each gets a NEW GUID)",
                recreate,
                Args(new JsonObject { ["objects"] = Strings(recreate) })));
        }

        // Changed objects go back to where they were, unless they changed since
        // the run. Objects the run created are left to their delete.
        var restorable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // boltPart changes were handled by the unbolt pass above; each object is judged once
        // however many changes it has.
        foreach (var id in entry.Modified
            .Where(m => m.Kind != "boltPart")
            .Select(m => m.Object)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // An object the run created is left to its delete, which makes restoring it pointless;
            // no skip reason is added.
            if (createdByRun.Contains(id))
            {
                continue;
            }

            // AlreadyGone needs a fingerprint, so a gone object without one falls through to
            // DriftReason and is refused there for the missing fingerprint.
            if (AlreadyGone(id))
            {
                skipped.Add(new PlanUndoSkipDto(id, "not restored: it is gone"));
            }
            else
            {
                // Passing this check admits the object to every restore kind below: moves, points,
                // main part and fields.
                var reason = DriftReason(id, "restored");
                if (reason != null)
                {
                    skipped.Add(new PlanUndoSkipDto(id, reason));
                }
                else
                {
                    restorable.Add(id);
                }
            }
        }

        // Steps are walked from newest to oldest because undoing a sequence of transforms means
        // applying their inverses in reverse order.
        for (var i = entry.Steps.Count - 1; i >= 0; i--)
        {
            var step = entry.Steps[i];

            // Newest step first; equal transforms of one step share one call.
            foreach (var group in entry.Modified
                .Where(m => m.Step == step.Id && m.Kind == "move" && m.Move != null && restorable.Contains(m.Object))
                .ToList()
                .GroupBy(m => MoveKey(m.Move!)))
            {
                // All moves in a group share one key, so the first move's values stand for the
                // whole group.
                var move = group.First().Move!;
                // Distinct guards against one object recorded twice with the same transform in one
                // step.
                var guids = group.Select(m => m.Object).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // Same 500-object cap as the deletions.
                for (var k = 0; k < guids.Count; k += DeleteChunk)
                {
                    // Each chunk becomes its own inverse move call carrying the step id in its
                    // text.
                    actions.Add(InverseMove(step.Id, move, guids.Skip(k).Take(DeleteChunk).ToList()));
                }
            }

            // Each points change of this step becomes its own handle call, since every change
            // carries its own target coordinates.
            foreach (var change in entry.Modified.Where(m =>
                m.Step == step.Id && m.Kind == "points" && restorable.Contains(m.Object)))
            {
                // A refusal becomes a skip; no refusal with zero edits means every point is
                // already within tolerance, so nothing is added.
                var (edits, handleSkip) = HandleEdits(change);
                if (handleSkip != null)
                {
                    skipped.Add(new PlanUndoSkipDto(change.Object,
                        "points of step " + step.Id + " not restored: " + handleSkip));
                }
                else if (edits!.Count > 0)
                {
                    // The handle tool gets one guid and the list of absolute edits built by
                    // HandleEdits.
                    actions.Add(new UndoAction("restore", "obdedor_modify_part_handles",
                        "put " + Count(edits.Count, "point") + " of " + change.Object + " back as before step " + step.Id,
                        new List<string> { change.Object },
                        Args(new JsonObject { ["guids"] = Strings(new[] { change.Object }), ["edits"] = edits })));
                }
            }
        }

        // Main-part changes are grouped per assembly across all steps, so the first change
        // supplies the value before the run and the last the value after it.
        foreach (var group in entry.Modified
            .Where(m => m.Kind == "mainPart" && m.Fields != null && restorable.Contains(m.Object))
            .GroupBy(m => m.Object, StringComparer.OrdinalIgnoreCase))
        {
            var restore = MainPartRestore(group.Key, group.ToList());
            if (restore != null)
            {
                actions.Add(restore);
            }
            else
            {
                // MainPartRestore also returns null when the value did not change, and that case
                // gets this same reason.
                skipped.Add(new PlanUndoSkipDto(group.Key,
                    "main part not restored: the main part before or after the run was not recorded"));
            }
        }

        // Several field changes of one object collapse into one set of the
        // earliest recorded values.
        var propertiesByObject = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // Remembers first-seen order so the actions follow the recorded change order, not
        // dictionary order.
        var propertyOrder = new List<string>();
        foreach (var change in entry.Modified.Where(m => m.Kind == "fields" && m.Fields != null && restorable.Contains(m.Object)))
        {
            if (!propertiesByObject.TryGetValue(change.Object, out var merged))
            {
                // Field names are compared exactly here, unlike the case-insensitive object guids.
                propertiesByObject[change.Object] = merged = new Dictionary<string, string>(StringComparer.Ordinal);
                propertyOrder.Add(change.Object);
            }

            // first change of the run wins - later ones are intermediate states
            foreach (var field in change.Fields!)
            {
                // Example: name A to B in one step and B to C in a later one record A then B as
                // values before; A is kept and B is ignored.
                if (!merged.ContainsKey(field.Key))
                {
                    merged[field.Key] = field.Value;
                }
            }
        }

        // Weld, bolt and attribute fields go through their own tools with their
        // own value types; what remains are the part fields.
        var welds = new List<(string Id, JsonObject Set, List<string> Used)>();
        // The Grouping string is the set serialized as JSON, so objects needing exactly the same
        // values end up in one call.
        var bolts = new List<(string Grouping, string Id, JsonObject Set, List<string> Used)>();
        var propertyEdits = new List<(string Grouping, string Id, JsonObject Set, List<string> Used)>();
        // Per-object texts that were empty before the run; these go to another tool and are not
        // grouped by value.
        var emptyTexts = new List<(string Id, JsonObject Set)>();
        var udaEdits = new List<(string Grouping, string Id, JsonArray Set, List<string> Names)>();
        var udaUnsets = new List<(string Grouping, string Id, List<string> Names)>();

        foreach (var id in propertyOrder)
        {
            var fields = propertiesByObject[id];
            // Weld, bolt, attribute and attribute-type keys are removed here so FieldRestore sees
            // part fields only.
            var partFields = fields
                .Where(f => !IsToolField(f.Key))
                .ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);

            // WeldRestore gets every field but picks out only the weld. keys; an object without
            // any gets null.
            var weld = WeldRestore(id, fields);
            if (weld != null)
            {
                welds.Add((id, weld.Value.Set, weld.Value.Used));
                // Skipped weld members are reported against the object even when other members of
                // it are restored.
                skipped.AddRange(weld.Value.Skips.Select(p => new PlanUndoSkipDto(id, p)));
            }

            // The fingerprint is passed so a bolt line with only one moved point can take the
            // other from the after-run state.
            var bolt = BoltRestore(fields, entry.Fingerprints.TryGetValue(id, out var boltFingerprint) ? boltFingerprint : null);
            if (bolt != null)
            {
                // The bolt set is built in key order, so two groups needing the same values
                // serialize to the same grouping string.
                bolts.Add((bolt.Value.Set.ToJsonString(), id, bolt.Value.Set, bolt.Value.Used));
                skipped.AddRange(bolt.Value.Skips.Select(p => new PlanUndoSkipDto(id, p)));
            }

            // Attribute actions go straight into the list inside this loop, so they come before
            // the weld, bolt and part calls added after it.
            var attributes = AttributeRestore(fields);
            if (attributes != null)
            {
                skipped.AddRange(attributes.Value.Skips.Select(p => new PlanUndoSkipDto(id, p)));
                // A result can carry only skips, in which case the reasons are kept but no call is
                // made.
                if (attributes.Value.Set.Count > 0)
                {
                    actions.Add(new UndoAction("restore", "obdedor_modify_component",
                        "restore attribute(s) " + string.Join(", ", attributes.Value.Used) + " of component " + id,
                        new List<string> { id },
                        Args(new JsonObject { ["guid"] = id, ["attributes"] = attributes.Value.Set })));
                }
            }

            // FieldRestore splits the part fields into tool arguments, empty texts, user-property
            // sets and clears, and reasons for what it cannot write.
            var (set, used, emptyText, setUda, clearUda, notRestored) = FieldRestore(partFields);
            foreach (var problem in notRestored)
            {
                skipped.Add(new PlanUndoSkipDto(id, problem));
            }

            if (set.Count > 0)
            {
                propertyEdits.Add((set.ToJsonString(), id, set, used));
            }

            if (emptyText.Count > 0)
            {
                emptyTexts.Add((id, emptyText));
            }

            if (setUda.Count > 0)
            {
                // The names are read back from the "name" member of each entry so the description
                // can list them.
                udaEdits.Add((setUda.ToJsonString(), id, setUda,
                    setUda.OfType<JsonObject>().Select(p => (string)p["name"]!).ToList()));
            }

            if (clearUda.Count > 0)
            {
                // Names of the properties to clear are joined with a newline to form the grouping
                // key; objects with the same list share a call.
                udaUnsets.Add((string.Join("\n", clearUda), id, clearUda));
            }
        }

        // Welds are not grouped by value because each spec carries its own guid; 50 specs go into
        // one call.
        for (var i = 0; i < welds.Count; i += WeldChunk)
        {
            var slice = welds.Skip(i).Take(WeldChunk).ToList();
            var specs = new JsonArray();
            foreach (var item in slice)
            {
                // A JsonNode can belong to only one parent, so a copy goes into the array.
                specs.Add(item.Set.DeepClone());
            }

            // The description lists each restored member once across the whole slice.
            actions.Add(new UndoAction("restore", "obdedor_modify_welds",
                "restore " + string.Join(", ", slice.SelectMany(item => item.Used).Distinct(StringComparer.Ordinal))
                + " of " + Count(slice.Count, "weld"),
                slice.Select(item => item.Id).ToList(),
                Args(new JsonObject { ["welds"] = specs })));
        }

        // Groups that need identical values share calls of up to 100 guids; since every item in a
        // group serialized the same, the first one's set stands for all.
        foreach (var group in bolts.GroupBy(item => item.Grouping, StringComparer.Ordinal))
        {
            var ids = group.Select(item => item.Id).ToList();
            for (var i = 0; i < ids.Count; i += BoltChunk)
            {
                var chunk = ids.Skip(i).Take(BoltChunk).ToList();
                var set = new JsonObject { ["guids"] = Strings(chunk) };
                foreach (var field in group.First().Set)
                {
                    // Cloned because the node still belongs to the first item's set and cannot
                    // have two parents.
                    set[field.Key] = field.Value?.DeepClone();
                }

                actions.Add(new UndoAction("restore", "obdedor_modify_bolt_groups",
                    "restore " + string.Join(", ", group.First().Used) + " of " + Count(chunk.Count, "bolt group"),
                    chunk,
                    Args(set)));
            }
        }

        // Same grouping as the bolts, with the part tool's cap of 500 guids per call.
        foreach (var group in propertyEdits.GroupBy(item => item.Grouping, StringComparer.Ordinal))
        {
            var ids = group.Select(item => item.Id).ToList();
            for (var i = 0; i < ids.Count; i += ModifyChunk)
            {
                var chunk = ids.Skip(i).Take(ModifyChunk).ToList();
                var set = new JsonObject { ["guids"] = Strings(chunk) };
                foreach (var field in group.First().Set)
                {
                    set[field.Key] = field.Value?.DeepClone();
                }

                actions.Add(new UndoAction("restore", "obdedor_modify_parts",
                    "restore " + string.Join(", ", group.First().Used) + " of " + Count(chunk.Count, "part"),
                    chunk,
                    Args(set)));
            }
        }

        // Empty texts go out as per-object changes, 50 objects per call, with confirm set.
        for (var i = 0; i < emptyTexts.Count; i += PropertyChunk)
        {
            var chunk = emptyTexts.Skip(i).Take(PropertyChunk).ToList();
            var changes = new JsonArray();
            foreach (var (objectId, set) in chunk)
            {
                changes.Add(new JsonObject { ["guid"] = objectId, ["set"] = set.DeepClone() });
            }

            // The description names each empty property once across the chunk.
            var names = chunk.SelectMany(item => item.Set.Select(f => f.Key)).Distinct(StringComparer.Ordinal);
            actions.Add(new UndoAction("restore", "obdedor_set_object_properties",
                "put the empty " + string.Join(", ", names) + " back on " + Count(chunk.Count, "part"),
                chunk.Select(item => item.Id).ToList(),
                Args(new JsonObject { ["changes"] = changes, ["confirm"] = true })));
        }

        // User-property sets with the same names and values share calls; the 500-guid cap is
        // DeleteChunk's value.
        foreach (var group in udaEdits.GroupBy(item => item.Grouping, StringComparer.Ordinal))
        {
            var targets = group.Select(item => item.Id).ToList();
            for (var i = 0; i < targets.Count; i += DeleteChunk)
            {
                var chunk = targets.Skip(i).Take(DeleteChunk).ToList();
                actions.Add(new UndoAction("restore", "obdedor_set_user_properties",
                    "restore UDA " + string.Join(", ", group.First().Names) + " of " + Count(chunk.Count, "object"),
                    chunk,
                    Args(new JsonObject
                    {
                        ["guids"] = Strings(chunk),
                        ["properties"] = group.First().Set.DeepClone(),
                    })));
            }
        }

        // User properties that had no value before the run are cleared, grouped by the same name
        // list.
        foreach (var group in udaUnsets.GroupBy(item => item.Grouping, StringComparer.Ordinal))
        {
            var targets = group.Select(item => item.Id).ToList();
            for (var i = 0; i < targets.Count; i += DeleteChunk)
            {
                var chunk = targets.Skip(i).Take(DeleteChunk).ToList();
                actions.Add(new UndoAction("restore", "obdedor_set_user_properties",
                    "clear UDA " + string.Join(", ", group.First().Names) + " of " + Count(chunk.Count, "object") + " (no value before the run)",
                    chunk,
                    Args(new JsonObject
                    {
                        ["guids"] = Strings(chunk),
                        ["clear"] = Strings(group.First().Names),
                    })));
            }
        }

        // Steps the history marked as not undoable are only reported as text; nothing is planned
        // for them.
        var notUndone = entry.NotUndoable.Select(n => "step " + n.Step + " (" + n.Tool + "): " + n.Reason).ToList();
        // Counts distinct guids across every action, restores and unbolts included; for example,
        // an unbolt of group G and part P plus a delete of P count 2.
        var removedObjects = actions.SelectMany(a => a.Objects).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        // Blockers are set through an initializer beside the positional values.
        return new UndoPlan(actions, skipped, notUndone, removedObjects, alreadyDone)
        {
            Blockers = blockers,
        };

        // Why a recorded object must not be touched, or null when it may be.
        string? DriftReason(string guid, string verb)
        {
            // Checks run in order: a recorded fingerprint, then a current read, then a read as
            // gone, then the comparison.
            if (!entry.Fingerprints.TryGetValue(guid, out var recorded))
            {
                return "not " + verb + ": no fingerprint was recorded after the run, so a change since cannot be ruled out";
            }

            if (!current.TryGetValue(guid, out var now))
            {
                return "not " + verb + ": it could not be read now";
            }

            // Read as gone gives no drift reason; the callers have already handled gone objects
            // with a fingerprint through AlreadyGone.
            if (now == null)
            {
                return null;
            }

            // Only keys recorded after the run are compared; keys that appear now but were not
            // recorded do not count as drift.
            var differences = Differences(recorded, now);
            if (differences.Count > 0 && !includeChanged)
            {
                // At most four differences are listed, joined with "; ".
                return "not " + verb + ": changed since the run (" + string.Join("; ", differences.Take(4)) + ")";
            }

            return null;
        }

        // True only when the object was read as gone and a fingerprint exists; not read, or read
        // without a fingerprint, gives false.
        bool AlreadyGone(string guid)
            => current.TryGetValue(guid, out var now) && now == null && entry.Fingerprints.ContainsKey(guid);

        // A guid missing from the snapshot counts as not existing.
        bool ExistsNow(string guid)
            => current.TryGetValue(guid, out var now) && now != null;
    }

    /// <summary>
    /// The recorded properties that differ now, as "key: before -> now" lines;
    /// empty when the object is unchanged.
    /// </summary>
    public static List<string> Differences(
        IReadOnlyDictionary<string, string> recorded,
        IReadOnlyDictionary<string, string> now)
    {
        // Keys are visited in ordinal order so the same drift always yields the same message.
        var reasons = new List<string>();

        foreach (var property in recorded.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!now.TryGetValue(property.Key, out var value))
            {
                // A recorded key missing now counts as a difference and shows as "(none)".
                reasons.Add(property.Key + ": " + Cut(property.Value) + " -> (none)");
            }
            else if (!Same(property.Value, value))
            {
                reasons.Add(property.Key + ": " + Cut(property.Value) + " -> " + Cut(value));
            }
        }

        return reasons;
    }

    /// <summary>
    /// Equal values only - or two coordinate runs that agree within <see cref="Tolerance"/>.
    /// </summary>
    public static bool Same(string? a, string? b)
    {
        // Exactly equal texts, both null included, are the same without any parsing.
        if (string.Equals(a, b, StringComparison.Ordinal))
        {
            return true;
        }

        if (a == null || b == null)
        {
            return false;
        }

        // Geometry comes back as text with float noise, so a coordinate run is
        // compared as numbers.
        char[] separators = { ',', ';', ' ' };
        // Runs are split on commas, semicolons and spaces; for example, "1000.004, 0, 0" and
        // "1000.0,0,0" both give three tokens.
        var left = a.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        var right = b.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        // A different token count, or no tokens at all, never matches unless the texts were
        // already exactly equal.
        if (left.Length == 0 || left.Length != right.Length)
        {
            return false;
        }

        for (var i = 0; i < left.Length; i++)
        {
            // Identical tokens skip parsing, so words inside a run such as a profile name can
            // still match.
            if (string.Equals(left[i], right[i], StringComparison.Ordinal))
            {
                continue;
            }

            // Any differing token that is not a number, or numbers further apart than the
            // tolerance, fails; 1000.004 against 1000.0 differ by 0.004 and pass, "S355" against
            // "S275" fail.
            if (!double.TryParse(left[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(right[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || Math.Abs(x - y) > Tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Part fields onto obdedor_modify_parts' arguments. Class, name and finish that
    /// were empty go separately to obdedor_set_object_properties, and user
    /// properties to their own set and clear lists.
    /// </summary>
    internal static (JsonObject Set, List<string> Used, JsonObject EmptyText, JsonArray SetUda, List<string> ClearUda, List<string> NotRestored) FieldRestore(IReadOnlyDictionary<string, string> fields)
    {
        // Six outputs: the part-tool set, the field names it covers, the empty texts, the
        // user-property sets and clears, and the reasons for what was not restored.
        var set = new JsonObject();
        var used = new List<string>();
        var emptyText = new JsonObject();
        var setUda = new JsonArray();
        var clearUda = new List<string>();
        var notRestored = new List<string>();

        // Grouped offset objects are made only when a field of that group turns up.
        JsonObject? positions = null;
        JsonObject? startOffsets = null;
        JsonObject? endOffsets = null;

        // Ordinal key order keeps the produced JSON the same for equal inputs, which the value
        // grouping in Plan relies on.
        foreach (var field in fields.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var name = field.Key;
            var before = field.Value;

            // "uda." fields are user properties: a null value before means there was none, so it
            // is cleared; otherwise it is set back as text.
            if (name.StartsWith("uda.", StringComparison.Ordinal))
            {
                var property = name.Substring(4);
                if (before == null)
                {
                    clearUda.Add(property);
                }
                else
                {
                    setUda.Add(new JsonObject { ["name"] = property, ["value"] = before });
                }

                continue;
            }

            // Outside user properties, a null value before means it was never read, so it cannot
            // be written back.
            if (before == null)
            {
                notRestored.Add(name + " not restored: its value before the run was not read");
            }
            else if (TextParameters.TryGetValue(name, out var textField))
            {
                // Whitespace-only counts as empty; class, name and finish then go to the
                // empty-text tool, while an empty profile or material is not restored.
                if (before.Trim().Length > 0)
                {
                    set[textField] = before;
                    used.Add(name);
                }
                else if (EmptyTextPaths.TryGetValue(name, out var emptyPartPath))
                {
                    // The key is the other tool's own property name from EmptyTextPaths and the
                    // value an empty string.
                    emptyText[emptyPartPath] = string.Empty;
                }
                else
                {
                    notRestored.Add(name + " not restored: it was empty before the run");
                }
            }
            else if (name is "partPrefix" or "assemblyPrefix")
            {
                // Prefixes go back as text as they were, empty included.
                set[name] = before;
                used.Add(name);
            }
            else if (name is "partStartNumber" or "assemblyStartNumber")
            {
                // Start numbers must parse as invariant integers, since the tool takes them as
                // numbers.
                if (int.TryParse(before, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                {
                    set[name] = number;
                    used.Add(name);
                }
                else
                {
                    notRestored.Add(name + " not restored: '" + before + "' is not a number");
                }
            }
            else
            {
                // A field key is "<group>.<member>", split on the first dot.
                var dot = name.IndexOf('.');
                // Example: "startOffset.dx" gives group startOffset and member dx; a key with no
                // dot, or one starting with a dot, gives an empty group and is not restored.
                var group = dot > 0 ? name.Substring(0, dot) : string.Empty;
                var property = dot > 0 ? name.Substring(dot + 1) : string.Empty;

                if ((group is "position" or "startOffset" or "endOffset") && property.Length > 0)
                {
                    var target = group == "position" ? (positions ??= new JsonObject())
                        : group == "startOffset" ? (startOffsets ??= new JsonObject())
                        : (endOffsets ??= new JsonObject());

                    // Plane, rotation and depth are names; everything else is a number.
                    if (group == "position" && property is "plane" or "rotation" or "depth")
                    {
                        target[property] = before;
                    }
                    else if (double.TryParse(before, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var value))
                    {
                        // Example: "startOffset.dx" = "12.5" puts 12.5 under dx in the startOffset
                        // object.
                        target[property] = value;
                    }
                    else
                    {
                        notRestored.Add(name + " not restored: '" + before + "' is not a number");
                        continue;
                    }

                    used.Add(name);
                }
                else
                {
                    notRestored.Add(name + " not restored: no tool argument puts it back");
                }
            }
        }

        // Each grouped object is attached only when it was created, so absent groups do not appear
        // in the call.
        if (positions != null)
        {
            set["position"] = positions;
        }

        if (startOffsets != null)
        {
            set["startOffset"] = startOffsets;
        }

        if (endOffsets != null)
        {
            set["endOffset"] = endOffsets;
        }

        return (set, used, emptyText, setUda, clearUda, notRestored);
    }

    /// <summary>
    /// Makes the assembly's main part before the run its main part again, or
    /// null when the main part before or after the run was not recorded or did
    /// not change.
    /// </summary>
    internal static UndoAction? MainPartRestore(string assembly, IReadOnlyList<PlanHistoryChange> changes)
    {
        // Both values stay null until the TryGetValue calls fill them.
        string? before = null;
        string? after = null;
        // The first change must carry mainPart and the last mainPartAfter, both non-blank and
        // different when compared case-insensitively; otherwise no call is made.
        if (changes.Count == 0
            || changes[0].Fields?.TryGetValue("mainPart", out before) != true
            || changes[changes.Count - 1].Fields?.TryGetValue("mainPartAfter", out after) != true
            || string.IsNullOrWhiteSpace(before)
            || string.IsNullOrWhiteSpace(after)
            || string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The call names the current main part under mainPart and the earlier main part under
        // parts, with setMain on.
        return new UndoAction("restore", "obdedor_add_to_assembly",
            "make " + before + " the main part of assembly " + assembly + " again (was " + after + ")",
            new List<string> { assembly },
            Args(new JsonObject
            {
                ["mainPart"] = after,
                ["parts"] = Strings(new[] { before! }),
                ["setMain"] = true,
            }));
    }

    /// <summary>
    /// True for weld, bolt, component attribute and attribute-type keys; these never reach
    /// FieldRestore.
    /// </summary>
    private static bool IsToolField(string field)
        => field.StartsWith(WeldPrefix, StringComparison.Ordinal)
            || field.StartsWith(BoltPrefix, StringComparison.Ordinal)
            || field.StartsWith("attr.", StringComparison.Ordinal)
            || field.StartsWith(AttributeTypePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Weld fields straight onto obdedor_modify_welds' object parameters; null when
    /// the object has no weld fields.
    /// </summary>
    internal static (JsonObject Set, List<string> Used, List<string> Skips)? WeldRestore(string id, IReadOnlyDictionary<string, string> fields)
    {
        // Each spec carries its own guid because weld specs from many objects are sent in one
        // array.
        var set = new JsonObject { ["guid"] = id };
        var used = new List<string>();
        var skips = new List<string>();

        // Weld members are read in ordinal order for a stable spec.
        foreach (var field in fields.Where(f => f.Key.StartsWith(WeldPrefix, StringComparison.Ordinal)).OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var member = field.Key.Substring(WeldPrefix.Length);
            // Typed picks the JSON type from the member's set; an unknown member gets a reason
            // instead.
            var node = Typed(member, field.Value, WeldNumbers, WeldFlags, WeldTexts, out var why);
            if (node != null)
            {
                set[member] = node;
                used.Add(member);
            }
            else
            {
                skips.Add("weld " + member + " not restored: " + why);
            }
        }

        // Null only when the object has no weld fields at all; a result with only skips still
        // comes back so the reasons are reported.
        return used.Count == 0 && skips.Count == 0 ? null : (set, used, skips);
    }

    /// <summary>
    /// Bolt fields onto obdedor_modify_bolt_groups' object parameters; null when
    /// the object has no bolt fields. A moved bolt line is put back through
    /// both of its points, the one that did not move taken from the fingerprint.
    /// </summary>
    internal static (JsonObject Set, List<string> Used, List<string> Skips)? BoltRestore(IReadOnlyDictionary<string, string> fields, IReadOnlyDictionary<string, string>? fingerprint)
    {
        // holeSet collects hole members in their own nested object, and pointsEdited the recorded
        // line points before the run.
        var set = new JsonObject();
        var used = new List<string>();
        var skips = new List<string>();
        JsonObject? holeSet = null;
        var pointsEdited = new Dictionary<string, double[]>(StringComparer.Ordinal);

        foreach (var field in fields.Where(f => f.Key.StartsWith(BoltPrefix, StringComparison.Ordinal)).OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var member = field.Key.Substring(BoltPrefix.Length);

            // Line points are held back and written after the loop because both points must be
            // sent together.
            if (member is "firstPoint" or "secondPoint")
            {
                var coordinates = ParseTriple(field.Value);
                if (coordinates != null)
                {
                    pointsEdited[member] = coordinates;
                }
                else
                {
                    skips.Add("bolt " + member + " not restored: '" + field.Value + "' is not a point");
                }

                continue;
            }

            // Hole members are written under a nested "holes" object.
            if (member.StartsWith("holes.", StringComparison.Ordinal))
            {
                var holeField = member.Substring("holes.".Length);

                // Slot sizes are numbers, the hole type and slot rotation names.
                if (holeField is "slotX" or "slotY")
                {
                    // Slot sizes must parse as invariant numbers.
                    var meters = double.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var slot)
                        ? JsonValue.Create(slot) : null;
                    if (meters == null)
                    {
                        skips.Add("bolt " + member + " not restored: '" + field.Value + "' cannot be written back");
                        continue;
                    }

                    holeSet ??= new JsonObject();
                    holeSet[holeField] = meters;
                    used.Add(member);
                    continue;
                }

                // Only the hole type and slot rotation are taken, and only as non-blank text; any
                // other hole member is reported and skipped.
                var holeText = holeField is "type" or "rotateSlots"
                    ? (!string.IsNullOrWhiteSpace(field.Value) ? JsonValue.Create(field.Value) : null)
                    : null;
                if (holeText == null)
                {
                    skips.Add("bolt " + member + " not restored: '" + field.Value + "' cannot be written back");
                    continue;
                }

                holeSet ??= new JsonObject();
                holeSet[holeField] = holeText;
                used.Add(member);
                continue;
            }

            // Remaining bolt members are typed by the bolt number, flag and text sets.
            var node = Typed(member, field.Value, BoltNumbers, BoltFlags, BoltTexts, out var why);
            if (node != null)
            {
                set[member] = node;
                used.Add(member);
            }
            else
            {
                skips.Add("bolt " + member + " not restored: " + why);
            }
        }

        if (holeSet != null)
        {
            set["holes"] = holeSet;
        }

        // Runs only when at least one line point parsed; an unparsable point was already reported
        // above.
        if (pointsEdited.Count > 0)
        {
            // The fingerprint carries the after-run points as "x, y, z" texts
            // separated by ';'.
            var before = fingerprint != null && fingerprint.TryGetValue("points", out var recorded) ? recorded.Split(';') : Array.Empty<string>();
            // A recorded point before the run wins; the other point comes from the fingerprint
            // only when it held exactly two points.
            var first = pointsEdited.TryGetValue("firstPoint", out var writtenFirst)
                ? writtenFirst : before.Length == 2 ? ParseTriple(before[0]) : null;
            var second = pointsEdited.TryGetValue("secondPoint", out var writtenSecond)
                ? writtenSecond : before.Length == 2 ? ParseTriple(before[1]) : null;
            if (first == null || second == null)
            {
                skips.Add("bolt line not restored: the point that did not move was not recorded");
            }
            else
            {
                // Both points are sent as x, y, z objects together with rowsFrom set to "centre".
                set["firstPoint"] = new JsonObject { ["x"] = first[0], ["y"] = first[1], ["z"] = first[2] };
                set["secondPoint"] = new JsonObject { ["x"] = second[0], ["y"] = second[1], ["z"] = second[2] };
                set["rowsFrom"] = "centre";

                // The line counts as one restored item named "line" in the description.
                used.Add("line");
            }
        }

        // As with welds, null means no bolt fields at all.
        return used.Count == 0 && skips.Count == 0 ? null : (set, used, skips);
    }

    /// <summary>
    /// Component attributes for obdedor_modify_component, typed as they were
    /// recorded (text when the type was not); null when the object has no
    /// attribute fields.
    /// </summary>
    internal static (JsonArray Set, List<string> Used, List<string> Skips)? AttributeRestore(IReadOnlyDictionary<string, string> fields)
    {
        // Each entry carries name, type and value for the component tool.
        var set = new JsonArray();
        var used = new List<string>();
        var skips = new List<string>();

        foreach (var field in fields.Where(f => f.Key.StartsWith("attr.", StringComparison.Ordinal)).OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var name = field.Key.Substring("attr.".Length);
            // The declared type comes from "attrType.<name>" when it is int, double or string; any
            // other or missing type falls back to string.
            var recorded = fields.TryGetValue(AttributeTypePrefix + name, out var declared) && declared is "int" or "double" or "string"
                ? declared!
                : "string";

            var kept = field.Value;
            // int allows only a leading sign after trimming, and double accepts the float style;
            // any text passes as a string.
            var valueOk = kept != null && recorded switch
            {
                "int" => int.TryParse(kept.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
                "double" => double.TryParse(kept.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _),
                _ => true,
            };
            // A null value means nothing was stored before, and clearing is not an option for
            // component attributes.
            if (kept == null)
            {
                skips.Add("attribute " + name + " not restored: it had no stored value before the run, and a component attribute cannot be cleared");
                continue;
            }

            if (!valueOk)
            {
                skips.Add("attribute " + name + " not restored: '" + kept + "' is not a " + recorded);
                continue;
            }

            // Strings keep their exact text and numbers are trimmed; for example, " 250 " of type
            // int goes back as "250".
            set.Add(new JsonObject { ["name"] = name, ["type"] = recorded, ["value"] = recorded == "string" ? kept : kept.Trim() });
            used.Add(name);
        }

        // Null only when the object has no attribute fields at all.
        return used.Count == 0 && skips.Count == 0 ? null : (set, used, skips);
    }

    private static JsonNode? Typed(string field, string? before, ISet<string> numbers, ISet<string> flags, ISet<string> texts, out string? why)
    {
        // why stays null whenever a node is returned.
        why = null;
        if (numbers.Contains(field))
        {
            // Numbers use invariant float parsing, so "12.5" passes and "12,5" does not.
            if (double.TryParse(before, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return JsonValue.Create(number);
            }

            why = "'" + before + "' is not a number";
            return null;
        }

        if (flags.Contains(field))
        {
            // Flags accept only the exact lowercase texts "true" and "false".
            if (before == "true" || before == "false")
            {
                return JsonValue.Create(before == "true");
            }

            why = "'" + before + "' is not true or false";
            return null;
        }

        if (texts.Contains(field))
        {
            // A text must be non-empty, except referenceText, which may go back empty.
            if (before != null && (before.Length > 0 || field == "referenceText"))
            {
                return JsonValue.Create(before);
            }

            // A referenceText that was not read is written back as an empty string, not refused.
            if (before == null && field == "referenceText")
            {
                return JsonValue.Create(string.Empty);
            }

            why = "its value before the run was not read";
            return null;
        }

        // A member in none of the three sets has no matching tool parameter.
        why = "no tool argument puts it back";
        return null;
    }

    /// <summary>
    /// Example: "(1, 2.5, -3)" gives [1, 2.5, -3]; "1,2" or a null text gives null.
    /// </summary>
    internal static double[]? ParseTriple(string? text)
    {
        // "x, y, z" exactly, optionally in parentheses; anything else is null.
        var parts = (text ?? string.Empty).Trim('(', ')', ' ').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            return null;
        }

        var coordinates = new double[3];
        for (var i = 0; i < 3; i++)
        {
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out coordinates[i]))
            {
                return null;
            }
        }

        return coordinates;
    }

    /// <summary>
    /// One absolute-target handle edit per point the change moved: a beam's
    /// ends are named, other parts' points go by index. Refused when no points
    /// were recorded, the point count changed, or more points moved than one
    /// call takes.
    /// </summary>
    internal static (JsonArray? Edits, string? Refusal) HandleEdits(PlanHistoryChange change)
    {
        // A null PointsBefore list counts as empty and is refused.
        var before = change.PointsBefore ?? new List<double[]>();
        if (before.Count == 0)
        {
            return (null, "no points were recorded");
        }

        var after = change.PointsAfter;
        // A null PointsAfter means the state after was not recorded, so every recorded point
        // becomes an edit.
        if (after != null && after.Count != before.Count)
        {
            return (null, "the number of points changed");
        }

        var isBeam = string.Equals(change.PartType, "Beam", StringComparison.Ordinal);
        // A Beam needs exactly its two ends, since its edits name start and end.
        if (isBeam && before.Count != 2)
        {
            return (null, "a beam with other than 2 points");
        }

        var edits = new JsonArray();
        for (var i = 0; i < before.Count; i++)
        {
            // A point within tolerance of its after-run place did not move and needs no edit.
            if (after != null && Near(before[i], after[i]))
            {
                continue;
            }

            // The target is the absolute position before the run, not an offset.
            var target = new JsonObject { ["x"] = before[i][0], ["y"] = before[i][1], ["z"] = before[i][2] };
            edits.Add(isBeam
                // A beam has two handles, so the end is named.
                ? (JsonNode)new JsonObject
                {
                    // Index 0 is the start end and index 1 the end end.
                    ["end"] = i == 0 ? "start" : "end",
                    ["moveTo"] = target,
                }
                : new JsonObject
                {
                    ["point"] = new JsonObject { ["index"] = i },
                    ["moveTo"] = target,
                });
        }

        // Example: 25 moved points exceed the 20-edit cap, so the whole change is refused rather
        // than split.
        return edits.Count <= MaxHandleEdits
            ? (edits, null)
            : (null, edits.Count + " points changed, more than the " + MaxHandleEdits + " edits of one call");
    }

    /// <summary>The call that takes a recorded transform back; the caller chunks
    /// the objects to the 500-objects-per-call cap.</summary>
    internal static UndoAction InverseMove(string step, PlanHistoryMove move, List<string> objects)
    {
        // A recorded rotation goes back as the negated angle about the same
        // axis, its centre shifted by the step's translation.
        var args = new JsonObject
        {
            ["guids"] = Strings(objects),
            ["dx"] = -move.Dx,
            ["dy"] = -move.Dy,
            ["dz"] = -move.Dz,
        };

        // The text shows the negated translation with up to three decimals.
        var describe = string.Format(CultureInfo.InvariantCulture,
            "move {0} back by ({1}, {2}, {3})",
            Count(objects.Count, "object"),
            Fmt(-move.Dx),
            Fmt(-move.Dy),
            Fmt(-move.Dz));

        // A rotation is sent only with a three-value centre and axis and an angle above 1e-9
        // degrees; otherwise only the translation is reversed.
        if (move.About != null && move.About.Length == 3
            && move.Axis != null && move.Axis.Length == 3
            && Math.Abs(move.AngleDegrees) > 1e-9)
        {
            // Example: centre (0, 0, 0), dx 100 and 30 degrees give an inverse about (100, 0, 0)
            // by -30 degrees with dx -100.
            args["rotation"] = new JsonObject
            {
                ["about"] = new JsonObject
                {
                    ["x"] = move.About[0] + move.Dx,
                    ["y"] = move.About[1] + move.Dy,
                    ["z"] = move.About[2] + move.Dz,
                },
                ["axis"] = new JsonObject { ["x"] = move.Axis[0], ["y"] = move.Axis[1], ["z"] = move.Axis[2] },
                ["angleDegrees"] = -move.AngleDegrees,
            };
            describe += string.Format(CultureInfo.InvariantCulture, ", turned {0} degrees back", Fmt(-move.AngleDegrees));
        }

        // Every inverse move is a restore through the move tool, and its text names the step.
        return new UndoAction("restore", "obdedor_move_objects", describe + " (step " + step + ")", objects, Args(args));
    }

    /// <summary>Moves with equal translation and equal rotation about the same
    /// centre and axis share one key, so one call restores them all.</summary>
    private static string MoveKey(PlanHistoryMove move)
        => string.Join("|", new[]
        {
            move.Dx, move.Dy, move.Dz, move.AngleDegrees,
            move.About?[0] ?? 0, move.About?[1] ?? 0, move.About?[2] ?? 0,
            move.Axis?[0] ?? 0, move.Axis?[1] ?? 0, move.Axis?[2] ?? 0,
        }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

    /// <summary>Equal points within <see cref="Tolerance"/>.</summary>
    private static bool Near(double[] a, double[] b)
        => a.Length == 3 && b.Length == 3
           && Math.Abs(a[0] - b[0]) <= Tolerance
           && Math.Abs(a[1] - b[1]) <= Tolerance
           && Math.Abs(a[2] - b[2]) <= Tolerance;

    /// <summary>
    /// Copies guids into a JSON array in the given order.
    /// </summary>
    private static JsonArray Strings(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(item);
        }

        return array;
    }

    /// <summary>
    /// Serializing the node tree and parsing it back gives the JsonElement values the action
    /// stores, keyed ordinally by the top-level names.
    /// </summary>
    private static Dictionary<string, JsonElement> Args(JsonObject args)
    {
        using var document = JsonDocument.Parse(args.ToJsonString());
        // JsonElement views the document's own buffer, so each value is cloned
        // before the document is disposed.
        return document.RootElement.EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Example: 1 gives "1 object", and 0 or 2 give "0 objects" and "2 objects".
    /// </summary>
    private static string Count(int n, string noun)
        => n.ToString(CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? string.Empty : "s");

    /// <summary>
    /// Up to three decimals with trailing zeros dropped; for example, -12.34567 gives "-12.346" and
    /// 5 gives "5".
    /// </summary>
    private static string Fmt(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps drift messages short: a null shows as "(none)", and over 60 characters becomes the
    /// first 57 plus "...", 60 in all.
    /// </summary>
    private static string Cut(string? text)
    {
        if (text == null)
        {
            return "(none)";
        }

        return text.Length > 60 ? text.Substring(0, 57) + "..." : text;
    }

    /// <summary>Recorded text fields and the obdedor_modify_parts arguments that take them.</summary>
    private static readonly IReadOnlyDictionary<string, string> TextParameters = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["profile"] = "profile",
        ["material"] = "material",
        ["class"] = "partClass",
        ["name"] = "name",
        ["finish"] = "finish",
    };

    /// <summary>The text fields whose empty value obdedor_set_object_properties
    /// puts back, under its own property names.</summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyTextPaths = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["class"] = "Class",
        ["name"] = "Name",
        ["finish"] = "Finish",
    };

    // obdedor_modify_welds' own parameter names.
    private static readonly HashSet<string> WeldNumbers = new(StringComparer.Ordinal) { "sizeAbove", "sizeBelow", "angleAbove", "angleBelow" };
    /// <summary>
    /// Weld members that are true or false flags.
    /// </summary>
    private static readonly HashSet<string> WeldFlags = new(StringComparer.Ordinal) { "shopWeld", "aroundWeld" };
    /// <summary>
    /// Weld members passed back as text; referenceText alone may be empty.
    /// </summary>
    private static readonly HashSet<string> WeldTexts = new(StringComparer.Ordinal) { "typeAbove", "typeBelow", "position", "referenceText" };

    // obdedor_modify_bolt_groups' own parameter names.
    private static readonly HashSet<string> BoltNumbers = new(StringComparer.Ordinal) { "boltSize", "tolerance", "cutLength", "extraLength" };
    /// <summary>
    /// Bolt members that are true or false flags, one per bolt part.
    /// </summary>
    private static readonly HashSet<string> BoltFlags = new(StringComparer.Ordinal) { "threadInMaterial", "bolt", "washer1", "washer2", "washer3", "nut1", "nut2" };
    /// <summary>
    /// Bolt members passed back as text, the spacings included.
    /// </summary>
    private static readonly HashSet<string> BoltTexts = new(StringComparer.Ordinal) { "boltStandard", "boltType", "spacingX", "spacingY" };
}
