using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    // Batch part creation (the canonical create_parts).
    //
    // Creation is ALL-OR-NOTHING: every item is resolved and validated
    // before the first Insert, and any problem refuses the WHOLE call
    // (`REFUSED: nothing was created.`). dryRun=true validates and lists
    // the items that WOULD be created and creates nothing. dryRun=false:
    // ONE MacroGuard gate for the whole call, each item inserted on a
    // best-effort basis, then one commit when requested.
    public static class PartBatchOperations
    {
        const string NotRunText =
            "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.";

        // Batch part creation (the canonical create_parts).
        //
        // Every item's location is resolved and validated BEFORE the first
        // Insert, so the call is refused as a whole rather than half-applied.
        // The message gets a per-item hint for sloped members.
        public static CreatePartsResultDto CreateParts(
            Model model,
            IReadOnlyList<BatchPartSpec> requested,
            bool skipCatalogCheck,
            bool dryRun,
            bool commit,
            string? commitMessage,
            ILogger logger)
        {
            // A private copy, because Create replaces entries in place with their effective specs
            // (orient position, plane default); the hint below must read those effective specs,
            // not the caller's list.
            var specs = requested.ToList();

            var result = Create(model, specs, skipCatalogCheck, dryRun, commit, commitMessage, logger);

            // Per-item hint for sloped members among the created parts,
            // appended to the message.
            var hint = result.Problems.Count > 0
                ? string.Empty
                : SlopedMemberHint.Note(result.Parts
                    .Where(p => p.Success)
                    .Select(p =>
                    {
                        // Rows and specs are matched by Index rather than by position, since a
                        // row's place in the result list is not assumed to equal its spec's Index.
                        var spec = specs.FirstOrDefault(s => s.Index == p.Index);
                        return spec is null
                            ? null
                            : new SlopedMemberHint.Item(
                                spec.Index,
                                spec.Kind,
                                p.Points,
                                spec.Orient is not null,
                                spec.GivenRotation,
                                spec.DepthGiven,
                                spec.PlaneRotationDefault);
                    })
                    .Where(i => i is not null)
                    .Select(i => i!)
                    .ToList());
            return result with { Message = EditMessages.Create(result) + hint };
        }

        static CreatePartsResultDto Create(
            Model model,
            List<BatchPartSpec> specs,
            bool skipCatalogCheck,
            bool dryRun,
            bool commit,
            string? commitMessage,
            ILogger logger)
        {
            // The whole resolve, validate and insert sequence runs inside GlobalPlane.Run, so
            // every point below is read and inserted in that one plane.
            return GlobalPlane.Run(model, () =>
            {
            var problems = new List<string>();

            // Resolve every item BEFORE the first Insert; ambiguity or bad
            // references refuse the whole call.
            var all = specs.SelectMany(s => s.Locations).ToList();
            var resolvedAll = GridOperations.Resolve(model, all);

            var resolvedPoints = new List<List<PointDto>>(specs.Count);
            var cursor = 0;
            for (var i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                var pts = new List<PointDto>(spec.Locations.Count);
                var locationsValid = true;
                for (var j = 0; j < spec.Locations.Count; j++)
                {
                    // resolvedAll is one flat list in the same order as all locations of all
                    // specs, so the cursor must advance once per location, including failed ones;
                    // skipping the increment on an error would shift every later item onto the
                    // wrong point.
                    var (point, error) = resolvedAll[cursor];
                    cursor++;
                    if (point is null)
                    {
                        problems.Add($"parts[{spec.Index}].points[{j}] ({GridSyntax.Describe(spec.Locations[j])}): {error}");
                        locationsValid = false;
                        continue;
                    }
                    pts.Add(point);
                }

                if (locationsValid)
                {
                    // A vertical member given a height gets its top point
                    // that far above its first point.
                    if (PartKinds.IsVertical(spec.Kind))
                    {
                        if (spec.Height is not null)
                        {
                            // The top point is appended after the base, so a vertical member with
                            // a height gets two points: for a base at Z 0 and Height 3000, the top
                            // is at Z 3000.
                            pts.Add(new PointDto(
                                pts[0].X, pts[0].Y, pts[0].Z + spec.Height.Value));
                        }
                    }

                    // Preflight the point geometry BEFORE any Insert so that
                    // bad geometry refuses the whole call instead of
                    // half-building the model.
                    try
                    {
                        if (PartKinds.IsContour(spec.Kind))
                        {
                            // Beams with other than two points, such as one point plus no height,
                            // are not preflighted here; only contour kinds and exactly-two-point
                            // members are checked.
                            ModelEditValidation.ValidateContourPoints(pts);
                        }
                        else if (pts.Count == 2)
                        {
                            // 2-point beams.
                            ModelEditValidation.ValidateBeamPoints(pts[0], pts[1]);
                        }
                    }
                    catch (ModelEditValidationException ex)
                    {
                        problems.Add($"parts[{spec.Index}]: {ex.Message}");
                        locationsValid = false;
                    }

                    // position.orient resolves the position from the first
                    // two points. Applied AFTER geometry preflight.
                    if (locationsValid && spec.Orient is not null)
                    {
                        try
                        {
                            // specs[i] is replaced, not spec; the local spec still holds the
                            // pre-orient value, so the plane-default check below starts from it
                            // and, if it applies, overwrites the orient result.
                            specs[i] = spec with
                            {
                                Position = PartOrientation.Resolve(
                                    pts[0], pts[1], spec.Orient, spec.Position),
                            };
                        }
                        catch (ModelEditValidationException ex)
                        {
                            // A failed orient adds a problem but leaves locationsValid true, so
                            // the plane-default step may still run; the problem alone is enough to
                            // refuse the call.
                            problems.Add($"parts[{spec.Index}].orient: {ex.Message}");
                        }
                    }

                    // A polybeam that takes the plane default: its effective
                    // spec gets rotation TOP and is flagged
                    // PlaneRotationDefault.
                    if (locationsValid && PolyBeamPlaneDefault.Applies(
                            spec.Kind, pts, spec.Orient is not null,
                            spec.GivenRotation))
                    {
                        specs[i] = spec with
                        {
                            Position = spec.Position is null
                                ? null
                                : spec.Position with { Rotation = "TOP" },
                            PlaneRotationDefault = true,
                        };
                    }
                }
                // Added even for an invalid item, so resolvedPoints stays index-aligned with specs
                // for the row builders below.
                resolvedPoints.Add(pts);
            }

            // Profiles AND materials across EVERY item, checked up front so a
            // request where any item's name is unknown refuses the whole call
            // before the first Insert.
            var catalog = skipCatalogCheck
                ? new List<CatalogCheckDto>()
                : CatalogChecks.Run(
                    specs.Select(s => s.Profile),
                    specs.Select(s => s.Material));
            // Catalog problems join the location problems, so one response lists every reason for
            // refusal at once.
            var catalogRefusal = CatalogChecks.Refusal(catalog);
            if (catalogRefusal is not null) problems.Add(catalogRefusal);

            // Nothing has been inserted yet at this point; returning here is what makes the call
            // all-or-nothing.
            if (problems.Count > 0)
            {
                // ALL-OR-NOTHING: a request with any unresolved, ambiguous,
                // or incomplete item creates NOTHING. Fix all of the
                // problems and call again.
                var problemRows = specs.Select((s, i) => RowDto(
                    s, success: false,
                    message: "Not created: the request has problems; see problems.",
                    guid: null, id: null, points: resolvedPoints[i])).ToList();
                var problemSummary = ModelEditValidation.Summarize(
                    specs.Count, 0, dryRun, commit, null, false) with
                {
                    Status = "REFUSED: nothing was created. Fix every item in"
                        + " problems, then call again.",
                };
                return new CreatePartsResultDto(
                    problemSummary, problemRows, catalog, problems);
            }

            // A dry run returns before the MacroGuard gate, so a preview works even while a macro
            // dialog is open.
            if (dryRun)
            {
                var preview = specs.Select((s, i) => RowDto(
                    s, success: true,
                    message: s.SlabBelowOutline
                        ? "DRY RUN: would be created with its top surface on the outline points shown."
                        : "DRY RUN: would be created at the points shown." + ArcSpanCheck.Note(s.Chamfers, resolvedPoints[i], s.Kind != "polybeam"),
                    guid: null, id: null, points: resolvedPoints[i])).ToList();
                var dryRunSummary = ModelEditValidation.Summarize(
                    specs.Count, specs.Count, dryRun: true, commit, null, true);
                return new CreatePartsResultDto(
                    dryRunSummary, preview, catalog, []);
            }

            // Single live-mode MacroGuard gate for the WHOLE call: an open
            // macro dialog refuses the call here with nothing created,
            // rather than failing every item on its own.
            MacroGuard.ThrowIfMacroRunning();

            var rows = new List<CreatedPartDto>(specs.Count);
            var createdCount = 0;
            for (var i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                // ShouldStop is checked before each item, so an item already started always
                // finishes; every remaining item gets a NotRunText row, which the summary counts
                // by that exact text.
                if (StepDeadline.ShouldStop(i))
                {
                    for (var k = i; k < specs.Count; k++)
                    {
                        rows.Add(RowDto(
                            specs[k], success: false,
                            message: NotRunText,
                            guid: null, id: null, points: resolvedPoints[k]));
                    }
                    StepDeadline.NoteNotRun(specs.Count - i);
                    logger.LogWarning(
                        "create_parts: the plan's time budget ran out after {Done} of {Count} part(s); the rest were not run.",
                        i, specs.Count);
                    break;
                }

                try
                {
                    Part? created;

                    // A slab below its outline is created there first and
                    // then measured and corrected against the model.
                    string message = "Created.";
                    if (spec.SlabBelowOutline)
                    {
                        (created, message) = InsertSlabBelowOutline(
                            spec, resolvedPoints[i], logger);
                    }
                    else
                    {
                        created = PartFactory.Create(spec.Kind, resolvedPoints[i], spec.Chamfers);
                        PartFactory.Apply(
                            created, spec.Profile, spec.Material, spec.Class,
                            spec.Name, spec.Finish, spec.Position,
                            spec.StartOffset, spec.EndOffset);
                        // A part flagged with the plane default and no
                        // explicit position gets rotation TOP. An explicit
                        // position is always respected.
                        if (spec.PlaneRotationDefault && spec.Position is null)
                        {
                            // Position may be unset after Apply when the spec has none, so it is
                            // created before Rotation is written.
                            created.Position ??= new Tekla.Structures.Model.Position();
                            created.Position.Rotation = Tekla.Structures.Model.Position.RotationEnum.TOP;
                        }
                        // A rejected insert becomes null and is reported below, so one failing
                        // item does not stop the rest.
                        created = created.Insert() ? created : null;
                    }

                    if (created is not null)
                    {
                        createdCount++;
                        // A part whose outline is bad can insert fine but
                        // build no solid. Say so instead of claiming success.
                        if (!HasValidSolid(created))
                            message += " WARNING: Tekla inserted the part but cannot build its solid, so it shows no geometry and is missing from IFC and NC exports. Check its points (an arc must lie in the plane of the segments next to it) and fix them (obdedor_modify_part_handles) or delete the part.";
                        if (spec.Chamfers is not null)
                        {
                            message += " " + ChamferReadBack(model, created, spec.Chamfers, logger);
                            message += ArcSpanCheck.Note(spec.Chamfers, resolvedPoints[i], spec.Kind != "polybeam");
                        }
                        var guid = created.Identifier.GUID.ToString();
                        logger.LogInformation(
                            "MUTATION create {Kind} guid={Guid} profile={Profile} material={Material} points={Points}. {Message}",
                            spec.Kind, guid, spec.Profile, spec.Material,
                            string.Join(" ", resolvedPoints[i].Select(GridOperations.Format)), message);
                        rows.Add(RowDto(spec, success: true, message, guid, created.Identifier.ID,
                            resolvedPoints[i]));
                    }
                    else
                    {
                        logger.LogWarning(
                            "create {Kind} (parts[{Index}]) failed: Insert returned false.",
                            spec.Kind, spec.Index);
                        rows.Add(RowDto(
                            spec: spec,
                            success: false,
                            message: spec.SlabBelowOutline
                                ? message
                                : spec.Kind == "plate"
                                    ? "Tekla rejected the insert (Insert returned false). A plate's profile is its thickness (PL16) and its points are the outline of one face, in order, all in one plane."
                                    : "Tekla rejected the insert (Insert returned false). Check geometry and position.",
                            guid: null,
                            id: null,
                            points: resolvedPoints[i]));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                        ex,
                        "create {Kind} (parts[{Index}]) threw.",
                        spec.Kind, spec.Index);
                    rows.Add(RowDto(
                        spec: spec,
                        success: false,
                        message: "Insert threw: " + TeklaRuntimeDiagnostics.Message(ex),
                        guid: null,
                        id: null,
                        points: resolvedPoints[i]));
                }
            }

            // Commit is attempted only when at least one part was inserted, and after the whole
            // loop, so a partial live batch is still committed in one step.
            var committed = ModelEditOperations.CommitIfRequested(
                model,
                dryRun: false,
                commit: commit,
                anyChanged: createdCount > 0,
                message: commitMessage,
                operation: "create_parts",
                logger: logger,
                out var commitError);

            var summary = ModelEditValidation.Summarize(
                specs.Count,
                createdCount,
                dryRun: false,
                commit,
                committed,
                createdCount > 0,
                commitError,
                notRun: rows.Count(r => !r.Success && r.Message == NotRunText));
            return new CreatePartsResultDto(
                summary, rows, catalog, []);

            // One result row. Long point lists are echoed as a count, and
            // large batches leave out class, finish and position.
            CreatedPartDto RowDto(
                BatchPartSpec spec,
                bool success,
                string message,
                string? guid,
                int? id,
                IReadOnlyList<PointDto> points)
            {
                // Over 20 points the list is replaced by its count; for example 35 points echo as
                // null points and a count of 35.
                var echoPoints = points.Count <= 20;
                // Batches of more than 10 items leave class, finish and position out of every row
                // to keep the response small.
                var fullEcho = specs.Count <= 10;
                return new CreatedPartDto(
                    spec.Index,
                    spec.Kind,
                    success,
                    message,
                    guid,
                    id,
                    spec.Profile,
                    spec.Material,
                    echoPoints ? points.Select(RoundForEcho).ToList() : null,
                    echoPoints ? null : (int?)points.Count,
                    fullEcho ? spec.Class : null,
                    spec.Name,
                    fullEcho ? spec.Finish : null,
                    fullEcho ? spec.Position : null,
                    spec.Chamfers?
                        .Select((c, i) => c is null ? null : $"points[{i}]: {c.Describe()}")
                        .Where(t => t is not null)
                        .Select(t => t!)
                        .ToList());
            }
            });
        }

        // Rounds an echoed point to 3 decimals; the model gets the full
        // values.
        public static PointDto RoundForEcho(PointDto p)
        {
            static double R(double v)
            {
                var r = Math.Round(v, 3);
                // Math.Round can give -0 for small negatives such as -0.0004; comparing with 0
                // turns it into plain 0.
                return r == 0 ? 0 : r; // normalises -0
            }
            return new PointDto(R(p.X), R(p.Y), R(p.Z));
        }

        // Reads the point chamfers back after insert to confirm Tekla stored
        // them as asked; a mismatch is reported on the row rather than
        // passed as a success. The part is selected again from the model so
        // nothing cached is read.
        static string ChamferReadBack(
            Model model, Part part, IReadOnlyList<PointChamfer> wanted, ILogger logger)
        {
            static string Text(CornerChamferDto o) =>
                new PointChamfer(o.Type, o.X, o.Y).Describe();
            try
            {
                // Selected again by identifier so the contour comes from the model, not from the
                // object this code just filled in.
                var selected = model.SelectModelObject(part.Identifier);
                ArrayList? contourPoints = selected switch
                {
                    ContourPlate plate => plate.Contour?.ContourPoints,
                    PolyBeam beam => beam.Contour?.ContourPoints,
                    _ => null,
                };
                if (contourPoints is null)
                {
                    return "WARNING: the point chamfers could not be read back (no contour on a fresh select); check them in the model.";
                }

                var stored = contourPoints.OfType<ContourPoint>().ToList();
                // Chamfers are compared by position in the list, which only holds when Tekla kept
                // the same number of contour points.
                if (stored.Count != wanted.Count)
                {
                    return $"WARNING: Tekla stored {stored.Count} contour point(s) where {wanted.Count} were given, so the chamfers could not be "
                         + "compared point by point; check them in the model (obdedor_set_plate_corner_chamfers dryRun lists them).";
                }

                var differences = new List<string>();
                var chamfered = 0;
                for (var i = 0; i < wanted.Count; i++)
                {
                    // A null entry means no chamfer was asked, so it is compared against "none" to
                    // catch a chamfer that appeared uninvited.
                    var asked = wanted[i] is { } c
                        ? new CornerChamferDto(c.Type, c.X, c.Y, 0, 0)
                        : new CornerChamferDto("none", 0, 0, 0, 0);
                    var read = PlateCornerChamferOperations.Describe(stored[i].Chamfer);
                    if (wanted[i] is not null) chamfered++;
                    if (!PlateCornerChamferOperations.Same(asked, read))
                    {
                        differences.Add(
                            $"points[{i}] asked {Text(asked)}, stored {Text(read)}");
                    }
                }

                if (differences.Count == 0)
                {
                    return $"{chamfered} point chamfer(s) read back as asked.";
                }

                logger.LogWarning(
                    "create part {Id}: point chamfers differ after insert: {Differences}",
                    part.Identifier.ID, string.Join("; ", differences));
                return "WARNING: point chamfers read back differently: "
                     + string.Join("; ", differences)
                     + ". The part was created; fix the corners with obdedor_set_plate_corner_chamfers (plates) or check them in the model.";
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex, "create part {Id}: reading the point chamfers back threw.",
                    part.Identifier.ID);
                return "WARNING: the point chamfers could not be read back (" + ex.Message + "); check them in the model.";
            }
        }

        // A slab meant to lie beneath its outline: create it with depth
        // BEHIND, then measure where it is. When it landed above the
        // outline, delete it and re-create it with depth FRONT. Whatever it
        // still is afterwards is reported on the row, never called a
        // success.
        static (Part? Part, string Message) InsertSlabBelowOutline(
            BatchPartSpec spec, IReadOnlyList<PointDto> points, ILogger logger)
        {
            // BEHIND is tried first; which side it lands on is not assumed but measured below.
            var first = InsertSlab(Position.DepthEnum.BEHIND, spec, points);
            if (first is null)
            {
                return (null, "Tekla rejected the insert (Insert returned false)."
                             + " Check geometry and position.");
            }

            // Measure on the part as Tekla created it, along the normal of
            // the outline's own plane. A vertical outline has no top face
            // worth comparing against.
            Vector? up;
            (string? Side, string Detail) measured;
            try
            {
                // The normal comes from the outline, not from the part, so "up" is the same for
                // the first slab and the re-created one.
                up = UpwardNormal(points);
                if (up is null)
                {
                    return (first, "Created. The outline is vertical, so no top"
                                 + " surface applies; its side was not checked.");
                }
                measured = MeasureSide(first, points, up);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex, "slab parts[{Index}]: measuring its side threw.", spec.Index);
                return (first, "Created, but measuring which side of its outline"
                             + " it is on threw (" + ex.Message
                             + "); check it in the model.");
            }
            if (measured.Side == "below")
            {
                return (first, "Created with its top surface on the outline ("
                             + measured.Detail + "; checked in the model).");
            }
            if (measured.Side == "above")
            {
                // Depth BEHIND put it above: delete it and re-create it
                // with FRONT.
                logger.LogInformation(
                    "slab parts[{Index}] came out above its outline with depth BEHIND; re-creating with FRONT.",
                    spec.Index);
                bool deleted;
                try
                {
                    // The slab must be gone before the FRONT attempt, or the model would hold two
                    // slabs for one item.
                    deleted = first.Delete();
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                        ex, "slab parts[{Index}]: deleting the slab above its outline threw.",
                        spec.Index);
                    deleted = false;
                }
                if (!deleted)
                {
                    return (first, "Created, but ABOVE its outline ("
                                 + measured.Detail + "), and it could not be"
                                 + " deleted to re-create it below."
                                 + " Set position.depth to place it.");
                }
                var flipped = TryInsertSlab(Position.DepthEnum.FRONT, spec,
                                            points, logger);
                if (flipped is null)
                {
                    // If FRONT is rejected, a BEHIND slab is re-created so the item still ends
                    // with a slab, knowingly above its outline.
                    var restored = TryInsertSlab(Position.DepthEnum.BEHIND, spec,
                                                 points, logger);
                    return restored is not null
                        ? (restored, "Created, but ABOVE its outline: re-creating"
                                   + " it below was rejected by Tekla."
                                   + " Set position.depth to place it.")
                        : (null, "Tekla rejected the slab when re-created below"
                               + " its outline, and re-creating it as first"
                               + " inserted failed too; no slab exists for this"
                               + " item. Set position.depth and try again.");
                }
                (string? Side, string Detail) again;
                try
                {
                    again = MeasureSide(flipped, points, up);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                        ex, "slab parts[{Index}]: measuring the re-created slab threw.",
                        spec.Index);
                    again = (null, "measuring it threw: " + ex.Message);
                }
                return again.Side == "below"
                    ? (flipped, "Created with its top surface on the outline ("
                              + again.Detail + "; checked in the model).")
                    : (flipped, "Created, but its top is NOT on the outline ("
                              + again.Detail + "). Set position.depth to place it.");
            }
            // "centred" and "offset" land here as well as an unmeasured slab; none of them is
            // called a success.
            return (first, measured.Side is null
                ? "Created. Could not measure which side of its outline the slab is on; check it in the model."
                : "Created, but its top is NOT on the outline (" + measured.Detail + "). Set position.depth to place it.");
        }

        // Unit normal of the outline's plane, oriented with a positive Z
        // component. Null for a vertical outline (it has no top surface) or
        // a degenerate one.
        static Vector? UpwardNormal(IReadOnlyList<PointDto> points)
        {
            // Newell's method.
            var nx = 0d;
            var ny = 0d;
            var nz = 0d;
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                // Newell's sums give a normal whose length is twice the polygon area, so a zero
                // length means a degenerate outline; this also works for non-planar or concave
                // outlines.
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A normal with under 0.1 percent of its length in Z is treated as vertical: the
            // outline has no top face to compare.
            if (length < 1e-9 || Math.Abs(nz / length) < 1e-3)
            {
                return null;
            }
            // Flipping by the sign of Z makes the normal point up whatever the winding order of
            // the points.
            var sign = nz < 0 ? -1 : 1;
            return new Vector(sign * nx / length, sign * ny / length, sign * nz / length);
        }

        static bool HasValidSolid(Part part)
        {
            try
            {
                var solid = part.GetSolid();
                return solid is not null && solid.IsValid();
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Where a plate's solid sits against its outline, measured along the
        // outline's up normal.
        static (string? Side, string Detail) MeasureSide(
            Part part, IReadOnlyList<PointDto> points, Vector up)
        {
            Solid solid;
            try
            {
                solid = part.GetSolid();
            }
            catch
            {
                return (null, "solid unreadable");
            }

            // Ray origins on the outline: its centroid, then the centroids
            // of a triangle fan, tried in turn until one measures the solid.
            var origins = new List<Point>
            {
                new(
                    points.Average(p => p.X),
                    points.Average(p => p.Y),
                    points.Average(p => p.Z)),
            };
            // Fan centroids serve as fallbacks for outlines whose overall centroid lies outside
            // the shape, such as an L or a U.
            for (var i = 1; i + 1 < points.Count; i++)
            {
                origins.Add(new Point(
                    (points[0].X + points[i].X + points[i + 1].X) / 3,
                    (points[0].Y + points[i].Y + points[i + 1].Y) / 3,
                    (points[0].Z + points[i].Z + points[i + 1].Z) / 3));
            }

            foreach (var rayOrigin in origins)
            {
                // The first origin whose ray meets the solid decides; origins that miss are
                // skipped.
                var measured = SolidProbe.ExtentAlong(solid, rayOrigin, up, 100000);
                if (measured is not { } extent) continue;
                var (low, high) = extent;

                var detail = FormattableString.Invariant(
                    $"measured {low:0.#} to {high:0.#} mm from the outline");
                // The outline is the member's TOP: the member is "below".
                if (Math.Abs(high) <= 1.0 && low < -1.0)
                {
                    return ("below", detail);
                }
                // The outline is the member's BOTTOM: the member is "above".
                if (Math.Abs(low) <= 1.0 && high > 1.0)
                {
                    return ("above", detail);
                }
                // Symmetric extents, such as -100 to 100, mean the outline runs through the middle
                // of the slab.
                return (Math.Abs(high + low) <= 1.0
                    ? "centred"
                    : "offset", detail);
            }
            return (null, "no measurement");
        }

        // One insert at a given depth. Null when Tekla rejects the insert.
        static Part? InsertSlab(
            Position.DepthEnum depth, BatchPartSpec spec,
            IReadOnlyList<PointDto> points)
        {
            var part = PartFactory.Create(spec.Kind, points, spec.Chamfers);
            PartFactory.Apply(part, spec.Profile, spec.Material, spec.Class,
                              spec.Name, spec.Finish, spec.Position,
                              spec.StartOffset, spec.EndOffset);
            part.Position ??= new Tekla.Structures.Model.Position();
            // Depth is always set here and overrides any depth from the spec's position, since
            // this path decides depth by measurement.
            part.Position.Depth = depth;
            return part.Insert() ? part : null;
        }

        // One re-creation attempt at a given depth. Null when Tekla rejects
        // the insert or it throws.
        static Part? TryInsertSlab(
            Position.DepthEnum depth, BatchPartSpec spec,
            IReadOnlyList<PointDto> points, ILogger logger)
        {
            try
            {
                return InsertSlab(depth, spec, points);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex, "slab parts[{Index}]: re-creating with depth {Depth} threw.",
                    spec.Index, depth);
                return null;
            }
        }
    }
}
