using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Sets what a view DRAWS. A Tekla model view displays only what lies inside its WORK AREA: a part
/// outside it is silently left off, and no error is raised.
///
/// A 3D view also has a depth: ViewDepthUp/ViewDepthDown, the slice either side of the view plane,
/// along the normal of ViewCoordinateSystem.AxisX × AxisY. Whether a part is drawn depends on both.
/// </summary>
internal static class ViewWorkAreaOperations
{
    /// <summary>Parts read per call. A model past this is simply not fully known.</summary>
    public const int MaxParts = 100_000;

    /// <summary>A target list longer than this is matched by ids and guids in one walk over the model's
    /// parts, which is far cheaper than one lookup per name; a handful of named objects stays targeted.</summary>
    internal const int ManyTargets = 300;

    /// <summary>The boxes of every part of the model, in global mm, and whether all were read.</summary>
    public static (List<PartBox> Parts, bool Complete) ReadPartBoxes(Model model, TimeSpan budget)
    {
        return ModelQueryOperations.WithAutoFetch(() =>
        {
            var parts = new List<PartBox>();
            var clock = Stopwatch.StartNew();
            var enumerator = model.GetModelObjectSelector()
                .GetAllObjectsWithType(new[] { typeof(Part) });

            while (enumerator.MoveNext())
            {
                // Checked before the part is read, so the list never holds more than MaxParts. A
                // model with exactly MaxParts parts and one more object still reports incomplete.
                if (parts.Count >= MaxParts || clock.Elapsed > budget)
                    return (parts, false);
                // A part whose points cannot be read gives no box and is skipped without making
                // the read incomplete.
                if (enumerator.Current is Part part && BoxOf(part) is { } box)
                    parts.Add(box);
            }

            return (parts, true);
        });
    }

    /// <summary>
    /// A part's box from its reference points (start/end points or outline), which hold the part's
    /// geometry in global coordinates. Not Part.GetSolid, which computes the real solid.
    /// </summary>
    private static PartBox BoxOf(Part part)
    {
        try
        {
            var points = ReferencePoints(part);
            // A part with no reference points has no box. Returning null keeps an empty Min/Max
            // out of the extent.
            if (points.Count == 0)
                return null;

            // The box is axis-aligned in global coordinates. A sloped member's box is larger than
            // the member.
            return new PartBox(
                part.Identifier.ID,
                new Vec3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new Vec3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The boxes of the parts that the targets select, without sweeping the whole model for a few targets.
    ///
    /// A target that names a part, an assembly (its main part and secondaries) or a component (each
    /// of its parts) is matched directly; one that names nothing else is skipped.
    /// </summary>
    internal static (List<PartBox> Parts, bool Complete) ReadTargetBoxes(
        Model model, IReadOnlyCollection<string> targets, TimeSpan budget)
    {
        var list = new List<PartBox>();
        var seen = new HashSet<int>();
        var clock = Stopwatch.StartNew();

        void Add(Part part)
        {
            // A part reached through two targets, for example once by its own id and once through
            // its assembly, gets only one box. An id is marked as seen even when it has no box, so
            // it is not retried.
            if (seen.Add(part.Identifier.ID) && BoxOf(part) is { } box)
                list.Add(box);
        }

        var names = targets.Select(t => t.Trim()).ToList();

        if (names.Count > ManyTargets)
        {
            var ids = new HashSet<int>();
            var guids = new HashSet<Guid>();
            foreach (var name in names)
            {
                if (ModelEditValidation.IsObjectId(name, out var id))
                    ids.Add(id);
                else if (Guid.TryParse(name, out var guid))
                    guids.Add(guid);
            }
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mIds = ModelQueryOperations.WithAutoFetch(() =>
            {
                var enumerator = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(Part) });
                while (enumerator.MoveNext())
                {
                    // The sweep shares the clock and budget with the per-target loop below, so a
                    // slow sweep leaves less time for it.
                    if (clock.Elapsed > budget)
                        return true;
                    if (enumerator.Current is Part candidate
                        && (ids.Contains(candidate.Identifier.ID)
                            || guids.Contains(candidate.Identifier.GUID)))
                    {
                        Add(candidate);
                        matched.Add(candidate.Identifier.ID.ToString(CultureInfo.InvariantCulture));
                        matched.Add(candidate.Identifier.GUID.ToString());
                    }
                }
                return false;
            });
            // True means the sweep ran out of time, so the result is partial and the remaining
            // targets are not tried.
            if (mIds)
                return (list, false);
            // Targets already found in the sweep are dropped here so the per-target loop below
            // resolves only what the sweep could not match, such as assembly or component names.
            // This avoids a second lookup for each of the many ids.
            names = names.Where(t =>
            {
                // Matched holds guids in Guid.ToString form, so a parsed guid is put in that same
                // form first; a guid given in upper case or with braces still counts as matched.
                // Ids pass through as typed and match the invariant-culture id text.
                var key = Guid.TryParse(t, out var guid) ? guid.ToString() : t;
                return !matched.Contains(key);
            }).ToList();
        }

        foreach (var target in names)
        {
            if (clock.Elapsed > budget)
                return (list, false);

            var resolved = ModelEditOperations.Resolve(model, target, out _);
            switch (resolved)
            {
                case Part part:
                    Add(part);
                    break;
                case Assembly assembly:
                    if (assembly.GetMainPart() is Part main) Add(main);
                    foreach (var secondary in assembly.GetSecondaries().OfType<Part>()) Add(secondary);
                    break;
                case BaseComponent component:
                    var children = component.GetChildren();
                    while (children.MoveNext())
                        if (children.Current is Part child) Add(child);
                    break;
            }
        }

        return (list, true);
    }

    private static List<Point> ReferencePoints(Part part)
    {
        switch (part)
        {
            case Beam beam:
                // Exactly two points: a column, beam or brace frames on its axis.
                return new List<Point>(2) { beam.StartPoint, beam.EndPoint };
            case ContourPlate plate:
            {
                var points = plate.Contour?.ContourPoints?.OfType<Point>().ToList();
                return points ?? new List<Point>();
            }
            case PolyBeam poly:
            {
                var points = poly.Contour?.ContourPoints?.OfType<Point>().ToList();
                return points ?? new List<Point>();
            }
            default:
                // One point, only for a part with no outline; it is the last resort.
                if (part.GetCoordinateSystem()?.Origin is { } origin)
                    return new List<Point>(1) { origin };
                return new List<Point>();
        }
    }

    private static List<View> PickViews(IReadOnlyList<string> names, string scope, List<string> warnings)
    {
        var all = Enumerate(ViewHandler.GetAllViews());

        if (names != null && names.Count > 0)
        {
            var chosen = new List<View>();
            foreach (var name in names)
            {
                // An exact ordinal match is tried first. The trimmed, case-insensitive match is
                // only a fallback, so a view named exactly as given wins over looser matches.
                var matches = all.Where(v => string.Equals(v.Name, name, StringComparison.Ordinal)).ToList();
                if (matches.Count == 0)
                    matches = all.Where(v => string.Equals(
                        v.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

                // A name that matches two or more views changes none of them, since it is not
                // known which one is meant.
                if (matches.Count == 1)
                    chosen.Add(matches[0]);
                else
                    warnings.Add(matches.Count == 0
                        ? $"No view named '{name}'. Views: {string.Join(", ", all.Select(v => $"'{v.Name}'").Take(30))}."
                        : $"{matches.Count} views are named '{name}'; none was changed.");
            }
            return chosen;
        }

        switch (scope)
        {
            case "active":
                // With names given, scope is ignored. Without names, an unknown scope is treated
                // as visible.
                var active = SafeActive();
                if (active is null)
                {
                    warnings.Add("No active view; nothing was changed. Open a view in Tekla, or pass scope='visible' or names.");
                    return new List<View>();
                }
                return new List<View> { active };

            case "all":
                return all;

            default:
                // "visible": the views behind the window, which is what the reviewer sees.
                return Enumerate(ViewHandler.GetVisibleViews());
        }
    }

    /// <summary>
    /// The work area of each chosen view, made to hold the parts. With no guids the target is the whole
    /// model's extent; with guids it is only those parts' extent, so a view that shows a few members opens
    /// framed on them.
    /// </summary>
    public static FitWorkAreaResultDto Fit(
        Model model, IReadOnlyList<string> names, string scope, string mode, double margin,
        IReadOnlyList<string> guids, bool dryRun, ILogger logger)
    {
        return GlobalPlane.Run(model, () =>
        {
            var warnings = new List<string>();

            var (parts, partsComplete) = ReadPartBoxes(model, TimeSpan.FromSeconds(30));
            if (!partsComplete)
                warnings.Add($"Only {parts.Count} parts were read (limit {MaxParts} or 30 s); parts beyond them may still lie outside.");

            (Vec3 Min, Vec3 Max)? target;
            // Given guids fit to exactly those parts; without them the whole model is fitted.
            var targetParts = parts;
            if (guids != null && guids.Count > 0)
            {
                var wanted = new HashSet<int>();
                foreach (var guid in guids)
                {
                    var resolved = ModelEditOperations.Resolve(model, guid, out var whyNot);
                    if (resolved is null)
                    {
                        warnings.Add($"'{guid}': {whyNot}");
                        continue;
                    }
                    switch (resolved)
                    {
                        case Assembly assembly:
                            // An assembly is its main part and its secondaries.
                            if (assembly.GetMainPart() is Part main) wanted.Add(main.Identifier.ID);
                            foreach (var secondary in assembly.GetSecondaries().OfType<Part>())
                                wanted.Add(secondary.Identifier.ID);
                            break;
                        default:
                            // A part or any other resolved object adds its own id. Only ids that
                            // also appear among the read part boxes take effect.
                            wanted.Add(resolved.Identifier.ID);
                            break;
                    }
                }
                // Parts beyond the read limit cannot be targeted, even when their guid resolved.
                targetParts = parts.Where(p => wanted.Contains(p.Id)).ToList();
                target = WorkAreaPlanner.Extent(targetParts);
                // With guids given, having nothing to fit is an error, because the caller asked
                // for specific members. With no guids, an empty model is a normal outcome and is
                // returned below.
                if (target is null)
                    throw new ModelEditValidationException(
                        "None of the given objects is a part with readable points; no view was changed.");
            }
            else
            {
                target = WorkAreaPlanner.Extent(parts);
                if (target is null)
                    return new FitWorkAreaResultDto(true, dryRun,
                        "The model has no parts, so there is nothing to fit the work area to.", mode, margin,
                        null, 0, partsComplete, Array.Empty<ViewWorkAreaRowDto>(), warnings);
            }

            var views = PickViews(names, scope, warnings);
            var rows = new List<ViewWorkAreaRowDto>();
            foreach (var view in views)
                rows.Add(Apply(view, mode, target.Value, targetParts, margin, parts, dryRun, logger));

            var changed = rows.Count(r => r.Changed);
            // Only a row whose read-back is false counts here. A row that was unchanged, or a dry
            // run whose read-back is null, does not lower the success flag.
            var notRead = rows.Count(r => r.ReadBack == false);
            var summary = views.Count == 0
                ? "No view was changed."
                : dryRun
                    ? $"Dry run: {changed} of {views.Count} view(s) would get a new work area or view depth. Nothing was changed."
                    : $"{changed} of {views.Count} view(s) got a new work area or view depth"
                      + (notRead > 0 ? $"; {notRead} did NOT read back" : "")
                      + ". Only views changed, not the model.";

            return new FitWorkAreaResultDto(
                notRead == 0, dryRun, summary, mode, margin,
                Box(target), parts.Count, partsComplete, rows, warnings);
        });
    }

    /// <summary>
    /// Grows the work area and the view depth of every VISIBLE view until it holds the given parts,
    /// so a part this call made or changed is drawn. Only visible views are touched, in "grow" mode.
    /// </summary>
    public static List<string> AutoGrow(Model model, double margin, IReadOnlyCollection<string> targets, ILogger logger)
    {
        return GlobalPlane.Run(model, () =>
        {
            var notes = new List<string>();
            // Checked before listing views or reading parts, so a call with no targets costs
            // nothing.
            if (targets.Count == 0)
                return notes;

            var views = Enumerate(ViewHandler.GetVisibleViews());
            if (views.Count == 0)
                return notes;

            var (parts, partsComplete) = ReadTargetBoxes(model, targets, TimeSpan.FromSeconds(5));
            // When no target gives a box, for example when none resolves to a part, nothing is
            // grown and no note is made.
            if (WorkAreaPlanner.Extent(parts) is not { } target)
                return notes;

            foreach (var view in views)
            {
                // The targets are also the parts counted, so the before/after numbers in the note
                // refer only to the parts this call made or changed, not to the whole model.
                var row = Apply(view, "grow", target, parts, margin, parts, dryRun: false, logger);
                if (!row.Changed)
                    continue;

                var moved = WhatChanged(row);
                notes.Add(row.ReadBack == true
                    ? $"The {moved} of view '{row.Name}' was grown to hold the {parts.Count} part(s) this "
                      + $"call made or changed ({row.PartsNotInsideBefore} "
                      + $"were not shown whole, {row.PartsNotInsideAfter} now): Tekla draws nothing outside "
                      + "a view's work area or beyond a 3D view's depth."
                    : $"The {moved} of view '{row.Name}' could not be grown ({row.Note}); {row.PartsNotInsideBefore} part(s) this call made or changed "
                      + "are not shown whole. Use obdedor_fit_work_area, or in Tekla fit the work area and raise the view depth.");
            }

            // The note about partial reading is added only when some view was changed, so a call
            // that changed nothing stays silent.
            if (!partsComplete && notes.Count > 0)
                notes.Add($"Only {parts.Count} of the parts this call made or changed were read within the time limit; obdedor_fit_work_area with their guids reads them all.");

            return notes;
        });
    }

    /// <summary>
    /// What each view shows: its work area and view depth in global coordinates, and how many
    /// parts lie outside either, so a view that fits nothing can be seen without reading a drawing.
    /// The counts are against the model's parts.
    /// </summary>
    public static List<ViewDto> ListViews(Model model)
    {
        return GlobalPlane.Run(model, () =>
        {
            var views = Enumerate(ViewHandler.GetAllViews());
            var visible = views.Where(SafeVisible).ToList();

            List<PartBox> parts = null;
            var complete = true;
            // Parts are read only when some view is visible, because counts are made only for
            // visible views. With no visible view, the model is not swept.
            if (visible.Count > 0)
                (parts, complete) = ReadPartBoxes(model, TimeSpan.FromSeconds(10));

            var dtos = new List<ViewDto>();
            foreach (var view in views)
            {
                var isVisible = SafeVisible(view);
                var box = ReadArea(view);
                // Depth is read only for visible views, so hidden views report neither depth nor
                // counts.
                var depthRead = isVisible ? ReadDepth(view) : null;

                int? notShown = null, outside = null, outsideDepth = null;
                if (isVisible && parts is not null)
                {
                    // The depth applies to notShown only for a 3D view. The separate outsideDepth
                    // count below is kept for every visible view that reports a depth.
                    notShown = WorkAreaPlanner.CountNotShown(box, depthRead?.Is3d == true ? depthRead.Slab : null, parts);
                    outside = box is not null ? WorkAreaPlanner.CountNotInside(box.Value, parts) : (int?)null;
                    outsideDepth = depthRead is not null ? WorkAreaPlanner.CountOutsideDepth(depthRead.Slab, parts) : (int?)null;
                }

                var notes = new List<string>();
                if (outside is > 0)
                    notes.Add($"{outside} of {parts.Count} part(s) lie outside this view's work area and are not drawn (or are cut off).");
                // For a view that is not 3D, parts outside the slice are described as left out on
                // purpose, not as a fault to fit.
                if (outsideDepth is > 0 && depthRead is not null)
                    notes.Add(depthRead.Is3d
                        ? $"{outsideDepth} of {parts.Count} part(s) lie beyond this 3D view's depth ({Covers(depthRead.Slab)}) and are not drawn (or are cut off)."
                        : $"This view shows only its slice ({Covers(depthRead.Slab)}), so {outsideDepth} part(s) outside it are left out on purpose.");
                if (notShown is > 0)
                    notes.Add("obdedor_fit_work_area fits the work area and a 3D view's depth to the model.");
                // Counts taken from a partial read are marked as lower bounds only for visible
                // views, which are the only ones counted.
                if (isVisible && !complete)
                    notes.Add("Only part of the model was read for the count.");

                dtos.Add(new ViewDto(
                    view.Identifier.GUID.ToString(),
                    view.Name,
                    isVisible,
                    box is null ? null : Box(box),
                    notShown,
                    notes.Count == 0 ? null : string.Join(" ", notes),
                    depthRead is null ? null : DepthDto(depthRead.Slab),
                    outsideDepth));
            }
            return dtos;
        });
    }

    private static ViewWorkAreaRowDto Apply(
        View view, string mode, (Vec3 Min, Vec3 Max) target, IReadOnlyCollection<PartBox> targetParts,
        double margin, List<PartBox> parts, bool dryRun, ILogger logger)
    {
        var name = view.Name ?? string.Empty;
        var isVisible = SafeVisible(view);
        var box = ReadArea(view);
        var depthRead = ReadDepth(view);
        var depth = depthRead?.Slab;
        var is3d = depthRead?.Is3d == true;
        // The before-counts apply the depth only to a 3D view. For a plan or elevation, the slice
        // is a deliberate cut, not a fault.
        var notShownBefore = WorkAreaPlanner.CountNotShown(box, is3d ? depth : null, parts);
        var outsideDepthBefore = depth is not null ? WorkAreaPlanner.CountOutsideDepth(depth, parts) : (int?)null;
        var depthBeforeDto = depth is null ? null : DepthDto(depth);

        var planned = WorkAreaPlanner.Plan(mode, box, target, margin);

        // A 3D view's depth is planned from the targets' extent along the normal of its view plane.
        (double Up, double Down)? newDepth = null;
        // Depth is planned only for a 3D view, and only when the target parts give an extent along
        // the view normal. The 1.0 passed here is the same 1 mm tolerance used elsewhere.
        if (is3d && WorkAreaPlanner.ExtentAlong(targetParts, depth.Axis) is { } along)
            newDepth = WorkAreaPlanner.PlanDepth(mode, depth.Up, depth.Down, (along.Min - depth.Plane, along.Max - depth.Plane), margin, 1.0);

        // When neither the area nor the depth needs a change, the view is not modified at all, so
        // an already fitted view is never touched.
        if (planned is null && newDepth is null)
            return new ViewWorkAreaRowDto(name, isVisible, Box(box), Box(box), notShownBefore, notShownBefore,
                false, null,
                is3d ? "The work area and the view depth already hold the target; unchanged."
                     : "The work area already holds the target; unchanged.",
                depthBeforeDto, depthBeforeDto, outsideDepthBefore, outsideDepthBefore);

        // When only the depth changes, the current area is kept and counted against.
        var newArea = planned ?? box;
        // Only Up and Down are replaced. The axis stays the one read from the view.
        var changedDepth = newDepth is { } slice && depth is not null
            ? depth with { Up = slice.Up, Down = slice.Down }
            : depth;
        var notShownAfter = WorkAreaPlanner.CountNotShown(newArea, is3d ? changedDepth : null, parts);
        var outsideDepthAfter = changedDepth is not null ? WorkAreaPlanner.CountOutsideDepth(changedDepth, parts) : (int?)null;
        var depthAfterDto = changedDepth is null ? null : DepthDto(changedDepth);
        var description = planned is not null && newDepth is not null
            ? "work area and view depth" : planned is not null ? "work area" : "view depth";

        if (dryRun)
            return new ViewWorkAreaRowDto(name, isVisible, Box(box), Box(newArea), notShownBefore, notShownAfter, true, null,
                $"Dry run: the {description} would change.",
                depthBeforeDto, depthAfterDto, outsideDepthBefore, outsideDepthAfter);

        // The axes before the change, to tell whether Tekla turned the view while applying it.
        var beforeAxes = ReadAxes(view);
        try
        {
            if (planned is not null)
            {
                var p = planned.Value;
                view.WorkArea = new AABB(new Point(p.Min.X, p.Min.Y, p.Min.Z), new Point(p.Max.X, p.Max.Y, p.Max.Z));
            }
            if (newDepth is not null)
            {
                view.ViewDepthUp = newDepth.Value.Up;
                view.ViewDepthDown = newDepth.Value.Down;
            }

            // Nothing is stored until Modify. A false result leaves the view as it was, so the row
            // reports it unchanged and not read back.
            if (!view.Modify())
                return new ViewWorkAreaRowDto(name, isVisible, Box(box), Box(newArea), notShownBefore, notShownAfter, false, false,
                    "Tekla refused the change (View.Modify returned false).",
                    depthBeforeDto, depthAfterDto, outsideDepthBefore, outsideDepthAfter);

            if (planned is not null)
            {
                var p = planned.Value;
                logger.LogInformation(
                    "VIEW work area of '{Name}' set to ({MinX:0},{MinY:0},{MinZ:0})-({MaxX:0},{MaxY:0},{MaxZ:0}).",
                    name, p.Min.X, p.Min.Y, p.Min.Z, p.Max.X, p.Max.Y, p.Max.Z);
            }
            if (newDepth is not null)
            {
                logger.LogInformation(
                    "VIEW depth of '{Name}' set to up {Up:0} / down {Down:0} (was {UpBefore:0} / {DownBefore:0}).",
                    name, newDepth.Value.Up, newDepth.Value.Down, depth.Up, depth.Down);
            }

            // The view is fetched again by id so the read-back shows what Tekla stored, not the
            // values this code assigned to the local object. If it cannot be found, the same
            // object is used.
            var freshView = Enumerate(ViewHandler.GetAllViews()).FirstOrDefault(v => v.Identifier.ID == view.Identifier.ID) ?? view;

            // What the view reports after the change, compared with what was set.
            var areaAfter = ReadArea(freshView);
            var depthAfterRead = ReadDepth(freshView);
            // The read-back may differ from what was set by at most 1 mm per coordinate. A view
            // that stores 1000.4 for a planned 1000 still reads back.
            var areaReadBack = planned is null
                || areaAfter is not null && WorkAreaPlanner.Same(areaAfter.Value, planned.Value, 1.0);
            // The depth uses the same 1 mm tolerance on both the up value and the down value.
            var depthReadBack = newDepth is null
                || depthAfterRead is not null
                   && Math.Abs(depthAfterRead.Slab.Up - newDepth.Value.Up) <= 1.0
                   && Math.Abs(depthAfterRead.Slab.Down - newDepth.Value.Down) <= 1.0;

            var afterAxes = ReadAxes(freshView);
            // The axes count as intact when each axis's dot product with its earlier value exceeds
            // 0.9999, which allows a turn of under about 0.8 degrees. If either reading is
            // missing, the axes are not judged turned.
            var axesIntact = !beforeAxes.HasValue || !afterAxes.HasValue
                || (beforeAxes.Value.X.Dot(afterAxes.Value.X) > 0.9999 && beforeAxes.Value.Y.Dot(afterAxes.Value.Y) > 0.9999);

            if (isVisible)
            {
                // The redraw only refreshes the screen. A failure here must not turn an applied
                // change into a reported error.
                try { ViewHandler.RedrawView(freshView); }
                catch (Exception) { }
            }

            var readBack = areaReadBack && depthReadBack && axesIntact;
            // When the area cannot be read back, the row reports the planned area, so its
            // after-counts are those of the plan.
            var areaShown = areaAfter ?? newArea;
            var depthShown = depthAfterRead?.Slab ?? changedDepth;
            var note = readBack
                ? $"The {description} set and read back."
                : !axesIntact
                    ? $"The {description} was set, but the view's axes read back turned (X {ModelViewPlanner.AxisName(afterAxes.Value.X)}, "
                      + $"Y {ModelViewPlanner.AxisName(afterAxes.Value.Y)}; they were X {ModelViewPlanner.AxisName(beforeAxes.Value.X)}, "
                      + $"Y {ModelViewPlanner.AxisName(beforeAxes.Value.Y)}): Tekla may have applied a work plane. "
                      + "Set the work plane to global in Tekla and check the view."
                    : $"The {description} was set, but the view read back a different {(areaReadBack ? "depth." : "box.")}";

            return new ViewWorkAreaRowDto(name, isVisible, Box(box), Box(areaShown), notShownBefore,
                WorkAreaPlanner.CountNotShown(areaShown, is3d ? depthShown : null, parts), true, readBack, note,
                depthBeforeDto, depthShown is null ? null : DepthDto(depthShown), outsideDepthBefore,
                depthShown is not null ? WorkAreaPlanner.CountOutsideDepth(depthShown, parts) : (int?)null);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Setting the work area or view depth of view '{Name}' threw.", name);
            return new ViewWorkAreaRowDto(name, isVisible, Box(box), Box(newArea), notShownBefore, notShownAfter, false, false,
                $"Setting the {description} threw: {e.Message}",
                depthBeforeDto, depthAfterDto, outsideDepthBefore, outsideDepthAfter);
        }
    }

    /// <summary>What a row changed, in words: the work area, the depth, or both.</summary>
    private static string WhatChanged(ViewWorkAreaRowDto row)
    {
        // The area counts as changed when exactly one side is null, or when both exist and differ
        // by more than 1 mm.
        var areaChanged = row.Before is null != row.After is null
            || (row.Before is not null && row.After is not null
                && !WorkAreaPlanner.Same(
                    (Vec3.From(row.Before.MinPoint), Vec3.From(row.Before.MaxPoint)),
                    (Vec3.From(row.After.MinPoint), Vec3.From(row.After.MaxPoint)),
                    1.0));
        // The depth counts as changed only when both values are known and either side moved more
        // than 1 mm. When nothing is detected, the row is described as "work area".
        var depthChanged = row.DepthBefore is not null && row.DepthAfter is not null
            && (Math.Abs(row.DepthBefore.Up - row.DepthAfter.Up) > 1.0
                || Math.Abs(row.DepthBefore.Down - row.DepthAfter.Down) > 1.0);
        return areaChanged && depthChanged ? "work area and view depth"
            : depthChanged ? "view depth"
            : "work area";
    }

    /// <summary>
    /// A view's depth slice: the two values either side of the view plane along its normal, and
    /// whether the view is a 3D one.
    /// </summary>
    internal sealed record ViewDepthRead(ViewDepthSlab Slab, bool Is3d);

    internal static ViewDepthRead ReadDepth(View view)
    {
        try
        {
            // The normal of the view plane is AxisX × AxisY of its coordinate system: X points
            // right across the drawing, Y up it, and the plane's normal is the out-of-plane one.
            var normal = new Vec3(0, 0, 1);
            // Without readable axes, the normal stays global Z, so the slice then lies above and
            // below the XY plane.
            if (ReadAxes(view) is { } axes)
            {
                var cross = axes.X.Cross(axes.Y);
                // Nearly parallel axes give a cross product close to zero. Normalizing it would
                // blow up, so such views keep the default normal.
                if (cross.Length > 1e-9)
                    normal = cross.Normalized();
            }
            return new ViewDepthRead(
                new ViewDepthSlab(normal, view.ViewDepthUp, view.ViewDepthDown, view.ViewCoordinateSystem?.Origin is { } origin ? Vec3.From(origin).Dot(normal) : 0),
                view.DisplayType == View.DisplayOrientationType.Display3D);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Which way a view is drawn: its own X (right across the sheet) and Y (up the sheet).</summary>
    internal static (Vec3 X, Vec3 Y)? ReadAxes(View view)
    {
        try
        {
            var cs = view.ViewCoordinateSystem;
            // A missing axis gives null rather than a zero vector, so callers never receive an
            // undefined direction.
            if (cs?.AxisX is null || cs.AxisY is null)
                return null;
            var x = new Vec3(cs.AxisX.X, cs.AxisX.Y, cs.AxisX.Z);
            var y = new Vec3(cs.AxisY.X, cs.AxisY.Y, cs.AxisY.Z);
            // Both axes are normalized so the dot product and cross product above give cosines and
            // a unit normal directly.
            return x.Length > 1e-9 && y.Length > 1e-9
                ? (x.Normalized(), y.Normalized())
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>What a slice draws, in one line.</summary>
    private static string Covers(ViewDepthSlab slab) => ModelViewPlanner.DescribeCoverage(slab.Axis, slab.Up, slab.Down);

    /// <summary>
    /// Values are rounded to 0.1 mm for reporting only. The comparisons above use the unrounded
    /// slab.
    /// </summary>
    private static ViewDepthDto DepthDto(ViewDepthSlab slab) =>
        new(Math.Round(slab.Up, 1), Math.Round(slab.Down, 1), Covers(slab));

    private static (Vec3 Min, Vec3 Max)? ReadArea(View view)
    {
        try
        {
            var area = view.WorkArea;
            // A view without a work area gives null, which makes CountNotShown and the row treat
            // it as unknown rather than empty.
            return area is null
                ? null
                : (new Vec3(area.MinPoint.X, area.MinPoint.Y, area.MinPoint.Z),
                   new Vec3(area.MaxPoint.X, area.MaxPoint.Y, area.MaxPoint.Z));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static BoundingBoxDto Box((Vec3 Min, Vec3 Max)? box) =>
        box is null ? null : new BoundingBoxDto(box.Value.Min.ToPoint(), box.Value.Max.ToPoint());

    private static bool SafeVisible(View view)
    {
        // A view whose visibility cannot be read counts as hidden, so it is neither counted nor
        // redrawn.
        try { return view.IsVisible(); }
        catch (Exception) { return false; }
    }

    private static View SafeActive()
    {
        try { return ViewHandler.GetActiveView(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Null entries from the enumerator are skipped, so callers never receive a null view.
    /// </summary>
    private static List<View> Enumerate(ModelViewEnumerator enumerator)
    {
        var list = new List<View>();
        while (enumerator.MoveNext())
            if (enumerator.Current is { } view)
                list.Add(view);
        return list;
    }
}
