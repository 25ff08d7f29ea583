/*
 * Re-creates deleted Tekla model objects from the records captured when they were deleted, and
 * reports old-to-new GUIDs, failures and partial results. Records are sorted by rank so that hosts
 * come first. Each record goes through a type-specific builder and is inserted, and its new GUID
 * goes into the outcome's map straight away. Later records resolve their recorded references
 * (father part, weld parts, bolted parts, component inputs) through that map, so an object
 * re-created earlier in the same run is found under its new GUID. A second pass then puts restored
 * parts back into their recorded assemblies. A new object whose shape, bolt positions or bolt axis
 * does not match the record is deleted again and counts as failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Polygon = Tekla.Structures.Model.Polygon;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Puts back, as a new model object, an object that an agent's writing tool deleted, from
/// what the delete captured before it touched the object.
///
/// Only what the record holds is put back. A re-created object is a new object with a new
/// GUID; the returned map ties each old GUID to the new one.
/// </summary>
public static class DeletedObjectRecreate
{
    /// <summary>
    /// Returns the filled outcome: Map ties each old GUID to its new one, Failed holds records that
    /// were not re-created with the reason, and Notes holds objects that came back only in part.
    /// </summary>
    public static RecreateOutcome Recreate(
        Model model,
        IReadOnlyList<PlanHistoryDeleted> records,
        ILogger logger)
    {
        // Called before GlobalPlane.Run, so it runs before any object is built or inserted.
        MacroGuard.ThrowIfMacroRunning();

        // The insert loop and the assembly pass run inside this one callback, and its return value
        // is the outcome.
        return GlobalPlane.Run(model, () =>
        {
            // Old GUIDs are matched case-insensitively, so a reference written in another letter
            // case still finds its re-created object.
            var outcome = new RecreateOutcome(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                [],
                []);

            // Hosts before what is parented to them; the rest in their own order.
            foreach (var record in records.OrderBy(r => PlanUndoPlanner.RecreateRank(r.Type)))
            {
                // The try is per record: a record that throws is logged and added to Failed, and
                // the loop goes on with the next one.
                try
                {
                    // Insert gets the outcome so that its reference lookups see every object
                    // already re-created in this loop. On success, detail is either null or the
                    // joined list of things not put back. On failure, it is the reason.
                    var (created, detail) = Insert(model, record, outcome);

                    // A null object means nothing stays in the model for this record, so the
                    // reason goes to Failed.
                    if (created == null)
                    {
                        outcome.Failed.Add(new PlanUndoSkipDto(
                            record.Guid, "not re-created: " + detail));

                        continue;
                    }

                    var guid = NewGuid(model, created);
                    // Written at once so that records ranked after this one can resolve it as
                    // their father, main part or input. A second record with the same old GUID
                    // would overwrite the entry.
                    outcome.Map[record.Guid] = guid;
                    logger.LogInformation(
                        "MUTATION undo re-created {Type} {Old} as {New}.",
                        record.Type, record.Guid, guid);

                    // A non-null detail next to a created object means the object exists but some
                    // recorded properties or UDAs did not take. It is a note, not a failure.
                    if (detail != null)
                    {
                        outcome.Notes.Add(
                            $"{record.Type} {record.Guid} (now {guid}): {detail}");
                    }
                }
                catch (Exception e)
                {
                    // The exception message becomes the reason in Failed, and the full exception
                    // goes to the log.
                    logger.LogWarning(e,
                        "undo: re-creating {Type} {Guid} threw.", record.Type, record.Guid);

                    outcome.Failed.Add(new PlanUndoSkipDto(record.Guid,
                        "not re-created: " + e.Message));
                }
            }

            // Runs after every insert, so both the member and the recorded main part can already
            // be found through Map when both were re-created.
            RestoreAssemblies(model, records, outcome, logger);

            return outcome;
        });
    }

    /// <summary>
    /// Puts a restored object back into the assembly it was recorded in, under the main part
    /// that assembly was recorded with.
    /// </summary>
    private static void RestoreAssemblies(
        Model model,
        IReadOnlyList<PlanHistoryDeleted> records,
        RecreateOutcome outcome,
        ILogger logger)
    {
        // Runs over the records in their given order. Only records that have an assembly link with
        // a main part and that were re-created in the loop above get this far.
        foreach (var record in records)
        {
            var link = record.Assembly;

            if (link == null || string.IsNullOrEmpty(link.Main)
                || !outcome.Map.TryGetValue(record.Guid, out var restored))
            {
                continue;
            }

            try
            {
                // The main part's GUID is remapped when that part was itself re-created. Otherwise
                // the recorded GUID is looked up as it stands.
                var main = outcome.Map.TryGetValue(link.Main, out var remap) ? remap : link.Main;

                // Restored objects that are not parts, such as welds, bolts and components, are
                // skipped without a note.
                if (ModelEditOperations.Resolve(model, restored, out _) is not Part member)
                {
                    continue;
                }

                // A main part that cannot be found, or that has no assembly, leaves the member
                // standing alone, and the note says so.
                if (ModelEditOperations.Resolve(model, main, out _) is not Part mainPart
                    || mainPart.GetAssembly() is not { } assembly)
                {
                    outcome.Notes.Add(
                        $"{record.Type} {record.Guid} (now {restored}): its assembly (main part " +
                        $"{link.Main}) is gone, so it was not added back to it");

                    continue;
                }

                // Already in the assembly that is its parent: it is left as it is.
                var parent = member.GetAssembly();

                // Assemblies are compared by ID. A plain member is already in place when its own
                // assembly is the target. A sub-assembly is already in place when its own
                // assembly's parent is the target.
                var already = link.SubAssembly
                    ? parent?.GetAssembly()?.Identifier.ID == assembly.Identifier.ID
                    : parent?.Identifier.ID == assembly.Identifier.ID;

                if (already)
                {
                    continue;
                }

                // A sub-assembly goes back whole: the object's own assembly is added.
                var added = link.SubAssembly
                    ? parent != null && assembly.Add(parent)
                    : assembly.Add(member);

                // Modify runs only when Add returned true. A sub-assembly whose member has no
                // assembly of its own gives added false. Either case lands in the note below.
                if (added && assembly.Modify())
                {
                    logger.LogInformation(
                        "MUTATION undo put {Type} {New} back into the assembly of {Main} " +
                        "(sub-assembly: {Sub}).",
                        record.Type, restored, main, link.SubAssembly);
                }
                else
                {
                    // The object already exists at this point, so a refused add is a note and not
                    // a failure.
                    outcome.Notes.Add(
                        $"{record.Type} {record.Guid} (now {restored}): Tekla refused to add it " +
                        $"back to the assembly of {main}" + (link.SubAssembly ? " as a sub-assembly" : "") +
                        ": add it with obdedor_add_to_assembly");
                }
            }
            catch (Exception e)
            {
                // An exception here is logged and noted per record, so the remaining records still
                // get their assembly restored.
                logger.LogWarning(e,
                    "undo: putting {Guid} back into its assembly threw.", restored);

                outcome.Notes.Add(
                    $"{record.Type} {record.Guid} (now {restored}): adding it back to its " +
                    $"assembly threw ({e.Message})");
            }
        }
    }

    /// <summary>How far a re-created bolt may sit from its recorded position.</summary>
    public const double BoltTolerance = 1.0;

    /// <summary>
    /// Resolves one named reference of a record. It returns null and sets missing to a reason when
    /// the reference is absent or cannot be found.
    /// </summary>
    private delegate ModelObject? Link(string key, out string? missing);

    /// <summary>
    /// Dispatches on the recorded type and returns the inserted object with its joined notes, or
    /// null with the reason it was not re-created.
    /// </summary>
    private static (ModelObject? Created, string? Detail)
        Insert(Model model, PlanHistoryDeleted record, RecreateOutcome outcome)
    {
        // The notes captured at delete time are copied first, so the detail of a re-created object
        // also carries what the capture could not record.
        var notes = new List<string>(record.Notes ?? []);

        // Only the first GUID recorded under the key is used. It is remapped through Map when that
        // object was re-created in this run.
        ModelObject? Link(string key, out string? missing)
        {
            missing = null;

            var id = record.Refs != null && record.Refs.TryGetValue(key, out var ids)
                ? ids.FirstOrDefault()
                : null;

            if (id == null)
            {
                missing = "its " + key + " was not recorded";

                return null;
            }

            var resolved = outcome.Map.TryGetValue(id, out var present) ? present : id;
            var found = ModelEditOperations.Resolve(model, resolved, out _);

            // Found or not, the lookup result is returned; missing is set only when nothing was
            // found, so callers can fall back to their own wording.
            if (found == null)
            {
                missing = "its " + key + " " + id + " is gone and was not re-created";
            }

            return found;
        }

        switch (record.Type)
        {
            case "Beam":
            case "PolyBeam":
            case "ContourPlate":
            case "BentPlate":
            case "LoftedPlate":
            {
                // BuildPart adds its own problems to notes. When it gives no part, every note,
                // including the captured ones, becomes the failure reason.
                var part = BuildPart(record, notes);

                if (part == null)
                {
                    return (null, string.Join("; ", notes));
                }

                if (!part.Insert())
                {
                    return (null, "Tekla rejected the insert (Insert returned false)");
                }

                // A part that comes back with another extent is not the part that was
                // deleted.
                if (record.Extent is { Length: 6 }
                    && model.SelectModelObject(part.Identifier) is Part give
                    && ExtentOf(give) is { } back
                    && PlateExtent.Differs(record.Extent, back, 2.0) is { } mismatch)
                {
                    // The extents are compared bound by bound with a tolerance of 2.0. For
                    // example, a recorded min X of 100 that is now 103 gives "min X 103 instead of
                    // 100", and the part is removed again.
                    give.Delete();

                    return (null, $"it came out with another shape ({mismatch}), so it was " +
                        "deleted again");
                }

                // UDAs are written only after the extent check has passed, so a part that was
                // deleted again never gets them.
                WriteUdas(part, record.Udas, notes);

                return (part, Joined(notes));
            }

            case "CutPlane":
            case "Fitting":
            {
                // When the father resolves to something that is not a part, missing stays null and
                // the fallback text is the reason.
                if (Link("father", out var missing) is not Part part)
                {
                    return (null, missing ?? "its part is not recorded");
                }

                // Fittings and cut planes share the Boolean base class, so the same property and
                // insert steps serve both.
                Tekla.Structures.Model.Boolean living = record.Type == "Fitting"
                    ? new Fitting { Father = part }
                    : new CutPlane { Father = part };

                // Apply returns the properties it could not set, and they are kept as notes.
                notes.AddRange(ObjectProperties.Apply(living, record.Properties));

                return living.Insert()
                    ? (living, Joined(notes))
                    : (null, "Tekla rejected the insert (Insert returned false)");
            }

            case "SurfaceTreatment":
            {
                if (Link("father", out var missing) is not Part part)
                {
                    return (null, missing ?? "its part is not recorded");
                }

                // Fewer than three recorded points cannot form a polygon, so nothing is inserted.
                if (record.Points is not { Count: >= 3 } points)
                {
                    return (null, "its polygon was not recorded");
                }

                var living = new SurfaceTreatment { Father = part };
                notes.AddRange(ObjectProperties.Apply(living, record.Properties));
                // The polygon comes from the recorded points and their chamfers through ContourOf,
                // and is set after the properties are applied.
                living.Polygon = ContourOf(points, record.Chamfers);

                var inserted = living.Insert();

                return inserted
                    ? (living, Joined(notes))
                    : (null, "Tekla rejected the insert (Insert returned false)");
            }

            case "BooleanPart":
            {
                if (Link("father", out var missing) is not Part part)
                {
                    return (null, missing ?? "its part is not recorded");
                }

                // The cutting part is built from the nested record by BuildPart, the same way as a
                // standalone part. Its problems go into notes.
                if (record.Operative == null || BuildPart(record.Operative, notes) is not { } operative)
                {
                    return (null, "its cutting part was not recorded");
                }

                // The cutting part carries Tekla's boolean operative class.
                operative.Class = "BlOpCl";

                // The cutting part is inserted before the boolean is given it and inserted.
                if (!operative.Insert())
                {
                    return (null, "Tekla rejected the cutting part (Insert returned false)");
                }

                var living = new BooleanPart { Father = part };
                notes.AddRange(ObjectProperties.Apply(living, record.Properties));
                living.SetOperativePart(operative);

                var inserted = living.Insert();

                // The boolean keeps its own copy of the cutting part, so the one built for it
                // is deleted again.
                if (!operative.Delete())
                {
                    // The note names the temporary part's GUID, so it can be found and deleted in
                    // the model.
                    notes.Add("its temporary cutting part " +
                        DeletedObjectCapture.GuidOf(operative) +
                        " could not be deleted: delete it by hand");
                }

                return inserted
                    ? (living, Joined(notes))
                    : (null, "Tekla rejected the boolean cut (Insert returned false)");
            }

            case "BoltArray":
            case "BoltCircle":
            case "BoltXYList":
                // The find function uses the same remapping as Link but takes any GUID. It is used
                // here for the other bolted parts.
                return InsertBolts(model, record, notes, Link, id =>
                {
                    var resolved = outcome.Map.TryGetValue(id, out var present) ? present : id;

                    return ModelEditOperations.Resolve(model, resolved, out _);
                });

            case "Weld":
            case "PolygonWeld":
            {
                // Both the main and the secondary object are required, and Link supplies the
                // reason when either is absent.
                var main = Link("main", out var missing);

                if (main == null)
                {
                    return (null, missing);
                }

                var secondary = Link("secondary", out missing);

                if (secondary == null)
                {
                    return (null, missing);
                }

                // Weld and PolygonWeld share the properties, parts and UDA steps. Only the polygon
                // welds get points.
                BaseWeld living = record.Type == "Weld"
                    ? new Tekla.Structures.Model.Weld()
                    : new PolygonWeld();

                notes.AddRange(ObjectProperties.Apply(living, record.Properties));
                living.MainObject = main;
                living.SecondaryObject = secondary;

                if (living is PolygonWeld polygonWeld)
                {
                    // A missing polygon is created, and the recorded points are appended in order.
                    // With no points recorded, the polygon is left as it is.
                    polygonWeld.Polygon ??= new Polygon();

                    foreach (var point in record.Points ?? [])
                    {
                        polygonWeld.Polygon.Points.Add(ToPoint(point));
                    }
                }

                if (!living.Insert())
                {
                    return (null, "Tekla rejected the insert (Insert returned false)");
                }

                // UDAs are written after a successful insert. Any that fail are reported in the
                // detail and do not undo the weld.
                WriteUdas(living, record.Udas, notes);

                return (living, Joined(notes));
            }

            case "Component":
            case "Connection":
            case "Detail":
                // Components, connections and details share one builder, and references are
                // remapped the same way as for bolts.
                return InsertComponent(record, notes, Link, id =>
                {
                    var resolved = outcome.Map.TryGetValue(id, out var present) ? present : id;

                    return ModelEditOperations.Resolve(model, resolved, out _);
                });

            default:
                // An unknown type is reported per record as a failure and does not stop the other
                // records.
                return (null, "a " + record.Type + " is not re-created by an undo");
        }
    }

    /// <summary>
    /// Builds the part a record holds with all its recorded properties but "Type", which
    /// picks the type of a beam or poly beam instead.
    /// </summary>
    private static Part? BuildPart(PlanHistoryDeleted record, List<string> problems)
    {
        // "Type" is skipped in Apply because it is used only to choose the constructor of a beam
        // or poly beam.
        var skip = new HashSet<string>(StringComparer.Ordinal) { "Type" };

        // The type name is read only when it is a JSON string. Any other value kind leaves it
        // null, and the default constructor is used.
        var profile = record.Properties != null
            && record.Properties.TryGetValue("Type", out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        Part part;

        switch (record.Type)
        {
            case "Beam":
                // Enum.Parse throws on a name the enum does not hold. The per-record catch in
                // Recreate turns that into a failure.
                part = profile == null
                    ? new Beam()
                    : new Beam((Beam.BeamTypeEnum)Enum.Parse(typeof(Beam.BeamTypeEnum), profile));
                break;

            case "PolyBeam":
                part = profile == null
                    ? new PolyBeam()
                    : new PolyBeam((PolyBeam.PolyBeamTypeEnum)Enum.Parse(typeof(PolyBeam.PolyBeamTypeEnum), profile));
                break;

            case "ContourPlate":
                part = new ContourPlate();
                break;

            // Bent plates and lofted plates return from inside the switch, so the Apply and
            // contour steps below do not run for them.
            case "BentPlate":
            {
                var bent = new BentPlate();
                problems.AddRange(ObjectProperties.Apply(bent, record.Properties, skip));

                // The legs are checked after the properties are applied. With no usable legs, the
                // plate is dropped and the reason stays in problems.
                if (Geometry(record.Legs, problems) is not { } geometry)
                {
                    return null;
                }

                bent.Geometry = geometry;

                return bent;
            }

            case "LoftedPlate":
            {
                var lofted = new LoftedPlate();
                problems.AddRange(ObjectProperties.Apply(lofted, record.Properties, skip));

                // A lofted plate needs at least two base curves of a known kind, or it is dropped.
                if (BaseCurves(record.Curves, problems) is not { } curves)
                {
                    return null;
                }

                lofted.BaseCurves = curves;

                return lofted;
            }

            default:
                problems.Add("a " + record.Type + " is not re-created by an undo");

                return null;
        }

        // Reached only for Beam, PolyBeam and ContourPlate.
        problems.AddRange(ObjectProperties.Apply(part, record.Properties, skip));

        if (part is ContourPlate or PolyBeam)
        {
            // Contour plates and poly beams need at least two recorded points. A beam takes no
            // contour points here.
            if (record.Points is not { Count: >= 2 } points)
            {
                problems.Add("its contour was not recorded");

                return null;
            }

            for (var i = 0; i < points.Count; i++)
            {
                // A chamfer entry must hold exactly five numbers: type code, X, Y, DZ1 and DZ2. A
                // missing, short or absent entry gives a point with no chamfer. For example, two
                // chamfers for four points leave the last two points plain.
                var chamfer = record.Chamfers != null && i < record.Chamfers.Count
                    && record.Chamfers[i] is { Length: 5 } c
                        ? new Chamfer
                        {
                            Type = (Chamfer.ChamferTypeEnum)(int)c[0],
                            X = c[1],
                            Y = c[2],
                            DZ1 = c[3],
                            DZ2 = c[4]
                        }
                        : null;

                var contourPoint = new ContourPoint(ToPoint(points[i]), chamfer);

                if (part is ContourPlate plate)
                {
                    plate.AddContourPoint(contourPoint);
                }
                else
                {
                    ((PolyBeam)part).AddContourPoint(contourPoint);
                }
            }
        }

        return part;
    }

    /// <summary>
    /// Applies the same five-number chamfer rule as BuildPart, but builds a Contour, which is used
    /// for surface treatments and bent plate legs.
    /// </summary>
    private static Contour ContourOf(IReadOnlyList<double[]> points, IReadOnlyList<double[]>? chamfers)
    {
        var contour = new Contour();

        for (var i = 0; i < points.Count; i++)
        {
            var chamfer = chamfers != null && i < chamfers.Count
                && chamfers[i] is { Length: 5 } c
                    ? new Chamfer
                    {
                        Type = (Chamfer.ChamferTypeEnum)(int)c[0],
                        X = c[1],
                        Y = c[2],
                        DZ1 = c[3],
                        DZ2 = c[4]
                    }
                    : null;

            contour.AddContourPoint(new ContourPoint(ToPoint(points[i]), chamfer));
        }

        return contour;
    }

    /// <summary>
    /// Needs at least two legs, each with three or more points. The first leg starts the geometry,
    /// and each later leg is added through the solver.
    /// </summary>
    private static ConnectiveGeometry? Geometry(
        List<PlanHistoryLeg>? legs,
        List<string> problems)
    {
        if (legs == null || legs.Count < 2 || legs.Any(l => l.Points is not { Count: >= 3 }))
        {
            problems.Add("its legs were not recorded");

            return null;
        }

        var geometry = new ConnectiveGeometry(ContourOf(legs[0].Points, legs[0].Chamfers));

        var solver = new BentPlateGeometrySolver();

        foreach (var leg in legs.Skip(1))
        {
            var contour = ContourOf(leg.Points, leg.Chamfers);

            // A positive radius bends the joint with that radius, while a zero or missing one uses
            // the solver's default. For example, legs with radii of none, 0 and 20 add the second
            // leg by default and the third with radius 20.
            geometry = leg.Radius is { } radius and > 0
                ? solver.AddLeg(geometry, contour, radius)
                : solver.AddLeg(geometry, contour);
        }

        return geometry;
    }

    /// <summary>
    /// Turns each recorded curve back into a line segment (two points) or an arc (three points).
    /// One curve of another kind or point count fails the whole plate.
    /// </summary>
    private static List<ICurve>? BaseCurves(
        List<PlanHistoryCurve>? recorded,
        List<string> problems)
    {
        var curves = new List<ICurve>();

        foreach (var curve in recorded ?? [])
        {
            switch (curve.Kind)
            {
                // The when guards make a "line" with three points, or an "arc" with two, fall to
                // the default and fail.
                case "line" when curve.Points.Count == 2:
                    curves.Add(new LineSegment(ToPoint(curve.Points[0]), ToPoint(curve.Points[1])));
                    break;

                case "arc" when curve.Points.Count == 3:
                    curves.Add(new Arc(ToPoint(curve.Points[0]),
                        ToPoint(curve.Points[1]), ToPoint(curve.Points[2])));
                    break;

                default:
                    problems.Add("a base curve '" + curve.Kind + "' could not be given back");

                    return null;
            }
        }

        if (curves.Count < 2)
        {
            problems.Add("its base curves were not recorded");

            return null;
        }

        return curves;
    }

    /// <summary>
    /// Returns the solid's bounding box as min X, Y, Z then max X, Y, Z, the order PlateExtent
    /// compares. A null solid or any exception gives null, and the extent check is skipped.
    /// </summary>
    private static double[]? ExtentOf(Part part)
    {
        try
        {
            var solid = part.GetSolid();

            return solid == null
                ? null
                : new[]
                {
                    solid.MinimumPoint.X, solid.MinimumPoint.Y, solid.MinimumPoint.Z,
                    solid.MaximumPoint.X, solid.MaximumPoint.Y, solid.MaximumPoint.Z
                };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves the two bolted parts, builds the group in its recorded frame, inserts it under that
    /// frame's plane, and then checks the positions and axis before writing UDAs.
    /// </summary>
    private static (ModelObject? Created, string? Detail)
        InsertBolts(Model model, PlanHistoryDeleted record, List<string> problems, Link linked, Func<string, ModelObject?> find)
    {
        // Both parts must resolve to Part objects, or the group is not built.
        if (linked("partToBoltTo", out var missing) is not Part main)
        {
            return (null, missing ?? "the part it bolts to is not a part");
        }

        if (linked("partToBeBolted", out missing) is not Part bolted)
        {
            return (null, missing ?? "the bolted part is not a part");
        }

        // The frame is what the group is built in: an origin and two axes.
        if (record.Frame is not { Count: 3 } frame || frame.Any(v => v is not { Length: 3 }))
        {
            return (null, "its frame (the bolt axis) was not recorded");
        }

        // Any type other than BoltCircle or BoltXYList becomes a BoltArray.
        BoltGroup group = record.Type switch
        {
            "BoltCircle" => new BoltCircle(),
            "BoltXYList" => new BoltXYList(),
            _ => new BoltArray()
        };

        // The properties that BoltFrameCheck names are skipped here. The positions are set from
        // the frame below instead.
        problems.AddRange(ObjectProperties.Apply(group, record.Properties,
            BoltFrameCheck.SkippedProperties()));

        group.PartToBoltTo = main;
        group.PartToBeBolted = bolted;

        // Other bolted parts are optional. A missing one is noted and the group is still inserted
        // without it.
        if (record.Refs != null && record.Refs.TryGetValue("otherParts", out var others))
        {
            foreach (var id in others)
            {
                if (find(id) is Part add)
                {
                    group.AddOtherPartToBolt(add);
                }
                else
                {
                    problems.Add("bolted part " + id + " is gone");
                }
            }
        }

        // Spacings are appended in recorded order. A BoltCircle ignores them.
        foreach (var distance in record.SpacingX ?? [])
        {
            if (group is BoltArray array)
            {
                array.AddBoltDistX(distance);
            }
            else if (group is BoltXYList list)
            {
                list.AddBoltDistX(distance);
            }
        }

        foreach (var distance in record.SpacingY ?? [])
        {
            if (group is BoltArray array)
            {
                array.AddBoltDistY(distance);
            }
            else if (group is BoltXYList list)
            {
                list.AddBoltDistY(distance);
            }
        }

        // frame[0] is the origin, frame[1] the X axis and frame[2] the Y axis of the group's
        // coordinate system.
        var axes = new CoordinateSystem(
            ToPoint(frame[0]), ToVector(frame[1]), ToVector(frame[2]));

        // The group is inserted in its own frame, so its global positions are turned into
        // it; a position not recorded falls back to the frame's origin and X axis.
        var toFrame = MatrixFactory.ToCoordinateSystem(axes);

        // With no recorded first position, the frame origin is used, which maps to the local
        // origin. The fallback second position is one X-axis vector further along, so it lies on
        // the local X axis.
        group.FirstPosition = toFrame.Transform(GlobalPoint(record, "FirstPosition") ?? axes.Origin);
        group.SecondPosition = toFrame.Transform(GlobalPoint(record, "SecondPosition") ?? new Point(
            axes.Origin.X + axes.AxisX.X, axes.Origin.Y + axes.AxisX.Y, axes.Origin.Z + axes.AxisX.Z));

        // The insert runs with the frame's transformation plane current. The text names that plane
        // for the helper.
        var inserted = GlobalPlane.WithLocalPlane(model,
            new TransformationPlane(axes), "the bolt group's frame",
            () => group.Insert());

        if (!inserted)
        {
            return (null, "Tekla rejected the insert (Insert returned false)");
        }

        // Checked before the UDAs are written: a group whose bolts or frame came out
        // elsewhere is deleted again.
        if (model.SelectModelObject(group.Identifier) is BoltGroup built)
        {
            // Each recorded position needs some built bolt within BoltTolerance. For example, 4
            // recorded and 3 matched gives "3 of 4" and the group is deleted. Extra built bolts
            // are not counted against it.
            if (record.Positions != null && record.Positions.Count > 0)
            {
                // The built positions are turned into the same three-number form that the record
                // keeps, so Distance can compare them.
                var actual = (built.BoltPositions?.OfType<Point>().Select(DeletedObjectCapture.Xyz)
                    .ToList() ?? []);

                var matched = record.Positions.Count(expected =>
                    actual.Any(a => Distance(a, expected) <= BoltTolerance));

                if (matched < record.Positions.Count)
                {
                    built.Delete();

                    return (null, "its bolts came out elsewhere (" +
                        matched.ToString(CultureInfo.InvariantCulture) + " of " +
                        record.Positions.Count.ToString(CultureInfo.InvariantCulture) +
                        " where they were), so it was deleted again");
                }
            }

            // The built group's Y axis is compared with the recorded frame[2]. A group with no
            // coordinate system skips this check.
            var axis = built.GetCoordinateSystem()?.AxisY;

            if (axis != null && !BoltFrameCheck.SameDirection(
                    frame[2], [axis.X, axis.Y, axis.Z]))
            {
                built.Delete();

                return (null, "its frame came out turned (Y axis " + BoltFrameCheck.Describe(
                        [axis.X, axis.Y, axis.Z]) + " instead of " +
                    BoltFrameCheck.Describe(frame[2]) +
                    ", so the bolt axis is turned), so it was deleted again");
            }
        }

        // UDAs are written only after both checks have passed, so a group that was deleted again
        // never gets them.
        WriteUdas(group, record.Udas, problems);

        return (group, Joined(problems));
    }

    /// <summary>
    /// Re-creates a connection, detail or component from its recorded inputs, properties and
    /// attributes.
    /// </summary>
    private static (ModelObject? Created, string? Detail)
        InsertComponent(
            PlanHistoryDeleted record,
            List<string> problems,
            Link linked,
            Func<string, ModelObject?> find)
    {
        // Whichever branch runs, it must set this before the shared attribute and insert steps
        // below.
        BaseComponent living;

        switch (record.Type)
        {
            case "Connection":
            {
                if (linked("primary", out var missing) is not { } primary)
                {
                    return (null, missing ?? "its primary part was not recorded");
                }

                // Every recorded secondary must resolve. A single missing one fails the whole
                // connection rather than dropping that secondary.
                var secondaries = new ArrayList();

                foreach (var id in record.Refs != null && record.Refs.TryGetValue("secondaries", out var ids) ? ids : [])
                {
                    if (find(id) is { } secondary)
                    {
                        secondaries.Add(secondary);
                    }
                    else
                    {
                        return (null, "its secondary " + id + " is gone and was not re-created");
                    }
                }

                var connection = new Connection();
                problems.AddRange(ObjectProperties.Apply(connection, record.Properties));
                LoadStandard(connection);

                // The secondaries are set only when the primary is accepted, and either refusal
                // fails the record.
                if (!connection.SetPrimaryObject(primary) || !connection.SetSecondaryObjects(secondaries))
                {
                    return (null, "Tekla rejected its primary or secondary parts");
                }

                living = connection;
                break;
            }

            case "Detail":
            {
                if (linked("primary", out var missing) is not { } primary)
                {
                    return (null, missing ?? "its primary part was not recorded");
                }

                var detail = new Detail();
                problems.AddRange(ObjectProperties.Apply(detail, record.Properties));
                LoadStandard(detail);

                // The reference point is optional. It is set only when three numbers were
                // recorded, and its refusal then fails the record.
                if (!detail.SetPrimaryObject(primary)
                    || (record.ReferencePoint is { Length: 3 } p && !detail.SetReferencePoint(ToPoint(p))))
                {
                    return (null, "Tekla rejected its primary part or reference point");
                }

                living = detail;
                break;
            }

            default:
            {
                var input = new ComponentInput();

                // Inputs are added in recorded order, and the component receives them in that
                // order.
                foreach (var recorded in record.Inputs ?? [])
                {
                    // Each GUID under the input's reference is resolved through find. An
                    // unresolved one stays in the list as null.
                    var objects = (recorded.Ref != null && record.Refs != null && record.Refs.TryGetValue(recorded.Ref, out var ids) ? ids : [])
                        .Select(find)
                        .ToList();

                    // Object inputs need at least one resolved object and no unresolved ones.
                    if (recorded.Kind is "object" or "objects"
                        && (objects.Count == 0 || objects.Any(o => o == null)))
                    {
                        return (null, "an input object is gone and was not re-created");
                    }

                    var points = (recorded.Points ?? []).Select(ToPoint).ToList();

                    // "object" takes only the first resolved object. The point kinds need exact
                    // counts: one, two, or at least three. Any other kind or count gives false and
                    // fails the record.
                    var added = recorded.Kind switch
                    {
                        "object" => input.AddInputObject(objects[0]),
                        "objects" => input.AddInputObjects(new ArrayList(objects.ToArray())),
                        "point" when points.Count == 1 => input.AddOneInputPosition(points[0]),
                        "points" when points.Count == 2 => input.AddTwoInputPositions(points[0], points[1]),
                        "polygon" when points.Count >= 3 => input.AddInputPolygon(PolygonOf(points)),
                        _ => false
                    };

                    if (!added)
                    {
                        return (null, "its " + recorded.Kind + " input could not be given back");
                    }
                }

                var component = new Component();
                problems.AddRange(ObjectProperties.Apply(component, record.Properties));
                LoadStandard(component);
                component.SetComponentInput(input);
                living = component;
                break;
            }
        }

        // Recorded attributes are set after the "standard" file is loaded, so the recorded values
        // replace the file's values for the same names.
        foreach (var attribute in record.Attributes ?? [])
        {
            Set(living, attribute, problems);
        }

        var inserted = living.Insert();

        return inserted
            ? (living, Joined(problems))
            : (null, "Tekla rejected the insert (Insert returned false)");
    }

    /// <summary>
    /// Loads the "standard" attribute file. A failure is swallowed.
    /// </summary>
    private static void LoadStandard(BaseComponent component)
    {
        try
        {
            component.LoadAttributesFromFile("standard");
        }
        catch (Exception)
        {
            // The component keeps the attributes it already has.
        }
    }

    /// <summary>
    /// Parses int and double values with the invariant culture. For example, "1.5" typed as int
    /// fails to parse and is reported. A null string value is set as an empty string.
    /// </summary>
    private static void Set(BaseComponent component, ComponentAttributeDto attribute, List<string> problems)
    {
        switch (attribute.Type)
        {
            case "int" when int.TryParse(
                    attribute.Value, NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var whole):
                component.SetAttribute(attribute.Name, whole);
                return;

            case "double" when double.TryParse(
                    attribute.Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var fraction):
                component.SetAttribute(attribute.Name, fraction);
                return;

            case "string":
                component.SetAttribute(attribute.Name, attribute.Value ?? "");
                return;
        }

        // Reached for an unparsable number and for any unknown type.
        problems.Add("attribute " + attribute.Name + " ('" + attribute.Value + "' is not a " + attribute.Type + ")");
    }

    /// <summary>
    /// Each UDA is set by its recorded type. An unknown type is written as a string. A failed parse
    /// or a refused set adds "UDA" and the name to problems.
    /// </summary>
    private static void WriteUdas(
        ModelObject obj,
        IReadOnlyList<ComponentAttributeDto> udas,
        List<string> problems)
    {
        // A null list is treated as empty, so a record with no UDAs writes nothing.
        foreach (var uda in udas ?? [])
        {
            var written = uda.Type switch
            {
                "int" => int.TryParse(uda.Value, NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var whole) && obj.SetUserProperty(uda.Name, whole),

                "double" => double.TryParse(uda.Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var fraction) && obj.SetUserProperty(uda.Name, fraction),

                _ => obj.SetUserProperty(uda.Name, uda.Value ?? "")
            };

            if (!written)
            {
                problems.Add("UDA " + uda.Name);
            }
        }
    }

    /// <summary>
    /// The new object's GUID; where Tekla gives none, its ID as text.
    /// </summary>
    private static string NewGuid(Model model, ModelObject created)
    {
        // When the inserted object has no GUID, it is selected again by its ID. When that still
        // gives none, the ID as invariant text becomes the map value.
        var guid = created.Identifier.GUID;

        if (guid == Guid.Empty)
        {
            try
            {
                guid = model.SelectModelObject(
                    new Identifier(created.Identifier.ID))?.Identifier.GUID ?? Guid.Empty;
            }
            catch (Exception)
            {
            }
        }

        return guid != Guid.Empty
            ? guid.ToString()
            : created.Identifier.ID.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A point recorded among the properties as an array of three numbers, or null.</summary>
    private static Point? GlobalPoint(PlanHistoryDeleted record, string name)
    {
        // GetDouble throws when an array element is not a number. The per-record catch in Recreate
        // then reports that record as failed.
        return record.Properties != null
            && record.Properties.TryGetValue(name, out var element)
            && element.ValueKind == JsonValueKind.Array
            && element.GetArrayLength() == 3
                ? new Point(element[0].GetDouble(), element[1].GetDouble(), element[2].GetDouble())
                : null;
    }

    /// <summary>
    /// Removes duplicate problems in their first order and keeps at most ten. For example, "UDA A",
    /// "UDA A", "UDA B" gives "re-created, but not put back: UDA A, UDA B".
    /// </summary>
    private static string? Joined(List<string> problems)
    {
        return problems.Count == 0
            ? null
            : "re-created, but not put back: " + string.Join(", ", problems.Distinct(StringComparer.Ordinal)
                .Take(10));
    }

    private static Polygon PolygonOf(IEnumerable<Point> points)
    {
        var polygon = new Polygon();

        foreach (var point in points)
        {
            polygon.Points.Add(point);
        }

        return polygon;
    }

    /// <summary>
    /// Reads the first three numbers. A shorter array throws, and the per-record catch reports it.
    /// </summary>
    private static Point ToPoint(double[] p) => new(p[0], p[1], p[2]);
    private static Vector ToVector(double[] p) => new(p[0], p[1], p[2]);

    /// <summary>
    /// Straight-line distance between two three-number points, the measure compared with
    /// BoltTolerance.
    /// </summary>
    private static double Distance(double[] a, double[] b) => Math.Sqrt(
        (a[0] - b[0]) * (a[0] - b[0]) +
        (a[1] - b[1]) * (a[1] - b[1]) +
        (a[2] - b[2]) * (a[2] - b[2]));
}

/// <summary>
/// Compares two extents in min-X, min-Y, min-Z, max-X, max-Y, max-Z order, as a plate's record keeps it.
/// </summary>
internal static class PlateExtent
{
    /// <summary>
    /// The index of each name matches the index of its bound in the extent arrays.
    /// </summary>
    private static readonly string[] Names = ["min X", "min Y", "min Z", "max X", "max Y", "max Z"];

    /// <summary>The first bound that moved by more than the tolerance, in words, or null when none did.</summary>
    public static string? Differs(double[] recorded, double[] now, double tolerance)
    {
        // Stops at the first bound outside the tolerance, so only that one is reported.
        for (var i = 0; i < 6; i++)
        {
            // Values are shown with at most one decimal. For example, 103.27 shows as 103.3.
            if (Math.Abs(recorded[i] - now[i]) > tolerance)
                return string.Format(CultureInfo.InvariantCulture, "{0} {1:0.#} instead of {2:0.#}", Names[i], now[i], recorded[i]);
        }

        return null;
    }
}
