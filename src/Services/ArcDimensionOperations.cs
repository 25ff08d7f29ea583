/*
 * Plans and, unless it is a dry run, creates an angle, radius or curved dimension in one drawing
 * view, then reports what Tekla stored. PlanOrCreate hands the request to ArcDimensionPlanner,
 * lists every planned point in view and sheet coordinates with frame checks, and converts the
 * paper distance. It then either returns a dry-run result at once or builds the objects through
 * CreateObjects and the per-kind builders. Building fills a shared list of Created records, one
 * per object attempted, and RowFor reads those back inside the after-commit callback to compare
 * stored points and distance with the planned ones. The warnings list passed in is appended to
 * throughout and ends up in the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using DrawingAngleDimension = Tekla.Structures.Drawing.AngleDimension;
using DrawingAngleDimensionAttributes = Tekla.Structures.Drawing.AngleDimensionAttributes;
using DrawingAngleTypes = Tekla.Structures.Drawing.AngleTypes;

namespace TeklaMcpServer.Services;

/// <summary>
/// Angle, radius and curved (arc) dimensions planned from the arc's own
/// points.
/// </summary>
/// <remarks>
/// <para>
/// <b>No part association, stated plainly:</b> these three Tekla types
/// take <b>points, not parts</b> as the dimension geometry
/// (<c>AngleDimension.Origin/Point1/Point2</c>,
/// <c>RadiusDimension.ArcPoint1..3</c>,
/// <c>CurvedDimensionSetHandler.CreateCurvedDimensionSetOrthogonal/Radial(view, 3 points, …)</c>).
/// So a dimension of this family is positioned by the
/// model's points but does NOT follow the model when the drawing updates.
/// The response says so (<c>fromAnchors</c>).
/// </para>
/// <para>
/// <b>Units, per type:</b>
/// </para>
/// <list type="bullet">
///   <item><description><c>AngleDimension(view, origin, p1, p2, <b>distance</b>, attrs)</c> —
///     <b>paper mm, as passed</b>. Trimble's own sample writes
///     <c>distanceToBeAdded / view.Attributes.Scale</c>, i.e. it
///     treats the value as being in view units; here the value is
///     passed as is.</description></item>
///   <item><description><c>RadiusDimension(view, p1,p2,p3, <b>distance</b>, attrs)</c> —
///     <b>paper mm, as passed</b>; Tekla stores the distance
///     negated.</description></item>
///   <item><description><c>CurvedDimensionSetHandler.CreateCurvedDimensionSet(Orthogonal|Radial)(view,
///     3 ArcPoints, PointList distancePoints, <b>double distance</b>,
///     attrs)</c> — <b>paper mm, as passed</b>, for both. Radial also exposes
///     <c>CurvedDimensionSetRadialAttributes.CurvedDimensionType</c>
///     (analysis/manufacturing bending).</description></item>
/// </list>
/// <para>
/// Whether Tekla draws the dimension on the outer or the inner side of
/// the arc is not controlled here; the verification step is looking at
/// the result in Tekla, and the response says that.
/// </para>
/// </remarks>
internal static class ArcDimensionOperations
{
    /// <summary>
    /// Tolerance for the read-back match: half a millimetre.
    /// </summary>
    private const double ToleranceMm = 0.5;

    /// <summary>
    /// The steps run in this order: plan, frame and scale checks, point listing, then either the
    /// dry-run return or creation. The scale check throws before any object is built, even on a dry
    /// run. The method returns Done for a dry run or when creation failed with nothing recorded.
    /// Otherwise it returns AfterCommit, so the read-back only happens once the caller has
    /// committed.
    /// </summary>
    public static PendingDrawingWrite<CreateDimensionResultDto> PlanOrCreate(
        Tekla.Structures.Drawing.Drawing drawing,
        Tekla.Structures.Drawing.ContainerView sheet,
        string handleText,
        Tekla.Structures.Drawing.ViewBase view,
        IReadOnlyList<PlannedDimensionPoint> input,
        ValidatedDimensionRequest request,
        bool fromAnchors,
        bool dryRun,
        List<string> warnings)
    {
        string kind = request.Kind;
        // The planner gets the request's arc points relabelled arcPoints[0], arcPoints[1] and so
        // on, with Z forced to 0, or null when the request has none. Its Origin, Point1/Point2,
        // Direction1/Direction2, ArcPoints, DimensionPoints, centre and ComputedValue drive
        // everything below.
        ArcDimensionPlan plan = ArcDimensionPlanner.Plan(
            kind,
            input,
            request.ArcPoints?
                .Select((p, i) => new PlannedDimensionPoint($"arcPoints[{i.ToString(CultureInfo.InvariantCulture)}]", p.X, p.Y, 0))
                .ToList(),
            request.Directions);
        // Planner warnings are added first so they lead the list in the response.
        warnings.AddRange(plan.Warnings);

        // viewId may be null when the view has no readable id; it is passed on as is.
        int? viewId = DrawingViews.TryGetId(view);
        string description = DrawingViews.Describe(view);
        bool viewIsSheet = DrawingViews.IsSheet(view);
        DrawingBoxDto? viewFrame = null;
        bool frameUnavailable = false;
        // A sheet-level view has no frame of its own to test against, so the frame is only fetched
        // for real views.
        if (!viewIsSheet)
        {
            // If SheetFrame throws, viewFrame stays null and frameUnavailable stays false, so
            // neither the outside-frame count nor the unchecked-frame warning appears later.
            try
            {
                viewFrame = DrawingViews.SheetFrame(view);
                // A null frame means its size could not be had; frameUnavailable records that so
                // the later message can explain the skipped check.
                frameUnavailable = viewFrame == null;
            }
            catch (Exception)
            {
            }
        }

        // Paper scale → view scale, per the documented per-type rule.
        double? scale = viewIsSheet ? 1.0 : DrawingViews.TryGetScale(view);
        // A missing, zero or negative scale stops the call with an ArgumentException before any
        // point is converted or any object created, dry run or not.
        if (scale is null or <= 0)
        {
            throw new ArgumentException(
                $"The scale of {description} could not be read, so distancePaperMm cannot " +
                $"be converted into the units Tekla takes for a {kind} dimension. Nothing was done.");
        }

        // Every point the dimension is built from, listed in view space
        // and on the sheet.
        List<PlannedDimensionPoint> tagPoints = new();
        // Each kind lists a different set of points, and every entry in tagPoints becomes one row
        // in the response.
        switch (kind)
        {
            case "angle":
                tagPoints.Add(plan.Origin);
                // The angle's origin is always listed; in the direction form Point1 and Point2 are
                // null and only the origin appears.
                if (plan.Point1 is not null && plan.Point2 is not null)
                {
                    tagPoints.Add(plan.Point1);
                    tagPoints.Add(plan.Point2);
                }
                break;
            case "radius":
                // Each arc point's source is prefixed with its 1-based position: a source S on the
                // second point becomes "arc 2: S".
                tagPoints.AddRange(plan.ArcPoints.Select((p, i) => p with { Source = $"arc {i + 1}: {p.Source}" }));
                break;
            default:
                // Curved sets list the three arc points and then the points to be dimensioned, in
                // that order.
                tagPoints.AddRange(plan.ArcPoints.Select((p, i) => p with { Source = $"arc {i + 1}: {p.Source}" }));
                tagPoints.AddRange(plan.DimensionPoints);
                break;
        }

        List<DimensionPointResultDto> rows = new();
        int pointsOutsideFrame = 0;
        // Each point yields exactly one row. A conversion that throws still adds the row, with a
        // null sheet point, plus a warning naming the point's source.
        foreach (PlannedDimensionPoint point in tagPoints)
        {
            Tekla.Structures.Geometry3d.Point modelPoint =
                new(point.X, point.Y, point.Z);
            DrawingSpacePointDto? sheetPoint = null;
            try
            {
                // The point in the view, converted onto the sheet.
                Tekla.Structures.Geometry3d.Point sheetModelPoint =
                    DrawingViews.ViewToSheet(sheet, view, modelPoint);
                sheetPoint = DrawingViews.SheetPoint(sheetModelPoint);
                // A point is counted as outside only when a frame was obtained, and the test uses
                // the sheet-space point rather than the paper DTO.
                if (viewFrame is not null && !DrawingViews.Contains(viewFrame, sheetModelPoint))
                {
                    pointsOutsideFrame++;
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"{point.Source}: converting to the sheet failed ({ex.Message}).");
            }

            // The planned point's Z is carried through unchanged next to the view tag.
            rows.Add(new DimensionPointResultDto(
                point.Source,
                DrawingViews.TagPoint(view, modelPoint),
                sheetPoint,
                point.Z));
        }

        // At most one frame warning is added, and a count of outside points takes precedence over
        // the note that the frame could not be checked.
        if (pointsOutsideFrame > 0)
        {
            warnings.Add(
                $"{pointsOutsideFrame.ToString(CultureInfo.InvariantCulture)} point(s) land outside the view's frame on " +
                "the sheet: check the view and anchors.");
        }
        else if (frameUnavailable)
        {
            warnings.Add(
                "Whether the points lie inside the view's frame was not checked: the view's paper frame has no size " +
                "(a closed drawing reports a zero box for every view; on an open drawing a zero box is a view " +
                "Tekla does not print).");
        }

        // fromAnchors only adds the no-association warning; the points themselves arrived already
        // resolved in input.
        if (fromAnchors)
        {
            warnings.Add(
                "Angle, radius and curved dimensions take points only (no part association in the API), so this " +
                "dimension is not associated with a part: it will not follow the model when the drawing updates. " +
                "start/end anchors are the AS-BUILT end faces on the reference line (each point's source says how " +
                "far it lies from the reference-line end).");
        }

        // The centre is only reported when the planner produced both coordinates, and it is tagged
        // as a view point with Z 0.
        DrawingSpacePointDto? centre = plan.CentreX is { } cx && plan.CentreY is { } cy
            ? DrawingViews.TagPoint(view, new Tekla.Structures.Geometry3d.Point(cx, cy, 0))
            : null;

        double paper = request.DistancePaperMm;
        (double distance, double factor) = ArcDimensionPlanner.DistanceToTekla(kind, paper, scale.Value);
        // This unit text only feeds the messages; it does not affect the value passed.
        string unit = kind switch
        {
            "angle" => "paper mm as is (AngleDimension takes paper mm: Trimble's sample divides a view distance by the scale; verified live)",
            "radius" => "paper mm as is (RadiusDimension takes paper mm, verified live 2026-10-08; Tekla stores it negated)",
            _ => "paper mm as is (CurvedDimensionSetBase.Distance takes paper mm, verified live 2026-10-09 for orthogonal and radial)",
        };
        // The text ends with a space because every message appends the following sentence straight
        // after it.
        string verification =
            "Which side of the arc Tekla draws on is not controlled here; check the result in Tekla. ";

        // Built once so the dry-run and created messages describe the dimension in the same words.
        string what = Describe(kind, request, plan);
        // A dry run returns before CreateObjects, so no object, tag or commit happens and objects
        // is null in the result.
        if (dryRun)
        {
            return PendingDrawingWrite<CreateDimensionResultDto>.Done(Outcome(
                success: true,
                drawing,
                handleText,
                viewId,
                description,
                dryRun: true,
                paper,
                distance,
                rows,
                centre,
                warnings,
                kind,
                plan,
                objects: null,
                committed: false,
                saved: false,
                message: "DRY RUN: nothing was created. " +
                         $"{what} would go in {description}, distance {paper.ToString(CultureInfo.InvariantCulture)} paper mm, " +
                         $"passed to Tekla as {unit}. The points Tekla would be given are listed in view space (model mm) " +
                         $"and on the sheet (paper mm). {verification}Then repeat with dryRun=false."));
        }

        List<Created> created = new();
        // CreateObjects returns the first error text or null, and fills created with one entry per
        // object whose insert or handler call was reached.
        string? failure = CreateObjects(view, plan, request, distance, created);

        // Only a failure before any Created entry was recorded ends here, such as an exception
        // from a constructor, attributes or Enum.Parse; the objects list built here is therefore
        // empty. A failed Insert or a null from the curved handler records an entry and goes on to
        // the commit path, where success comes out false.
        if (failure is not null && created.Count == 0)
        {
            return PendingDrawingWrite<CreateDimensionResultDto>.Done(Outcome(
                success: false,
                drawing,
                handleText,
                viewId,
                description,
                dryRun: false,
                paper,
                distance,
                rows,
                centre,
                warnings,
                kind,
                plan,
                objects: created.Select(c => RowFor(c, plan, request, paper, factor, view)).ToList(),
                committed: false,
                saved: false,
                message: failure + " Nothing was committed."));
        }

        // An object that exists but is untagged only warns when TryTag gave an error text; the
        // dimension stays in place either way.
        foreach (Created c in created.Where(c => c.Object is not null && !c.Tagged))
        {
            if (c.TagError is not null)
            {
                warnings.Add(
                    $"The MCP_CREATED provenance tag was not written on the {c.Type} " +
                    $"({c.TagError}); the dimension itself was created.");
            }
        }

        // Everything that reads objects back is deferred to this callback. It receives the commit
        // result, which supplies the committed, saved and description parts of the message.
        return PendingDrawingWrite<CreateDimensionResultDto>.AfterCommit(commit =>
        {
            // Read every object back and compare the points it stores with
            // the ones passed.
            var objectRows = created.Select(c => RowFor(c, plan, request, paper, factor, view, readBack: true, warnings: warnings)).ToList();
            // Success means every recorded entry holds an object. With "both" requested, one set
            // made and the other refused by the handler gives "PARTLY created".
            bool allObjectsCreated = created.All(c => c.Object is not null);
            // Only rows with both a type and an id are named, e.g. "CurvedDimensionSetOrthogonal
            // id 123, CurvedDimensionSetRadial id 124".
            string createdDescription = string.Join(
                ", ",
                objectRows.Where(o => o.Type is not null && o.Id is not null).Select(o => $"{o.Type} id {o.Id!.Value.ToString(CultureInfo.InvariantCulture)}"));
            return Outcome(
                success: allObjectsCreated,
                drawing,
                handleText,
                viewId,
                description,
                dryRun: false,
                paper,
                distance,
                rows,
                centre,
                warnings,
                kind,
                plan,
                objects: objectRows,
                committed: commit.Committed,
                saved: commit.Saved,
                message:
                    (allObjectsCreated ? "Created " : "PARTLY created ") +
                    $"{what} ({createdDescription}) in {description}, distance {paper.ToString(CultureInfo.InvariantCulture)} paper mm passed " +
                    $"to Tekla as {unit}. {commit.Describe()} {(failure is null ? string.Empty : failure + " ")}{verification}" +
                    "Select it in Tekla and delete it, or use obdedor_delete_drawing_objects createdByMcp=true, if it is wrong.");
        });
    }

    /// <summary>
    /// The result handed back to the caller; the first object's row, if
    /// any, supplies the id, distance and tag fields.
    /// </summary>
    private static CreateDimensionResultDto Outcome(
        bool success,
        Tekla.Structures.Drawing.Drawing drawing,
        string handleText,
        int? viewId,
        string description,
        bool dryRun,
        double paper,
        double distance,
        List<DimensionPointResultDto> rows,
        DrawingSpacePointDto? centre,
        List<string> warnings,
        string kind,
        ArcDimensionPlan plan,
        IReadOnlyList<ArcDimensionRowDto>? objects,
        bool committed,
        bool saved,
        string message)
    {
        // A dry run or a failure with no rows leaves first null, so the id, read-back distance,
        // honoured flag and tag fields are all null. With two curved sets, only the first one's
        // fields appear at this level; the full list stays in objects.
        ArcDimensionRowDto? first = objects is { Count: > 0 } ? objects[0] : null;
        // paper fills two fields and the Tekla distance one; an empty warnings list is sent as
        // null rather than as an empty list.
        return new CreateDimensionResultDto(
            handleText,
            drawing.Mark,
            dryRun,
            success,
            viewId,
            description,
            null,
            null,
            null,
            paper,
            paper,
            distance,
            rows,
            0,
            first?.Id,
            first?.DistanceReadBackPaperMm,
            first?.DistanceHonoured,
            first?.Tagged,
            first?.TagError,
            committed,
            saved,
            warnings.Count == 0 ? null : warnings,
            message,
            kind,
            plan.ComputedValue,
            plan.ComputedUnit,
            centre,
            objects);
    }

    private static string Describe(string kind, ValidatedDimensionRequest request, ArcDimensionPlan plan)
    {
        // The "0.##" format keeps at most two decimals and drops trailing zeros, e.g. 90.0 becomes
        // "90" and 12.3456 becomes "12.35".
        string value = plan.ComputedValue.ToString("0.##", CultureInfo.InvariantCulture);
        // The curved text names the requested curved type and the number of dimensioned points,
        // and uses ComputedValue as the arc radius.
        return kind switch
        {
            "angle" => $"an angle dimension of {value} degrees (computed from the points; Tekla draws what it measures)",
            "radius" => $"a radius dimension of {value} mm (computed from the arc points)",
            _ => $"a curved dimension ({request.CurvedType}) of {plan.DimensionPoints.Count.ToString(CultureInfo.InvariantCulture)} point(s) on " +
                 $"an arc of radius {value} mm",
        };
    }

    /// <summary>
    /// The creation calls themselves. Each creation call catches
    /// <see cref="Exception"/>: a refusal by Tekla and a <c>null</c> from
    /// the curved-set handler are both reported, nothing is guessed.
    /// </summary>
    private static string? CreateObjects(
        Tekla.Structures.Drawing.ViewBase view,
        ArcDimensionPlan plan,
        ValidatedDimensionRequest request,
        double distance,
        List<Created> created)
    {
        // Dispatch is on kind, and any kind other than angle or radius is treated as curved.
        switch (request.Kind)
        {
            case "angle":
                return CreateAngle(view, plan, request, distance, created);
            case "radius":
                return CreateRadius(view, plan, request, distance, created);
            default:
                // With "both", the orthogonal set is built first, and its error returns at once
                // without trying the radial set.
                if (request.CurvedType is "orthogonal" or "both")
                {
                    string? error = CreateCurvedOrthogonal(view, plan, request, distance, created);
                    if (error is not null)
                    {
                        return error;
                    }
                }

                if (request.CurvedType is "radial" or "both")
                {
                    // A radial error after an orthogonal success is returned as is, and the
                    // orthogonal entry stays in created, giving a partial result.
                    return CreateCurvedRadial(view, plan, request, distance, created);
                }

                // Reached when an orthogonal-only request succeeded, or when the curved type is
                // none of orthogonal, radial or both.
                return null;
        }
    }

    /// <summary>
    /// Keeps Z from the plan, unlike the Flatten helpers, which use only X and Y.
    /// </summary>
    private static Tekla.Structures.Geometry3d.Point P(PlannedDimensionPoint p) => new(p.X, p.Y, p.Z);

    private static string? CreateAngle(
        Tekla.Structures.Drawing.ViewBase view,
        ArcDimensionPlan plan,
        ValidatedDimensionRequest request,
        double distance,
        List<Created> created)
    {
        DrawingAngleDimension dimension;
        try
        {
            // Attributes load from the named settings. Enum.Parse below is case-sensitive and
            // throws on an unknown name, which the catch reports as Tekla refusing the build.
            DrawingAngleDimensionAttributes attributes = new(request.Settings);
            if (request.AngleFormat is { } format)
            {
                attributes.Type = (DrawingAngleTypes)Enum.Parse(
                    typeof(DrawingAngleTypes),
                    format);
            }

            if (request.Arrowhead is { } arrow)
            {
                // Only the arrowhead's head type is overridden; its other properties come from the
                // loaded settings.
                attributes.Arrowhead.Head = (Tekla.Structures.Drawing.ArrowheadTypes)Enum.Parse(
                    typeof(Tekla.Structures.Drawing.ArrowheadTypes),
                    arrow);
            }

            // The point form is used when both points exist. Otherwise the direction form is used,
            // which relies on the planner having set Direction1 and Direction2, with the vectors
            // built from their X and Y and Z set to 0.
            dimension = plan.Point1 is not null && plan.Point2 is not null
                ? new DrawingAngleDimension(view, P(plan.Origin), P(plan.Point1), P(plan.Point2), distance, attributes)
                : new DrawingAngleDimension(
                    view,
                    P(plan.Origin),
                    new Tekla.Structures.Geometry3d.Vector(plan.Direction1!.Value.X, plan.Direction1.Value.Y, 0),
                    new Tekla.Structures.Geometry3d.Vector(plan.Direction2!.Value.X, plan.Direction2.Value.Y, 0),
                    distance,
                    attributes);
        }
        catch (Exception ex)
        {
            return $"Tekla refused to build the AngleDimension (settings '{request.Settings}'): {ex.GetType().Name}: {ex.Message}.";
        }

        // Insert runs here, and its boolean result picks the path in InsertAndTag.
        return InsertAndTag("AngleDimension", dimension, dimension.Insert(), created);
    }

    private static string? CreateRadius(
        Tekla.Structures.Drawing.ViewBase view,
        ArcDimensionPlan plan,
        ValidatedDimensionRequest request,
        double distance,
        List<Created> created)
    {
        Tekla.Structures.Drawing.RadiusDimension dimension;
        try
        {
            Tekla.Structures.Drawing.RadiusDimensionAttributes attributes = new(request.Settings);
            if (request.Arrowhead is { } arrow)
            {
                attributes.Arrowhead.Head = (Tekla.Structures.Drawing.ArrowheadTypes)Enum.Parse(
                    typeof(Tekla.Structures.Drawing.ArrowheadTypes),
                    arrow);
            }

            // The three arc points are passed in planner order; indices 0 to 2 are read, so
            // ArcPoints must hold at least three.
            dimension = new Tekla.Structures.Drawing.RadiusDimension(
                view,
                P(plan.ArcPoints[0]),
                P(plan.ArcPoints[1]),
                P(plan.ArcPoints[2]),
                distance,
                attributes);
        }
        catch (Exception ex)
        {
            return $"Tekla refused to build the RadiusDimension (settings '{request.Settings}'): {ex.GetType().Name}: {ex.Message}.";
        }

        return InsertAndTag("RadiusDimension", dimension, dimension.Insert(), created);
    }

    /// <summary>
    /// A failed insert is recorded with no object and the text from DescribeFailure, so RowFor
    /// later reports it by type and error. A successful one is tagged, and a tagging failure is
    /// kept in the record rather than returned as an error.
    /// </summary>
    private static string? InsertAndTag(string type, Tekla.Structures.Drawing.DatabaseObject dimension, bool inserted, List<Created> created)
    {
        if (!inserted)
        {
            string failure = DrawingWrites.DescribeFailure(dimension, "Insert");
            created.Add(new Created(type, null, failure, false, null));
            return $"The {type} was not created: {failure}";
        }

        bool tagged = DrawingProvenance.TryTag(dimension, out string? tagError);
        created.Add(new Created(type, dimension, null, tagged, tagError));
        return null;
    }

    private static string? CreateCurvedOrthogonal(
        Tekla.Structures.Drawing.ViewBase view,
        ArcDimensionPlan plan,
        ValidatedDimensionRequest request,
        double distance,
        List<Created> created)
    {
        Tekla.Structures.Drawing.CurvedDimensionSetOrthogonal? set;
        try
        {
            Tekla.Structures.Drawing.CurvedDimensionSetOrthogonal.CurvedDimensionSetOrthogonalAttributes attributes =
                new(request.Settings);
            if (request.Arrowhead is { } arrow)
            {
                attributes.Arrowhead.Head = (Tekla.Structures.Drawing.ArrowheadTypes)Enum.Parse(
                    typeof(Tekla.Structures.Drawing.ArrowheadTypes),
                    arrow);
            }

            // The handler returns the set instead of needing an Insert call, so a null result,
            // handled in FromHandler, signals failure. The dimensioned points go in as a PointList
            // in plan order.
            set = new Tekla.Structures.Drawing.CurvedDimensionSetHandler()
                .CreateCurvedDimensionSetOrthogonal(
                    view,
                    P(plan.ArcPoints[0]),
                    P(plan.ArcPoints[1]),
                    P(plan.ArcPoints[2]),
                    ToPointList(plan),
                    distance,
                    attributes);
        }
        catch (Exception ex)
        {
            return $"Tekla refused to build the CurvedDimensionSetOrthogonal (settings '{request.Settings}'): {ex.GetType().Name}: {ex.Message}.";
        }

        return FromHandler("CurvedDimensionSetOrthogonal", set, created);
    }

    private static string? CreateCurvedRadial(
        Tekla.Structures.Drawing.ViewBase view,
        ArcDimensionPlan plan,
        ValidatedDimensionRequest request,
        double distance,
        List<Created> created)
    {
        Tekla.Structures.Drawing.CurvedDimensionSetRadial? set;
        try
        {
            Tekla.Structures.Drawing.CurvedDimensionSetRadial.CurvedDimensionSetRadialAttributes attributes =
                new(request.Settings);
            // DimensionType and CurvedMeasure are applied only to the radial set; the orthogonal
            // attributes take just the settings and arrowhead.
            if (request.DimensionType is { } dim)
            {
                attributes.DimensionType = (Tekla.Structures.Drawing.DimensionSetBaseAttributes.DimensionTypes)Enum.Parse(
                    typeof(Tekla.Structures.Drawing.DimensionSetBaseAttributes.DimensionTypes),
                    dim);
            }

            if (request.CurvedMeasure is { } measure)
            {
                attributes.CurvedDimensionType = (Tekla.Structures.Drawing.DimensionSetBaseAttributes.CurvedDimensionTypes)Enum.Parse(
                    typeof(Tekla.Structures.Drawing.DimensionSetBaseAttributes.CurvedDimensionTypes),
                    measure);
            }

            if (request.Arrowhead is { } arrow)
            {
                attributes.Arrowhead.Head = (Tekla.Structures.Drawing.ArrowheadTypes)Enum.Parse(
                    typeof(Tekla.Structures.Drawing.ArrowheadTypes),
                    arrow);
            }

            set = new Tekla.Structures.Drawing.CurvedDimensionSetHandler()
                .CreateCurvedDimensionSetRadial(
                    view,
                    P(plan.ArcPoints[0]),
                    P(plan.ArcPoints[1]),
                    P(plan.ArcPoints[2]),
                    ToPointList(plan),
                    distance,
                    attributes);
        }
        catch (Exception ex)
        {
            return $"Tekla refused to build the CurvedDimensionSetRadial (settings '{request.Settings}'): {ex.GetType().Name}: {ex.Message}.";
        }

        return FromHandler("CurvedDimensionSetRadial", set, created);
    }

    /// <summary>
    /// Mirrors InsertAndTag for the curved handler. A null set still records a Created entry with a
    /// fixed error text, so its row appears, and the returned message points at the settings name
    /// and distinct points.
    /// </summary>
    private static string? FromHandler(string type, Tekla.Structures.Drawing.CurvedDimensionSetBase? set, List<Created> created)
    {
        if (set is null)
        {
            created.Add(new Created(type, null, "CreateCurvedDimensionSet returned null", false, null));
            return $"Tekla did not create the {type} (the handler returned null: check the settings name and that the points are distinct in the view).";
        }

        bool tagged = DrawingProvenance.TryTag(set, out string? tagError);
        created.Add(new Created(type, set, null, tagged, tagError));
        return null;
    }

    private static Tekla.Structures.Drawing.PointList ToPointList(ArcDimensionPlan plan)
    {
        // Copies DimensionPoints in order, keeping their Z; an empty plan list gives an empty
        // PointList.
        Tekla.Structures.Drawing.PointList list = new();
        foreach (PlannedDimensionPoint p in plan.DimensionPoints)
        {
            list.Add(P(p));
        }

        return list;
    }

    /// <summary>
    /// Builds the row for one created object and, on a real run, compares
    /// the points it STORES with the ones passed.
    /// </summary>
    private static ArcDimensionRowDto RowFor(
        Created c,
        ArcDimensionPlan plan,
        ValidatedDimensionRequest request,
        double paperMm,
        double factor,
        Tekla.Structures.Drawing.ViewBase view,
        bool readBack = false,
        List<string>? warnings = null)
    {
        // Objects that were not created, and every row built without readBack, get a row with just
        // the type and the recorded error; all later fields stay null.
        if (c.Object is null || !readBack)
        {
            return new ArcDimensionRowDto(c.Type, null, false, c.Error, null, null,
                null, null, null, null, null, null, null);
        }

        int? id = DrawingViews.TryGetId(c.Object);
        double? distance = null;
        bool? distanceHonoured = null;
        IReadOnlyList<DrawingSpacePointDto>? readBackPoints = null;
        bool? pointsMatch = null;
        int? storedDimensionPointCount = null;
        double? angleRead = null;
        string? angleInterpretation = null;

        // The switch matches the object's runtime type, and an object of none of the three types
        // keeps every read-back field null.
        switch (c.Object)
        {
            case Tekla.Structures.Drawing.AngleDimension ad:
                // Origin, both points and the distance are read in one TryReadBack call, so a
                // failure in any of them leaves all four unread and only adds a warning.
                if (DrawingWrites.TryReadBack(ad, () => (ad.Origin, ad.Point1, ad.Point2, ad.Distance), out var a, out string? pointsError))
                {
                    var (origin, p1, p2, stored) = a;
                    distance = stored;
                    readBackPoints = new[] { origin, p1, p2 }.Select(p => DrawingViews.TagPoint(view, p)).ToList();
                    // In the direction form only the origin is compared, since the plan has no
                    // Point1 or Point2 to check against.
                    var expected = new List<PlannedDimensionPoint> { plan.Origin };
                    var declared = new List<Tekla.Structures.Geometry3d.Point> { origin };
                    if (plan.Point1 is not null && plan.Point2 is not null)
                    {
                        expected.Add(plan.Point1);
                        expected.Add(plan.Point2);
                        declared.Add(p1);
                        declared.Add(p2);
                    }

                    // Points are compared on X and Y only, flattened into coordinate pairs, within
                    // the half-millimetre tolerance.
                    pointsMatch = ArcDimensionPlanner.PointsMatch(
                        "angle",
                        Flatten(expected),
                        Flatten(declared),
                        ToleranceMm);
                }
                else
                {
                    warnings?.Add($"The angle dimension's points and distance could not be read back: {pointsError}");
                }

                // The angle Tekla reports, written onto the row only when
                // it could be read back.
                if (DrawingWrites.TryReadBack(ad, () => ad.GetAngle(), out double angle, out string? angleError))
                {
                    angleRead = angle;
                    // No warning on the angle comparison: the stored number
                    // is reported as read, and whether it agrees with the
                    // angle computed from the points, in degrees or in
                    // radians, is said on the row.
                    double expectedDegrees = plan.ComputedValue;
                    // Worked case for a planned 90 degrees, where the expected radians value is
                    // 1.5708: a reading of 90.3 is within 0.5 and counts as degrees, 1.571 is
                    // within 0.01 of the radians value, and 45 agrees with neither.
                    double expectedRadians = expectedDegrees * Math.PI / 180.0;
                    angleInterpretation =
                        Math.Abs(angle - expectedDegrees) <= ToleranceMm
                            ? $"agrees with the computed angle in degrees"
                            : Math.Abs(angle - expectedRadians) <= 0.01
                                ? $"agrees with the computed angle in RADIANS"
                                : $"does NOT agree with the computed angle ({expectedDegrees.ToString("0.##", CultureInfo.InvariantCulture)} degrees = " +
                                  $"{expectedRadians.ToString("0.####", CultureInfo.InvariantCulture)} rad): check the dimension in Tekla";
                }
                else
                {
                    warnings?.Add($"AngleDimension.GetAngle could not be read back: {angleError}");
                }

                break;
            case Tekla.Structures.Drawing.RadiusDimension rd:
                // Same pattern as the angle: the three arc points and the distance come from one
                // read-back and are compared in plan order.
                if (DrawingWrites.TryReadBack(rd, () => (rd.ArcPoint1, rd.ArcPoint2, rd.ArcPoint3, rd.Distance), out var r, out string? arcError))
                {
                    var (p1, p2, p3, stored) = r;
                    distance = stored;
                    readBackPoints = new[] { p1, p2, p3 }.Select(p => DrawingViews.TagPoint(view, p)).ToList();
                    pointsMatch = ArcDimensionPlanner.PointsMatch(
                        "radius",
                        Flatten(plan.ArcPoints),
                        Flatten([p1, p2, p3]),
                        ToleranceMm);
                }
                else
                {
                    warnings?.Add($"The radius dimension's arc points and distance could not be read back: {arcError}");
                }

                break;
            case Tekla.Structures.Drawing.CurvedDimensionSetBase cds:
                // Curved sets also report how many dimension points they hold, read in the same
                // call as the arc points and distance.
                if (DrawingWrites.TryReadBack(
                        cds,
                        () => (cds.ArcPoint1, cds.ArcPoint2, cds.ArcPoint3, cds.Distance, cds.DimensionPoints.Count),
                        out var c2,
                        out string? curvedError))
                {
                    var (p1, p2, p3, stored, count) = c2;
                    distance = stored;
                    storedDimensionPointCount = count;
                    readBackPoints = new[] { p1, p2, p3 }.Select(p => DrawingViews.TagPoint(view, p)).ToList();
                    pointsMatch = ArcDimensionPlanner.PointsMatch(
                        "curved",
                        Flatten(plan.ArcPoints),
                        Flatten([p1, p2, p3]),
                        ToleranceMm);
                    // A count that differs from the plan only warns. The row still carries the
                    // stored count, and pointsMatch covers the arc points alone.
                    if (count != plan.DimensionPoints.Count)
                    {
                        warnings?.Add(
                            $"The {c.Type} holds {count.ToString(CultureInfo.InvariantCulture)} dimension point(s) in the database; " +
                            $"{plan.DimensionPoints.Count.ToString(CultureInfo.InvariantCulture)} were passed.");
                    }
                }
                else
                {
                    warnings?.Add($"The {c.Type}'s arc points and distance could not be read back: {curvedError}");
                }

                break;
        }

        // Only a distance that was read back is converted and judged; otherwise distance and
        // distanceHonoured stay null.
        if (distance is { } stored2)
        {
            // The stored value is turned back into paper mm with the factor from DistanceToTekla,
            // and the row keeps this paper value, not the raw one.
            double paperRead = stored2 / factor;
            distance = paperRead;
            // CompareDistance decides whether the distance read back is the
            // one passed; a reason it gives alongside a match is passed on.
            var (honoured, reason) = ArcDimensionPlanner.CompareDistance(
                request.Kind,
                paperMm,
                paperRead,
                ToleranceMm);
            distanceHonoured = honoured;
            if (!honoured)
            {
                // The warning prints the raw stored value, its paper equivalent, and paperMm times
                // factor as the value passed.
                warnings?.Add(
                    $"Tekla stored a distance of {stored2.ToString("0.##", CultureInfo.InvariantCulture)} for the {c.Type} " +
                    $"({paperRead.ToString("0.##", CultureInfo.InvariantCulture)} paper mm), not the " +
                    $"{(paperMm * factor).ToString("0.##", CultureInfo.InvariantCulture)} passed.");
            }
            else if (reason is not null)
            {
                warnings?.Add($"{c.Type}: {reason}");
            }
        }

        // A null pointsMatch, left by a failed read-back, does not warn here, because the
        // read-back warning above already covers it.
        if (pointsMatch is false)
        {
            warnings?.Add(
                $"The {c.Type}'s points read back from the database differ from the ones passed by more than " +
                $"{ToleranceMm.ToString(CultureInfo.InvariantCulture)} mm.");
        }

        return new ArcDimensionRowDto(
            c.Type,
            id,
            true,
            null,
            c.Tagged,
            c.TagError,
            distance,
            distanceHonoured,
            readBackPoints,
            pointsMatch,
            storedDimensionPointCount,
            angleRead,
            angleInterpretation);
    }

    /// <summary>
    /// Flattening drops Z: points (1,2,5) and (3,4,0) become [1, 2, 3, 4], so PointsMatch compares
    /// plan and stored coordinates index by index in the same order.
    /// </summary>
    private static double[] Flatten(IReadOnlyList<PlannedDimensionPoint> points)
        => points.SelectMany(p => new[] { p.X, p.Y }).ToArray();

    /// <summary>
    /// Same layout for Tekla points, so both sides line up element for element.
    /// </summary>
    private static double[] Flatten(IReadOnlyList<Tekla.Structures.Geometry3d.Point> points)
        => points.SelectMany(p => new[] { p.X, p.Y }).ToArray();

    /// <summary>An object the kernel created (or tried to), with what happened.</summary>
    private sealed record Created(string Type, Tekla.Structures.Drawing.DatabaseObject? Object, string? Error, bool Tagged, string? TagError);
}
