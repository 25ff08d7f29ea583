/*
 * Applies one requested set of property changes to a list of model objects given by GUID, in
 * batches, and returns one result row per object. For each part, the Track helpers compare current
 * and wanted values and record a FieldChangeDto together with a deferred setter. The setters run
 * only after every field has been compared; then Modify is called, UDAs are written, and ReadBack
 * re-selects the part to check what the model really holds. Assemblies are routed to
 * ModifyAssemblyNumbering, which handles only their numbering series, and a dry run stops after
 * the comparison. After the loop come the attached-contact verification, the optional commit, the
 * summary and the paging of rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaModel = Tekla.Structures.Model.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Holds no state between calls: each method works only on the model and the lists passed in,
    /// and NumericTolerance is the only shared value.
    /// </summary>
    public static class PartModifyOperations
    {
        // Numeric values that differ by no more than this are treated as equal, so a read-back that differs only by rounding is not
        // reported as a mismatch.
        private const double NumericTolerance = 1e-06;

        /// <summary>
        /// Walks the GUIDs from batch.Start until batch.ShouldStop says to stop. The index i lives
        /// outside the loop so that guidList.Count - i, the rows not reached, can be reported and
        /// the batch resumed. succeeded counts rows whose Success is true, and anyModified records
        /// whether any object was actually written, which gates the commit.
        /// </summary>
        public static ModifyPartsResultDto ModifyParts(TeklaModel model, List<string> guids, PartPropertyChanges wanted, IReadOnlyList<UdaWriteRequest> udaRequests, bool allowUndefined, UdaCatalog udaCatalog,
            bool dryRun, bool commit, string commitMessage, ILogger logger)
        {
            // BeginBulk receives the tool name, the GUIDs, the verb and strings describing the
            // request (changes, UDA mode, dry/run and each UDA request). It returns the GUID list
            // to walk and the batch that decides where to start and stop.
            var (guidList, batch) = ModelEditOperations.BeginBulk(model, "obdedor_modify_parts", guids, "modify", new[] { wanted.ToString(), allowUndefined ? "undefined" : "catalog", dryRun ? "dry" : "run" }.Concat(udaRequests?.Select(r => r.ToString()) ?? System.Array.Empty<string>()));
            // Only a real run is refused while a macro runs; a dry run writes nothing on the paths
            // below.
            if (!dryRun) MacroGuard.ThrowIfMacroRunning();

            // The UDA plan is built once for the whole list, not per part.
            UdaWritePlan plan = null;
            if (udaRequests != null && udaRequests.Count > 0)
            {
                // A plain ArgumentException from planning is rethrown as a
                // ModelEditValidationException, so a bad UDA request fails the whole call before
                // any object is touched; an exception that is already a validation error passes
                // through unchanged.
                try { plan = PropertyExtOperations.PlanUdaWrites(model, udaRequests, allowUndefined, udaCatalog, logger); }
                catch (ArgumentException ex) when (ex is not ModelEditValidationException) { throw new ModelEditValidationException(ex.Message); }
            }

            var results = new List<ModifyPartResultDto>();
            var succeeded = 0;
            // Created only for a real run; in a dry run it is null, so Before, MarkEdited and
            // Finish are skipped.
            var reader = dryRun ? null : new AttachedContactReader(model, logger);
            var anyModified = false;
            // Maps each row's GUID to its model id for WithIds. Keys ignore case, and a repeated
            // GUID simply overwrites its earlier entry.
            var ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var i = batch.Start;
            for (; i < guidList.Count; i++)
            {
                if (batch.ShouldStop(i, "parts")) break;
                var guid = guidList[i];
                var obj = ModelEditOperations.Resolve(model, guid, out var reason);
                // An unresolved GUID gives a failed row with the resolver's reason, no type name
                // and no changes.
                if (obj == null) { results.Add(new ModifyPartResultDto(guid, false, reason, null, System.Array.Empty<FieldChangeDto>())); continue; }
                (guid, var id) = ModelEditOperations.RowIds(obj, guid);
                ids[guid] = id;
                var typeName = obj.GetType().Name;
                // Applied is true only once assembly.Modify has succeeded, so assembly rows feed
                // anyModified and the commit just like parts.
                if (obj is Tekla.Structures.Model.Assembly asm)
                {
                    var (result, applied) = ModifyAssemblyNumbering(model, guid, asm, wanted, plan != null, dryRun, logger);
                    results.Add(result); succeeded += result.Success ? 1 : 0; anyModified |= applied;
                    continue;
                }
                if (obj is not Tekla.Structures.Model.Part part) { results.Add(new ModifyPartResultDto(guid, false, $"Object is a {typeName}, not a part or an assembly; only parts (and the numbering series of an assembly) can be modified by this tool.", typeName, System.Array.Empty<FieldChangeDto>())); continue; }
                // A profile or material change on a part that has no Profile or Material object
                // fails the row before any field is tracked.
                if ((wanted.Profile != null && part.Profile == null) || (wanted.Material != null && part.Material == null))
                {
                    results.Add(new ModifyPartResultDto(guid, false, "Part has no Profile/Material object to update.", typeName, System.Array.Empty<FieldChangeDto>())); continue;
                }

                try
                {
                    // changes and applies grow together; no setter runs until the full set of
                    // differences is known.
                    var changes = new List<FieldChangeDto>();
                    var applies = new List<Action>();

                    // A null wanted value means the field was not requested, and an ordinally
                    // equal value adds nothing.
                    Track("profile", part.Profile?.ProfileString, wanted.Profile, v => part.Profile.ProfileString = v, changes, applies);
                    Track("material", part.Material?.MaterialString, wanted.Material, v => part.Material.MaterialString = v, changes, applies);
                    Track("class", part.Class, wanted.PartClass, v => part.Class = v, changes, applies);
                    Track("name", part.Name, wanted.Name, v => part.Name = v, changes, applies);
                    Track("finish", part.Finish, wanted.Finish, v => part.Finish = v, changes, applies);
                    if (wanted.Numbering is { } numbering) PropertyExtOperations.TrackPartNumbering(part, numbering, changes, applies);
                    if (wanted.Position is { } position) TrackPosition(part, position, changes, applies);
                    // This check sits after the other Track calls, but rejecting a non-beam row is
                    // still harmless because none of the collected setters has run yet.
                    if (wanted.StartOffset != null || wanted.EndOffset != null)
                    {
                        if (part is not Tekla.Structures.Model.Beam beam)
                        {
                            results.Add(new ModifyPartResultDto(guid, false, $"startOffset/endOffset apply only to beams and columns; this is a {typeName} (use obdedor_modify_part_handles to move its points). Nothing was changed.", typeName, System.Array.Empty<FieldChangeDto>()));
                            continue;
                        }
                        TrackOffset(beam, "startOffset", wanted.StartOffset, b => b.StartPointOffset, (b, o) => b.StartPointOffset = o, changes, applies);
                        TrackOffset(beam, "endOffset", wanted.EndOffset, b => b.EndPointOffset, (b, o) => b.EndPointOffset = o, changes, applies);
                    }
                    // Counts only the non-UDA changes; when it is zero, Modify is skipped and just
                    // the UDAs are written.
                    var planeCount = changes.Count;
                    var udaProps = new List<PropertyExtValidation.ParsedUdaProperty>();
                    var udaTypes = new Dictionary<string, string>(StringComparer.Ordinal);
                    if (plan != null)
                    {
                        foreach (var p in plan.Properties)
                        {
                            // The current UDA is read with the planned type, then compared against
                            // the intended value in the same text notation. For a double, a read
                            // "2.5" and an intended 2.5 match and the UDA is skipped. A UDA that
                            // is not set (null) is always a change, shown as "(not set)".
                            var current = ReadUda(part, p.Name, p.Type);
                            var intended = UdaText(p);
                            if (current != null && SameValue(p.Type == "double", current, intended)) continue;   // already the value
                            var field = "uda." + p.Name;
                            udaTypes[field] = p.Type;
                            udaProps.Add(p);
                            changes.Add(new FieldChangeDto(field, current ?? "(not set)", intended, null));
                        }
                    }
                    // A row with no differences counts as a success without any write.
                    if (changes.Count == 0) { succeeded++; results.Add(new ModifyPartResultDto(guid, true, "Already has the requested values; nothing to change.", typeName, changes)); continue; }
                    // A dry run reports the planned changes as a success and applies nothing.
                    if (dryRun) { succeeded++; results.Add(new ModifyPartResultDto(guid, true, "DRY RUN: would modify.", typeName, changes)); continue; }

                    var modified = true;
                    if (planeCount > 0)   // nothing to set when only UDAs were requested
                    {
                        // The objects attached to the part are read before Modify, while the attachments still exist, so they can be
                        // checked once the edit has gone through.
                        if (reader != null)
                        {
                            // EditKind looks at the changed field names; null means no contact
                            // check is needed. "whole" passes no handles, and any other kind
                            // passes the beam end handles that the requested offsets move.
                            var editKind = AttachedContactCheck.EditKind(changes.Select(c => c.Field));
                            if (editKind != null) reader.Before(part, editKind == "whole" ? null : EndHandles(part, wanted));
                        }
                        // Setters run in the order they were tracked, then a single Modify commits
                        // them all to the part; the edit is marked for the contact check only when
                        // Modify succeeds.
                        foreach (var apply in applies) apply();
                        modified = part.Modify();
                        if (modified) reader?.MarkEdited(part.Identifier.ID);
                    }
                    if (!modified)
                    {
                        logger.LogWarning("modify part guid={Guid} failed: Modify returned false.", guid);
                        // UDAs are never written after a rejected Modify, because the write loop
                        // below is reached only on success.
                        results.Add(new ModifyPartResultDto(guid, false, "Tekla rejected the modification (Modify returned false)." + (udaProps.Count > 0 ? " The UDAs were not written." : string.Empty), typeName, changes)); continue;
                    }

                    var unset = new List<string>();
                    foreach (var p in udaProps)
                    {
                        // SetUserProperty is called with the parsed value of the planned type; an
                        // unknown type counts as not written.
                        var written = p.Type switch { "string" => part.SetUserProperty(p.Name, p.StringValue), "int" => part.SetUserProperty(p.Name, p.IntValue.Value), "double" => part.SetUserProperty(p.Name, p.DoubleValue.Value), _ => false };
                        if (!written) unset.Add(p.Name);
                    }
                    // Set even when some UDA writes were refused, because the part itself has been
                    // modified.
                    anyModified = true;
                    logger.LogInformation("MUTATION modify part guid={Guid} type={Type} changes={Changes}.", guid, typeName, string.Join("; ", changes.Select(c => $"{c.Field}: '{c.Before}' -> '{c.After}'")));

                    // Read the values back from the model. Reporting what was intended as done is the silent failure this tool must not have.
                    (changes, var mismatches, var strictMismatch, var readBackError) = ReadBack(model, part, changes, udaTypes);
                    var message = "Modified.";
                    if (changes.Any(c => c.Field is "profile" or "material")) message += " Profile and/or material was changed; the new name is not checked against the catalog, verify with a property read or obdedor_check_catalog if unsure (obdedor_find_profiles finds a profile's real name by family and size).";
                    if (unset.Count > 0) message += $" Tekla rejected SetUserProperty for: {string.Join(", ", unset)}.";
                    if (readBackError != null) message += " " + readBackError;
                    if (mismatches.Count > 0) message += $" READ-BACK DIFFERS from what was set: {string.Join("; ", mismatches)}.";
                    // A row succeeds only if every UDA write was accepted and no strict field
                    // mismatched. A mismatch on profile, material, class, name or finish is
                    // reported but leaves the row successful.
                    var ok = unset.Count == 0 && !strictMismatch;
                    if (ok) succeeded++;
                    results.Add(new ModifyPartResultDto(guid, ok, message, typeName, changes));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "modify part guid={Guid} threw.", guid);
                    // The row reports no changes, whatever setters may have run before the
                    // exception.
                    results.Add(new ModifyPartResultDto(guid, false, $"Modify threw: {ex.Message}", typeName, System.Array.Empty<FieldChangeDto>()));
                }
            }

            // Finishes the contact check once every row has been processed.
            var verification = reader?.Finish();
            // Commits only as CommitIfRequested decides from dryRun, commit and anyModified; a
            // failure comes back in commitError rather than as an exception.
            var committed = ModelEditOperations.CommitIfRequested(model, dryRun, commit, anyModified, commitMessage, "modify_parts", logger, out var commitError);
            var rowData = PropertyExtOperations.WithIds(results, ids, r => r.Guid, (r, id) => r with { Id = id });
            // The processed count starts at batch.Start, and guidList.Count - i gives the rows
            // left for a later batch.
            var summary = ModelEditValidation.Summarize(guidList.Count - batch.Start, succeeded, dryRun, commit, committed, anyModified, commitError, guidList.Count - i);
            // Resolved UDAs and plan notes are attached only when non-empty; otherwise they are
            // null.
            var answer = new ModifyPartsResultDto(summary, rowData, plan?.Resolved is { Count: > 0 } ? plan.Resolved : null, plan?.Notes is { Count: > 0 } ? plan.Notes : null) { Batch = batch.Finish(i, succeeded, results.Count - succeeded, "part(s)", dryRun), Verification = verification };
            // An unfinished batch adds its own message, and the verification adds its sentence,
            // after the edit message.
            answer = answer with { Message = EditMessages.Modify(answer) + (answer.Batch is { Complete: false } b ? $" {b.Message}" : string.Empty) + AttachedContactCheck.Sentence(verification) };
            // Cut pages the rows for the answer, using Success as the predicate, and reports how
            // many rows were left out of the listing.
            var (page, rowsNotListed) = BulkAnswer.Cut("obdedor_modify_parts", answer, rowData, r => r.Success);
            return answer with { Results = page, RowsNotListed = rowsNotListed };
        }

        // Modifies what an assembly is: its numbering series. Each row reports exactly what it did, like a part does, so a caller reading the result
        // of a mixed list can tell which entries were assemblies. partPrefix/partStartNumber do not apply to an assembly: they are ignored with a
        // note, and a request that holds nothing else is reported as not applicable.
        private static (ModifyPartResultDto Result, bool Applied) ModifyAssemblyNumbering(TeklaModel model, string guid, Tekla.Structures.Model.Assembly assembly, PartPropertyChanges wanted, bool hasUdas,
            bool dryRun, ILogger logger)
        {
            // Any part-only field or any UDA makes the whole assembly row fail with nothing
            // written; UDAs are set through another tool.
            var numbering = wanted.Numbering;
            if (hasUdas || wanted.Profile != null || wanted.Material != null || wanted.PartClass != null || wanted.Name != null || wanted.Finish != null || wanted.Position != null || wanted.StartOffset != null || wanted.EndOffset != null)
                return (new ModifyPartResultDto(guid, false, "Object is an assembly, not a part; give its parts (obdedor_get_assembly lists them), or obdedor_get_objects typeName PART. Only assemblyPrefix/assemblyStartNumber apply to an assembly (UDAs: obdedor_set_user_properties). Nothing was changed.", "Assembly", System.Array.Empty<FieldChangeDto>()), false);
            // A numbering request that holds only part prefix/start number is reported as not
            // applicable, not as a change.
            if (numbering == null || (numbering.AssemblyPrefix == null && numbering.AssemblyStartNumber == null))
                return (new ModifyPartResultDto(guid, false, "Not applicable: partPrefix/partStartNumber apply to parts only, and this object is an assembly. Nothing was changed; pass assemblyPrefix/assemblyStartNumber to renumber the assembly.", "Assembly", System.Array.Empty<FieldChangeDto>()), false);
            // Ignored part-numbering fields only add a note to every outcome message below.
            var note = numbering.PartPrefix != null || numbering.PartStartNumber != null ? " partPrefix/partStartNumber do not apply to assemblies and were ignored for this object." : string.Empty;
            try
            {
                var changes = new List<FieldChangeDto>();
                var applies = new List<Action>();
                // TrackString and TrackInt add a change and a deferred setter only when the wanted
                // value differs.
                PropertyExtOperations.TrackString(changes, applies, "assemblyPrefix", assembly.AssemblyNumber.Prefix, numbering.AssemblyPrefix, v => assembly.AssemblyNumber.Prefix = v);
                PropertyExtOperations.TrackInt(changes, applies, "assemblyStartNumber", assembly.AssemblyNumber.StartNumber, numbering.AssemblyStartNumber, v => assembly.AssemblyNumber.StartNumber = v);
                // Neither the no-change row nor the dry-run row counts as applied, so neither
                // triggers a commit.
                if (changes.Count == 0) return (new ModifyPartResultDto(guid, true, "Already has the requested values; nothing to change." + note, "Assembly", changes), false);
                if (dryRun) return (new ModifyPartResultDto(guid, true, "DRY RUN: would modify." + note, "Assembly", changes), false);
                foreach (var apply in applies) apply();
                if (!assembly.Modify())
                {
                    logger.LogWarning("modify assembly numbering guid={Guid} failed: Modify returned false.", guid);
                    return (new ModifyPartResultDto(guid, false, "Tekla rejected the modification (Modify returned false)." + note, "Assembly", changes), false);
                }
                logger.LogInformation("MUTATION modify assembly numbering guid={Guid} changes={Changes}.", guid, string.Join("; ", changes.Select(c => $"{c.Field}: '{c.Before}' -> '{c.After}'")));
                // Read back from the model, the same way a part is, because reporting what was intended as done is the failure this tool is told never to have.
                if (model.SelectModelObject(assembly.Identifier) is Tekla.Structures.Model.Assembly fresh)
                {
                    // Read-back values are formatted as text, the start number in invariant
                    // culture (5 becomes "5"), so they compare ordinally against each change's
                    // After.
                    var readBack = changes.Select(c => c with { ReadBack = c.Field == "assemblyPrefix" ? fresh.AssemblyNumber.Prefix : fresh.AssemblyNumber.StartNumber.ToString(CultureInfo.InvariantCulture) }).ToList();
                    var mismatches = readBack.Where(c => !string.Equals(c.ReadBack, c.After, StringComparison.Ordinal)).Select(c => $"{c.Field}: set '{c.After}', read '{c.ReadBack}'").ToList();
                    // Both outcomes return Applied true, because Modify already went through; only
                    // the row's Success reflects a mismatch.
                    return mismatches.Count == 0
                        ? (new ModifyPartResultDto(guid, true, "Modified." + note, "Assembly", readBack), true)
                        : (new ModifyPartResultDto(guid, false, "Modified. READ-BACK DIFFERS from what was set: " + string.Join("; ", mismatches) + "." + note, "Assembly", readBack), true);
                }
                // When the assembly cannot be re-selected, the row still succeeds, with the
                // recorded changes and a note instead of a read-back.
                return (new ModifyPartResultDto(guid, true, "Modified. The assembly could not be re-selected for the read-back." + note, "Assembly", changes), true);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "modify assembly numbering guid={Guid} threw.", guid);
                return (new ModifyPartResultDto(guid, false, $"Modify threw: {ex.Message}", "Assembly", System.Array.Empty<FieldChangeDto>()), false);
            }
        }

        // The end handles that an offset edit moves. Only a beam or a column has endpoints; any other part gets none.
        private static List<AttachedContactCheck.Handle> EndHandles(Tekla.Structures.Model.Part part, PartPropertyChanges wanted)
        {
            // Each handle pairs an end point with its current offset and the patch; a missing
            // side's patch adds no handle.
            var handles = new List<AttachedContactCheck.Handle>();
            if (part is not Tekla.Structures.Model.Beam beam) return handles;
            void add(Point end, Tekla.Structures.Model.Offset current, OffsetPatch patch)
            {
                // A missing current offset counts as zero on all three axes.
                if (patch != null) handles.Add(AttachedContactCheck.OffsetHandle(SolidProbe.ToVec3(end), current?.Dx ?? 0, current?.Dy ?? 0, current?.Dz ?? 0, patch.Dx, patch.Dy, patch.Dz));
            }
            add(beam.StartPoint, beam.StartPointOffset, wanted.StartOffset);
            add(beam.EndPoint, beam.EndPointOffset, wanted.EndOffset);
            return handles;
        }

        /// <summary>
        /// Plans edits to the part's position plane, rotation and depth, and their offsets. Enum
        /// values compare case-insensitively, and offsets compare within NumericTolerance.
        /// </summary>
        private static void TrackPosition(Tekla.Structures.Model.Part part, PositionPatch patch, List<FieldChangeDto> changes, List<Action> applies)
        {
            var current = part.Position;
            // A part with no Position object tracks nothing, even if position changes were
            // requested.
            if (current == null) return;
            // The edits are collected first and applied together to the part's position as it is when the change is made.
            var edits = new List<Action<Tekla.Structures.Model.Position>>();
            void planEnum(string field, string before, string after, Action<string> record)
            {
                // An absent or equal (ignoring case) enum value records nothing; otherwise the
                // change and its edit are recorded.
                if (after == null || string.Equals(before, after, StringComparison.OrdinalIgnoreCase)) return;
                changes.Add(new FieldChangeDto(field, before, after, null));
                record(after);
            }
            void planOffset(string field, double before, double? after, Action<double> record)
            {
                // For example, a before of 10 and a wanted 10.0000005 differ by 5e-7, which is
                // within tolerance, so no change is recorded.
                if (!after.HasValue || Math.Abs(before - after.Value) <= NumericTolerance) return;
                changes.Add(new FieldChangeDto(field, Format(before), Format(after.Value), null));
                record(after.Value);
            }
            planEnum("position.plane", current.Plane.ToString(), patch.Plane, v => edits.Add(p => p.Plane = (Tekla.Structures.Model.Position.PlaneEnum)Enum.Parse(typeof(Tekla.Structures.Model.Position.PlaneEnum), v)));
            planOffset("position.planeOffset", current.PlaneOffset, patch.PlaneOffset, v => edits.Add(p => p.PlaneOffset = v));
            planEnum("position.rotation", current.Rotation.ToString(), patch.Rotation, v => edits.Add(p => p.Rotation = (Tekla.Structures.Model.Position.RotationEnum)Enum.Parse(typeof(Tekla.Structures.Model.Position.RotationEnum), v)));
            planOffset("position.rotationOffset", current.RotationOffset, patch.RotationOffset, v => edits.Add(p => p.RotationOffset = v));
            planEnum("position.depth", current.Depth.ToString(), patch.Depth, v => edits.Add(p => p.Depth = (Tekla.Structures.Model.Position.DepthEnum)Enum.Parse(typeof(Tekla.Structures.Model.Position.DepthEnum), v)));
            planOffset("position.depthOffset", current.DepthOffset, patch.DepthOffset, v => edits.Add(p => p.DepthOffset = v));
            // No applier is added when nothing differs, so a position request that matches the
            // part keeps planeCount unchanged.
            if (edits.Count == 0) return;
            applies.Add(() =>
            {
                // The position is fetched again when the applier runs, then every edit is applied
                // to it and it is assigned back to the part.
                var position = part.Position;
                foreach (var edit in edits) edit(position);
                part.Position = position;
            });
        }

        // One start or end offset, component by component. A component left unsupplied keeps its current value, the same way single-property
        // modify treats an absent property; a row whose every component already equals its wanted value adds no change at all.
        private static void TrackOffset(Tekla.Structures.Model.Beam beam, string field, OffsetPatch patch, Func<Tekla.Structures.Model.Beam, Tekla.Structures.Model.Offset> get,
            Action<Tekla.Structures.Model.Beam, Tekla.Structures.Model.Offset> set, List<FieldChangeDto> changes, List<Action> applies)
        {
            // A null patch means this end was not requested.
            if (patch == null) return;
            var current = get(beam);
            var anyChange = false;
            // Each component is compared separately, with a missing current offset read as zero.
            // For example, current (0, 50, 0) and patch (null, 50, 20) record only dz "0" -> "20".
            foreach (var (component, before, wanted) in new[] { ("dx", current?.Dx ?? 0, patch.Dx), ("dy", current?.Dy ?? 0, patch.Dy), ("dz", current?.Dz ?? 0, patch.Dz) })
            {
                if (wanted == null || Math.Abs(before - wanted.Value) <= NumericTolerance) continue;
                changes.Add(new FieldChangeDto($"{field}.{component}", Format(before), Format(wanted.Value), null));
                anyChange = true;
            }
            // One applier per end; ApplyOffset merges the patch into the offset read at apply
            // time.
            if (anyChange) applies.Add(() => set(beam, PartFactory.ApplyOffset(get(beam), patch)));
        }

        /// <summary>
        /// Re-selects the part from the model and reads each changed field back as text, recording
        /// every difference in a mismatch list and flagging whether any strict field differs.
        /// </summary>
        private static (List<FieldChangeDto> ReadBack, List<string> Mismatches, bool StrictMismatch, string Error) ReadBack(TeklaModel model, Tekla.Structures.Model.Part original,
            List<FieldChangeDto> changes, IReadOnlyDictionary<string, string> udaTypes)
        {
            Tekla.Structures.Model.Part part;
            try { part = model.SelectModelObject(original.Identifier) as Tekla.Structures.Model.Part; }
            catch (Exception ex) { return (changes, new List<string>(), false, $"The part could not be re-selected for the read-back ({ex.Message})."); }
            // When re-selection fails, the original changes come back with no mismatches and an
            // error note, so the row's success is not affected.
            if (part == null) return (changes, new List<string>(), false, "The part could not be re-selected for the read-back.");

            var readBack = new List<FieldChangeDto>(changes.Count);
            var mismatches = new List<string>();
            var strictMismatch = false;
            foreach (var change in changes)
            {
                string actual;
                try { actual = ReadField(part, change.Field, udaTypes); }
                catch (Exception ex)
                {
                    actual = null;
                    // A field that throws on reading counts as a mismatch, and as strict if the
                    // field is strict.
                    mismatches.Add($"{change.Field} could not be read back ({ex.Message})");
                    strictMismatch |= IsStrict(change.Field);
                    readBack.Add(change with { ReadBack = "(unreadable)" });
                    continue;
                }
                // Numeric comparison applies to fields ending in "Offset" (such as
                // position.planeOffset), fields containing "Offset." (such as startOffset.dx), and
                // double UDAs.
                var numeric = change.Field.EndsWith("Offset", StringComparison.Ordinal) || change.Field.Contains("Offset.") || (udaTypes.TryGetValue(change.Field, out var t) && t == "double");
                // An unreadable or unknown field (null) or a change with no After always counts as
                // a mismatch.
                if (actual == null || change.After == null || !SameValue(numeric, actual, change.After))
                {
                    mismatches.Add($"{change.Field}: set '{change.After}', read '{actual ?? "(not set)"}'");
                    strictMismatch |= IsStrict(change.Field);
                }
                readBack.Add(change with { ReadBack = actual ?? "(not set)" });
            }
            return (readBack, mismatches, strictMismatch, null);
        }

        // Whether a mismatch on this field should turn the row's Success off; a mismatch on any other field is only reported.
        private static bool IsStrict(string field)
        {
            // Every UDA, position and beam-offset field is strict.
            if (field.StartsWith("uda.", StringComparison.Ordinal) || field.StartsWith("position.", StringComparison.Ordinal) || field.StartsWith("startOffset.", StringComparison.Ordinal) || field.StartsWith("endOffset.", StringComparison.Ordinal))
                return true;
            return field is "partPrefix" or "partStartNumber" or "assemblyPrefix" or "assemblyStartNumber";
        }

        /// <summary>
        /// Returns each field as text in the same notation that was tracked, so ReadBack can
        /// compare it with After. Beam offsets on a non-beam read as "0", and an unknown field name
        /// returns null.
        /// </summary>
        internal static string ReadField(Tekla.Structures.Model.Part part, string field, IReadOnlyDictionary<string, string> udaTypes) => field switch
        {
            "profile" => part.Profile?.ProfileString,
            "material" => part.Material?.MaterialString,
            "class" => part.Class,
            "name" => part.Name,
            "finish" => part.Finish,
            "partPrefix" => part.PartNumber.Prefix,
            "partStartNumber" => part.PartNumber.StartNumber.ToString(CultureInfo.InvariantCulture),
            "assemblyPrefix" => part.AssemblyNumber.Prefix,
            "assemblyStartNumber" => part.AssemblyNumber.StartNumber.ToString(CultureInfo.InvariantCulture),
            "position.plane" => part.Position.Plane.ToString(),
            "position.planeOffset" => Format(part.Position.PlaneOffset),
            "position.rotation" => part.Position.Rotation.ToString(),
            "position.rotationOffset" => Format(part.Position.RotationOffset),
            "position.depth" => part.Position.Depth.ToString(),
            "position.depthOffset" => Format(part.Position.DepthOffset),
            "startOffset.dx" => Format((part as Tekla.Structures.Model.Beam)?.StartPointOffset?.Dx ?? 0),
            "startOffset.dy" => Format((part as Tekla.Structures.Model.Beam)?.StartPointOffset?.Dy ?? 0),
            "startOffset.dz" => Format((part as Tekla.Structures.Model.Beam)?.StartPointOffset?.Dz ?? 0),
            "endOffset.dx" => Format((part as Tekla.Structures.Model.Beam)?.EndPointOffset?.Dx ?? 0),
            "endOffset.dy" => Format((part as Tekla.Structures.Model.Beam)?.EndPointOffset?.Dy ?? 0),
            "endOffset.dz" => Format((part as Tekla.Structures.Model.Beam)?.EndPointOffset?.Dz ?? 0),
            _ when field.StartsWith("uda.", StringComparison.Ordinal) && udaTypes.TryGetValue(field, out var type) => ReadUda(part, field.Substring(4), type),
            _ => null
        };

        /// <summary>
        /// Returns null when the UDA is not set on the object or when the type is not string, int
        /// or double.
        /// </summary>
        internal static string ReadUda(Tekla.Structures.Model.ModelObject obj, string name, string type) => type switch
        {
            "string" => GetString(obj, name, out var s) ? s : null,
            "int" => GetInt(obj, name, out var i) ? i.ToString(CultureInfo.InvariantCulture) : null,
            "double" => GetDouble(obj, name, out var d) ? Format(d) : null,
            _ => null
        };

        // What a row of this UDA carries, in the same notation the read-back uses, so a re-modify that changes nothing can be skipped rather
        // than logged as a change.
        internal static string UdaText(PropertyExtValidation.ParsedUdaProperty p) => p.Type switch { "int" => p.IntValue.Value.ToString(CultureInfo.InvariantCulture), "double" => Format(p.DoubleValue.Value), _ => p.StringValue ?? string.Empty };

        /// <summary>
        /// Each helper gives the out value a default first and returns whether the property was
        /// found.
        /// </summary>
        private static bool GetString(Tekla.Structures.Model.ModelObject obj, string name, out string value) { value = string.Empty; return obj.GetUserProperty(name, ref value); }
        private static bool GetInt(Tekla.Structures.Model.ModelObject obj, string name, out int value) { value = 0; return obj.GetUserProperty(name, ref value); }
        private static bool GetDouble(Tekla.Structures.Model.ModelObject obj, string name, out double value) { value = 0; return obj.GetUserProperty(name, ref value); }

        /// <summary>
        /// Compares two values as text, or as numbers within NumericTolerance when asked. For
        /// example, "1.5" and "1.50" match numerically but would differ as plain text; if either
        /// fails to parse, the ordinal text comparison decides.
        /// </summary>
        private static bool SameValue(bool numeric, string a, string b)
        {
            if (numeric && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var da) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var db))
                return Math.Abs(da - db) <= NumericTolerance;
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// Writes at most six decimals in invariant culture and drops trailing zeros: 12.30 gives
        /// "12.3", and 0.0000001 gives "0".
        /// </summary>
        private static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

        // Only if the value differs from the current one, records the change for the result and the action that makes it.
        private static void Track(string field, string before, string after, Action<string> apply, List<FieldChangeDto> changes, List<Action> applies)
        {
            // The comparison is ordinal and case-sensitive, so a change of case alone is recorded
            // and applied.
            if (after == null || string.Equals(before, after, StringComparison.Ordinal)) return;
            changes.Add(new FieldChangeDto(field, before, after, null));
            applies.Add(() => apply(after));
        }
    }
}
