/*
 * Adds surface treatments to the flat faces of model parts, and lists the treatments a part
 * already carries. Add runs inside GlobalPlane.Run and takes its part list and batch window from
 * ModelEditOperations.BeginBulk. It hands each resolved part to One, which reads the solid's face
 * loops and lets SurfaceTreatmentPlanner pick faces by part kind. One then drops faces that
 * already carry the same treatment and inserts one SurfaceTreatment per remaining face through
 * Build. Every part shares one profile dictionary, which NoteFactor fills so that each profile's
 * section factor is measured at most once per call. After the loop, Add commits if asked, builds
 * the summary and trims the listed rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// The <c>add_surface_treatment</c> tool's job: put a treatment on the flat
/// faces of a part's solid, skipping the faces that already carry the same
/// treatment, and report the section factor of each profile met.
/// </summary>
internal static class SurfaceTreatmentOperations
{
    /// <summary>
    /// The depth every treatment made here is given.
    /// </summary>
    internal const Position.DepthEnum OutwardDepth = Position.DepthEnum.FRONT;

    /// <summary>
    /// True for every exception except <see cref="OutOfMemoryException"/>.
    /// </summary>
    private static bool IsOrdinary(Exception ex)
    {
        // Used as the filter on every catch below, so an OutOfMemoryException propagates instead
        // of becoming a part's failure message.
        return ex is not OutOfMemoryException;
    }

    /// <summary>
    /// Adds the treatment described by <paramref name="spec"/> to each part in
    /// <paramref name="guids"/>, in batches, optionally as a dry run and with a commit.
    /// </summary>
    public static SurfaceTreatmentResultDto Add(
        Model model,
        List<string> guids,
        SurfaceTreatmentPlanner.Spec spec,
        bool dryRun,
        bool commit,
        string? commitMessage,
        ILogger logger)
    {
        // The whole operation is a delegate passed to GlobalPlane.Run, and the delegate's return
        // value is what Add returns.
        return GlobalPlane.Run(model, delegate
        {
        (List<string> part, var batch) = ModelEditOperations.BeginBulk(
            model, "obdedor_add_surface_treatment", guids, "add a surface treatment to",
            spec.KeyParts().Concat(new[] { dryRun ? "dry" : "run" }));
        // The macro guard applies only when the model will change; a dry run goes ahead even while
        // a macro runs.
        if (!dryRun)
        {
            MacroGuard.ThrowIfMacroRunning();
        }

        var results = new List<SurfaceTreatmentPartDto>();
        // Keyed by profile string without regard to case, so "HEA200" and "hea200" share one entry
        // holding the part count and the measured factor (or null).
        var factors = new Dictionary<string, (int Parts, SectionFactorDto? Factor)>(
            StringComparer.OrdinalIgnoreCase);
        // done counts successful parts in both modes; anyInserted and made count only real
        // inserts.
        var done = 0;
        var anyInserted = false;
        var made = 0;
        // i lives outside the loop so that after a break it marks where the batch stopped: with
        // Start 100 and a stop at 150 of 400 parts, i - batch.Start is 50 parts looked at and
        // part.Count - i is 250 left.
        var i = batch.Start;
        for (; i < part.Count; i++)
        {
            // On a stop, i is left at the first part not handled, which the counts below rely on.
            if (batch.ShouldStop(i, "parts"))
            {
                break;
            }

            var guid = part[i];
            var obj = ModelEditOperations.Resolve(model, guid, out var fault);
            // An unresolved guid reports Resolve's fault text, and a resolved non-part reports
            // what the object is; neither counts as done.
            if (obj is not Tekla.Structures.Model.Part host)
            {
                results.Add(new SurfaceTreatmentPartDto(guid, null, false,
                    obj == null ? fault! : $"Object is {ModelEditOperations.NotAPart(obj)}.",
                    null, null, Array.Empty<SurfaceTreatmentMadeDto>()));
                continue;
            }

            var (partGuid, id) = ModelEditOperations.RowIds(host, guid);
            string? profile = null;
            try
            {
                // If reading the profile throws, profile stays null: One then fails unless the
                // spec gives a thickness without a profile, and NoteFactor is skipped.
                profile = host.Profile?.ProfileString;
            }
            catch (Exception)
            {
                // An unreadable profile is treated as none
            }

            // One may add or bump an entry in the shared factors dictionary.
            var one = One(model, host, partGuid, id, profile, spec, dryRun, logger, factors);
            results.Add(one);
            if (!one.Success)
            {
                continue;
            }

            done++;
            // Dry-run parts count in done but never set anyInserted, so CommitIfRequested is told
            // nothing was inserted.
            if (!dryRun && one.Treatments.Count > 0)
            {
                anyInserted = true;
                made += one.Treatments.Count;
            }
        }

        var committed = ModelEditOperations.CommitIfRequested(
            model, dryRun, commit, anyInserted, commitMessage, "add_surface_treatment", logger,
            out var commitCheck);

        // A measured factor is copied with Parts set to the final count, because NoteFactor stored
        // 1 when it first measured; an unmeasured entry becomes a "not measured" row, and the list
        // is sorted by profile.
        var factorsUsed = factors
            .Select(f => f.Value.Factor is { } known
                ? known with { Parts = f.Value.Parts }
                : new SectionFactorDto(f.Key, f.Value.Parts, null, null, null, "not measured"))
            .OrderBy(f => f.Profile, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // totalMade counts the rows of successful parts, so in a dry run it counts planned
        // treatments, while made counts only inserted ones.
        var totalMade = results.Where(r => r.Success).Sum(r => r.Treatments.Count);
        var summary = string.Format(CultureInfo.InvariantCulture,
            "{0} treatment(s) {1} on {2} of {3} part(s) (faces={4}).",
            totalMade, dryRun ? "would be made" : "made", done, i - batch.Start, spec.Faces);
        // SkippedExisting is null unless a part skipped at least one face, so null counts as zero
        // here.
        var skipped = results.Sum(r => r.SkippedExisting ?? 0);
        if (skipped > 0)
        {
            summary += $" {skipped} face(s) already carried this treatment and were skipped " +
                       "(skippedExisting): a repeated call adds none.";
        }

        // The amV sentence is added only when at least one profile got a measured value.
        if (factorsUsed.Any(f => f.Amv != null))
        {
            summary += " profiles[].amV (1/m, outer perimeter / steel area) is for the fire paint " +
                       "supplier: the thickness is theirs or the engineer's, never this tool's.";
        }

        // Summarize gets the parts looked at, the successes and the parts left after the stop;
        // Batch.Finish counts every non-successful row as a failure.
        var result = new SurfaceTreatmentResultDto(
            ModelEditValidation.Summarize(i - batch.Start, done, dryRun, commit, committed,
                anyInserted, commitCheck,
                part.Count - i),
            summary, results,
            factorsUsed.Count == 0 ? null : factorsUsed)
        {
            Batch = batch.Finish(i, done, results.Count - done, "part(s)", dryRun),
        };
        // Trim decides which rows are listed, using success as its predicate; when nothing is left
        // out, the full result is returned unchanged.
        var (outParts, unlisted) = BulkAnswer.Trim(results, r => r.Success);
        if (unlisted == 0)
        {
            return result;
        }

        // When rows are left out, the GUIDs made on all successful parts are still returned;
        // dry-run rows carry null GUIDs, so a dry run leaves CreatedGuids null.
        var created = results.Where(r => r.Success)
            .SelectMany(r => r.Treatments)
            .Select(t => t.Guid)
            .Where(g => g != null)
            .Select(g => g!)
            .ToList();
        logger.LogDebug("add_surface_treatment: {Made} treatment(s), {NotListed} row(s) not listed.",
            made, unlisted);
        return result with
        {
            Results = outParts,
            RowsNotListed = unlisted,
            CreatedGuids = created.Count == 0 ? null : created,
        };
        });
    }

    /// <summary>
    /// One part: read its faces off its solid, pick the faces to treat and insert
    /// a treatment on each face that does not carry it yet.
    /// </summary>
    /// <remarks>
    /// When an insert is refused or throws, the treatments already made on the part
    /// in this call are deleted again.
    /// </remarks>
    private static SurfaceTreatmentPartDto One(
        Model model,
        Tekla.Structures.Model.Part part,
        string guid,
        int id,
        string? profile,
        SurfaceTreatmentPlanner.Spec spec,
        bool dryRun,
        ILogger logger,
        Dictionary<string, (int Parts, SectionFactorDto? Factor)> factors)
    {
        // A failure row keeps the guid, id and profile, with no thickness and no treatments.
        SurfaceTreatmentPartDto Fail(string why)
        {
            return new SurfaceTreatmentPartDto(guid, id, false, why,
                profile, null, Array.Empty<SurfaceTreatmentMadeDto>());
        }

        // A missing thickness fails the part before its solid is read.
        if (SurfaceTreatmentPlanner.ThicknessFor(spec, profile) is not { } thickness)
        {
            return Fail($"No thickness for profile {profile ?? "(none)"}: add it to " +
                        "thicknessByProfile or give thickness.");
        }

        List<Vec3[]>? faces;
        List<Vec3[]> holes;
        try
        {
            // Only a complete read is used: a null table or one marked incomplete sets faces to
            // null and fails the part below.
            var faceTable = SolidFaceOutlines.ReadLoops(
                part.GetSolid(Solid.SolidCreationTypeEnum.HIGH_ACCURACY));
            faces = faceTable == null || !faceTable.Complete
                ? null
                : faceTable.Faces.Select(f => f.Outer).ToList();
            // Inner loops of all faces are flattened into one list, so which face a hole belonged
            // to is not kept.
            holes = faceTable?.Faces.SelectMany(f => f.Inners).ToList() ?? new List<Vec3[]>();
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return Fail($"The part's solid could not be read: {ex.Message}");
        }

        if (faces == null || faces.Count == 0)
        {
            return Fail("The part's solid has no faces to read (or the read stopped part way).");
        }

        MemberFrame? frame = null;
        SurfaceTreatmentPlanner.Choice choice;
        // Only beams get a member frame; a failed measurement is logged and the beam falls back to
        // the generic choice instead of failing.
        if (part is Tekla.Structures.Model.Beam)
        {
            try
            {
                frame = MemberFrameOperations.Measure(model, part, "part");
            }
            catch (Exception ex) when (IsOrdinary(ex))
            {
                logger.LogDebug(ex, "add_surface_treatment: the frame of {Id} could not be measured.", id);
            }

            choice = frame == null
                ? SurfaceTreatmentPlanner.Other(faces, holes, spec.Faces,
                    "beam whose frame could not be measured")
                : SurfaceTreatmentPlanner.Member(faces, holes, frame.Along,
                    frame.Up, spec.Faces);
        }
        else if (part is ContourPlate)
        {
            // Contour plates use the plate rule, and any other part kind uses the generic rule
            // with its runtime type name as the description.
            choice = SurfaceTreatmentPlanner.Plate(faces, holes, spec.Faces);
        }
        else
        {
            choice = SurfaceTreatmentPlanner.Other(faces, holes, spec.Faces, part.GetType().Name);
        }

        // A planner problem fails the part before NoteFactor runs, so its profile is not counted.
        if (choice.Problem is { } pickFault)
        {
            return Fail($"Nothing made: {pickFault}");
        }

        // Non-beams reach NoteFactor with a null frame and get a "not a beam or column" entry.
        if (profile != null)
        {
            NoteFactor(part, frame, profile, factors, logger);
        }

        List<SurfaceTreatmentPlanner.Existing> existing;
        try
        {
            // If the present treatments cannot be read, the part fails rather than risk treating a
            // face twice.
            existing = Existing(part);
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return Fail("The treatments already on the part could not be read, so a repeat " +
                        $"could not be ruled out: {ex.Message}");
        }

        var todo = SurfaceTreatmentPlanner.StillToMake(choice.Faces, existing, thickness, spec, faces,
            out var fellBack, out var unmatched);
        var skipped = choice.Faces.Count - todo.Count;

        var notes = new List<string>();
        if (skipped > 0)
        {
            notes.Add($"{skipped} face(s) already carry this treatment (same name, type and thickness): skipped." +
                      (fellBack > 0
                          ? $" {fellBack} of them matched by shape and area only (the treatment read back lies off the part faces)."
                          : string.Empty));
        }

        if (unmatched > 0)
        {
            notes.Add($"{unmatched} treatment(s) of this kind already on the part could not be placed on a face (read back off the part faces, and " +
                      "several faces have its shape), so the faces were treated: check the part for a double treatment.");
        }

        if (choice.Note != null)
        {
            notes.Add(choice.Note);
        }

        var holed = SurfaceTreatmentPlanner.CountWithHoles(todo, holes);
        if (holed > 0)
        {
            notes.Add($"{holed} face(s) have holes inside their outline: the treatment covers the outline, holes included.");
        }

        // The leading space lets the notes follow the first sentence of the message directly.
        var note = notes.Count == 0 ? string.Empty : " " + string.Join(" ", notes);
        // Null rather than zero when nothing was skipped, matching the null check in Add's sum.
        int? skippedExisting = skipped > 0 ? skipped : null;
        // A dry run returns the planned rows with null GUIDs and areas in square metres, and
        // inserts nothing.
        if (dryRun)
        {
            return new SurfaceTreatmentPartDto(guid, id, true,
                $"DRY RUN: would make {todo.Count} treatment(s).{note}", profile, thickness,
                todo.Select(f => new SurfaceTreatmentMadeDto(null, f.Label, AreaM2(f.Area))).ToList())
            {
                SkippedExisting = skippedExisting,
            };
        }

        // What this part got so far, deleted again if a later face fails.
        var made = new List<(SurfaceTreatment Insert, SurfaceTreatmentMadeDto Row)>();
        foreach (var face in todo)
        {
            string? refusal = null;
            SurfaceTreatment? insert = null;
            try
            {
                // The first attempt uses the spec's cut-by-father setting; if Insert returns
                // false, the planner decides whether to retry without it, and a successful retry
                // adds a note and rebuilds the message suffix.
                insert = Build(part, face, thickness, spec, spec.CutByFather);
                if (!insert.Insert())
                {
                    if (SurfaceTreatmentPlanner.RetryWithoutCutByFather(false, spec.CutByFather))
                    {
                        insert = Build(part, face, thickness, spec, cutByFather: false);
                        if (insert.Insert())
                        {
                            notes.Add(SurfaceTreatmentPlanner.RetryNote(face.Label));
                            note = " " + string.Join(" ", notes);
                        }
                        else
                        {
                            // This text covers the case where both the first attempt and the retry
                            // were refused.
                            refusal = SurfaceTreatmentPlanner.InsertRefusedText(true, true);
                        }
                    }
                    else
                    {
                        refusal = SurfaceTreatmentPlanner.InsertRefusedText(spec.CutByFather, false);
                    }
                }
            }
            catch (Exception ex) when (IsOrdinary(ex))
            {
                refusal = $"The insert threw: {ex.Message}";
            }

            // Any refusal or throw deletes the treatments already made on this part in this call;
            // a failed delete is only logged and the loop goes on, while treatments made on
            // earlier parts stay.
            if (refusal != null || insert == null)
            {
                foreach (var (madeInsert, _) in made)
                {
                    try
                    {
                        madeInsert.Delete();
                    }
                    catch (Exception ex) when (IsOrdinary(ex))
                    {
                        logger.LogWarning(ex, "add_surface_treatment: a treatment made on {Id} could not be deleted again.", id);
                    }
                }

                return Fail($"The {face.Label} face: {refusal} The {made.Count} treatment(s) made on this part " +
                            "before it were deleted again.");
            }

            // The GUID is reported when set; otherwise the numeric ID is used as a string.
            var key = insert.Identifier.GUID;
            var madeGuid = key != Guid.Empty ? key.ToString("D") : insert.Identifier.ID.ToString(CultureInfo.InvariantCulture);
            made.Add((insert, new SurfaceTreatmentMadeDto(madeGuid, face.Label, AreaM2(face.Area))));
        }

        // The mutation is logged only when at least one treatment was inserted.
        if (made.Count > 0)
        {
            logger.LogInformation("MUTATION add_surface_treatment part={Guid} faces={Count} thickness={Thickness}.",
                guid, made.Count, thickness);
        }

        return new SurfaceTreatmentPartDto(guid, id, true,
            $"{made.Count} treatment(s) made.{note}", profile, thickness,
            made.Select(m => m.Row).ToList())
        {
            SkippedExisting = skippedExisting,
        };
    }

    /// <summary>
    /// One face's treatment: the face's outline as the polygon, its first two
    /// corners as start and end point, and the caller's thickness and properties.
    /// </summary>
    private static SurfaceTreatment Build(Tekla.Structures.Model.Part part, SurfaceTreatmentPlanner.Picked face, double thickness, SurfaceTreatmentPlanner.Spec spec, bool cutByFather)
    {
        // Each outline corner becomes a contour point with a null chamfer.
        var outline = new Contour();
        foreach (var p in face.Polygon)
        {
            outline.AddContourPoint(new ContourPoint(new Point(p.X, p.Y, p.Z), null));
        }

        // Start and end points come from polygon indices 0 and 1, so the face needs at least two
        // corners; spec.Type is parsed case-sensitively, and an unknown name throws, which One
        // reports as the insert having thrown.
        var insert = new SurfaceTreatment
        {
            Father = part,
            Polygon = outline,
            StartPoint = new Point(face.Polygon[0].X, face.Polygon[0].Y, face.Polygon[0].Z),
            EndPoint = new Point(face.Polygon[1].X, face.Polygon[1].Y, face.Polygon[1].Z),
            Thickness = thickness,
            CutByFatherBooleans = cutByFather,
            Type = (SurfaceTreatment.SurfaceTypeEnum)System.Enum.Parse(typeof(SurfaceTreatment.SurfaceTypeEnum), spec.Type),
        };
        // The depth is set on the insert's Position after construction.
        insert.Position.Depth = OutwardDepth;
        // Colour, name, class, type name and material are set only when the spec gives them;
        // otherwise the object's own defaults stay.
        if (spec.Color is { } colour)
        {
            insert.Color = (SurfaceTreatment.SurfaceColorEnum)System.Enum.Parse(typeof(SurfaceTreatment.SurfaceColorEnum), colour);
        }

        if (spec.Name is { } name)
        {
            insert.Name = name;
        }

        if (spec.Class is { } @class)
        {
            insert.Class = @class;
        }

        if (spec.TypeName is { } typeName)
        {
            insert.TypeName = typeName;
        }

        if (spec.Material is { } material)
        {
            insert.Material.MaterialString = material;
        }

        return insert;
    }

    /// <summary>
    /// The treatments the part carries now: name, type, thickness and outline.
    /// </summary>
    private static List<SurfaceTreatmentPlanner.Existing> Existing(Tekla.Structures.Model.Part part)
    {
        var made = new List<SurfaceTreatmentPlanner.Existing>();
        // Objects from the cursor that are not SurfaceTreatment instances are skipped.
        var cursor = part.GetSurfaceTreatments();
        while (cursor.MoveNext())
        {
            if (cursor.Current is not SurfaceTreatment t)
            {
                continue;
            }

            var outline = new List<Vec3>();
            // A null polygon gives an empty outline, and only entries that are Points are kept.
            foreach (var o in t.Polygon?.ContourPoints ?? new System.Collections.ArrayList())
            {
                if (o is Point p)
                {
                    outline.Add(new Vec3(p.X, p.Y, p.Z));
                }
            }

            // The type is stored as its enum name, the form StillToMake compares against the spec.
            made.Add(new SurfaceTreatmentPlanner.Existing(
                t.Name, t.Type.ToString(), t.Thickness, outline.ToArray()));
        }

        return made;
    }

    /// <summary>Counts the parts per profile and measures each profile's section factor once.</summary>
    private static void NoteFactor(Tekla.Structures.Model.Part part, MemberFrame? frame, string profile, Dictionary<string, (int Parts, SectionFactorDto? Factor)> factors, ILogger logger)
    {
        // A profile already seen only has its count bumped; its factor is never measured again.
        if (factors.TryGetValue(profile, out var known))
        {
            factors[profile] = (known.Parts + 1, known.Factor);
            return;
        }

        SectionFactorDto? factor = null;
        // With no frame nothing is measured, and the reason text depends on whether the part is a
        // beam.
        if (frame == null)
        {
            factor = new SectionFactorDto(profile, 1, null, null, null,
                part is Tekla.Structures.Model.Beam ? "the member frame could not be measured" : "not a beam or column: no section factor");
        }
        else
        {
            try
            {
                // This reads the solid again at NORMAL accuracy, not the HIGH_ACCURACY used for
                // the faces.
                var steel = SolidFaceOutlines.ReadLoops(part.GetSolid(Solid.SolidCreationTypeEnum.NORMAL));
                var all = steel?.Faces.Select(f => f.Outer).ToList() ?? new List<Vec3[]>();
                // EndFace returns the index of an end face across the member's axis, or a negative
                // value when none is found, in which case no factor is computed.
                var end = SurfaceTreatmentPlanner.EndFace(all, frame.Along);
                (double Perimeter, double Area, double Amv)? measured = end >= 0
                    ? SurfaceTreatmentPlanner.SectionFactor(steel!.Faces[end].Outer, steel.Faces[end].Inners)
                    : null;
                factor = measured is { } m
                    ? new SectionFactorDto(profile, 1, m.Perimeter, m.Area, m.Amv, null)
                    : new SectionFactorDto(profile, 1, null, null, null, "no square end face to measure");
            }
            catch (Exception ex) when (IsOrdinary(ex))
            {
                logger.LogDebug(ex, "add_surface_treatment: the section factor of {Profile} could not be measured.", profile);
                factor = new SectionFactorDto(profile, 1, null, null, null,
                    $"could not be measured: {ex.Message}");
            }
        }

        // A first sighting stores a count of 1, which Add later replaces with the final count.
        factors[profile] = (1, factor);
    }

    /// <summary>m2 of a square-millimetre area, rounded to four decimals.</summary>
    private static double AreaM2(double mm2) => System.Math.Round(mm2 / 1.0e6, 4);

    /// <summary>
    /// Lists up to <paramref name="max"/> of a part's surface treatments; a failed read
    /// is added to <paramref name="notes"/>. Null when there are none.
    /// </summary>
    internal static List<PartSurfaceTreatmentDto>? Read(Tekla.Structures.Model.Part part, int max, List<string> notes)
    {
        var made = new List<PartSurfaceTreatmentDto>();
        try
        {
            var cursor = part.GetSurfaceTreatments();
            // MoveNext is called before the count test, so the cursor advances once more after the
            // limit is reached; a max of 0 or less lists nothing.
            while (cursor.MoveNext() && made.Count < max)
            {
                if (cursor.Current is not SurfaceTreatment t)
                {
                    continue;
                }

                var key = t.Identifier.GUID;
                // Blank names, type names and materials become null, and the thickness is rounded
                // to three decimals.
                made.Add(new PartSurfaceTreatmentDto(
                    key != Guid.Empty ? key.ToString("D") : t.Identifier.ID.ToString(CultureInfo.InvariantCulture),
                    t.Identifier.ID,
                    string.IsNullOrWhiteSpace(t.Name) ? null : t.Name,
                    t.Type.ToString(),
                    Math.Round(t.Thickness, 3),
                    string.IsNullOrWhiteSpace(t.TypeName) ? null : t.TypeName,
                    string.IsNullOrWhiteSpace(t.Material?.MaterialString) ? null : t.Material.MaterialString,
                    t.CutByFatherBooleans));
            }
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            // A throw part way keeps the rows already read and adds the note.
            notes.Add($"The surface treatments could not be read: {ex.Message}");
        }

        // Null covers no treatments, a limit of zero, and a read that failed before the first row.
        return made.Count == 0 ? null : made;
    }
}
