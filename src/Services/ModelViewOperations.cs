using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// What a 3D view is sent once it is open: the depth either side of its plane, the display axes of
/// its camera (X to the right, Y up) and the work area box (global mm). A null member is not sent.
/// </summary>
internal sealed record ModelViewCameraPlan(double? SendDepth, Vec3? SendAxisX, Vec3? SendAxisY, Vec3? SendMin, Vec3? SendMax);

/// <summary>
/// The model_view tool's engine: creates a named model view (plan at a level, elevation on a grid line,
/// section through a point, a view framed around objects, or the whole model in 3D), deletes views by
/// name, and sends a 3D view its camera once it is open. Views are not model data: nothing here commits.
/// </summary>
internal static class ModelViewOperations
{
    private const string CameraNotOpened = "Tekla applies a 3D view's camera only while the view is open, and it was not opened: it may open looking straight down. Create it with show=true, or take obdedor_snapshot_view with guids for a picture.";

    public static CreateModelViewResultDto Create(Model model, ValidatedModelView request, ILogger logger) => Create(model, request, logger, out _);

    /// <summary>
    /// Creates the view the request describes, in global coordinates, and re-reads it by name.
    /// <paramref name="plan"/> is what a 3D view around objects is sent once open (null otherwise).
    /// </summary>
    public static CreateModelViewResultDto Create(Model model, ValidatedModelView request, ILogger logger, out ModelViewCameraPlan? plan)
    {
        ModelViewCameraPlan? made = null;
        var result = GlobalPlane.Run(model, () =>
        {
            var warnings = new List<string>();
            var existing = Views().Where(v => v.Name?.Trim() == request.Name).ToList();
            if (existing.Count > 0 && !request.Replace)
                throw new ModelEditValidationException($"A view named '{request.Name}' exists already: give another name, or replace=true to DELETE it and create it again.");
            var (frame, is3d, area) = Frame(model, request, warnings, out made);
            // A 2D view around objects shows their box (margin included) either side of its centre.
            if (!is3d && area is var (boxLo, boxHi) && Math.Abs((boxHi - boxLo).Dot(frame.Z)) / 2 is var half)
                request = request with { DepthUp = half, DepthDown = half };
            var active = ActiveView();
            var filter = request.Filter ?? active?.ViewFilter;
            var representation = request.Representation ?? active?.CurrentRepresentation;
            var settingsFrom = (request.Filter == null || request.Representation == null) && active != null ? active.Name?.Trim() : null;
            if (request.DryRun)
                return new CreateModelViewResultDto(true, true, false, request.Kind,
                    $"DRY RUN: would create the {request.Kind} view '{request.Name}'" + (existing.Count > 0 ? " (replacing the existing one)" : string.Empty) + $", {Coverage(frame, request, is3d)}.",
                    null, false, false, warnings);
            var replaced = existing.Count > 0 && existing.All(v => v.Delete());
            if (existing.Count > 0 && !replaced)
                throw new InvalidOperationException($"The existing view '{request.Name}' could not be deleted, so it was not replaced.");
            var view = new View
            {
                Name = request.Name,
                ViewCoordinateSystem = new CoordinateSystem(Point(frame.PlanePoint), Vector(frame.X), Vector(frame.Y)),
                DisplayCoordinateSystem = new CoordinateSystem(Point(frame.PlanePoint), Vector(frame.X), Vector(frame.Y)),
                ViewDepthUp = is3d ? made?.SendDepth ?? 1e6 : request.DepthUp,
                ViewDepthDown = is3d ? made?.SendDepth ?? 1e6 : request.DepthDown,
                ViewProjection = ViewProjectionType.ORTHOGONAL_PROJECTION,
                DisplayType = is3d ? View.DisplayOrientationType.Display3D : View.DisplayOrientationType.Display2D,
            };
            if (filter != null) view.ViewFilter = filter;
            if (representation != null) view.CurrentRepresentation = representation;
            if (area is var (lo, hi)) view.WorkArea = new AABB(Point(lo), Point(hi));
            if (!view.Insert())
                throw new InvalidOperationException($"Tekla did not create the view '{request.Name}' (View.Insert returned false).");
            logger.LogInformation("model view '{Name}' ({Kind}) created{Replaced}.", request.Name, request.Kind, replaced ? ", replacing the old one" : string.Empty);
            var shown = request.Show && ViewHandler.ShowView(view);
            if (request.Show && !shown) warnings.Add("The view was created but Tekla did not open it (ShowView returned false).");
            if (is3d && shown && made != null)
            {
                Apply3dCamera(view, made.SendDepth, warnings, made.SendAxisX, made.SendAxisY, made.SendMin, made.SendMax, request.Camera, request.HideGrids);
                CheckAgainstPlan(view, made, warnings);
            }
            else if (is3d && !shown && request.Camera != null)
                warnings.Add(CameraNotOpened);
            var read = Views().FirstOrDefault(v => v.Name?.Trim() == request.Name);
            if (read == null)
                return new CreateModelViewResultDto(false, false, true, request.Kind, $"The view '{request.Name}' was created but is not listed again by name.", null, replaced, shown, warnings);
            if (request.Representation != null && read.CurrentRepresentation != request.Representation)
                warnings.Add($"Tekla kept the representation '{read.CurrentRepresentation}' instead of '{request.Representation}'.");
            var dto = Describe(read, settingsFrom);
            return new CreateModelViewResultDto(true, false, true, request.Kind,
                $"Created the {request.Kind} view '{request.Name}'" + (replaced ? " (the old one was deleted)" : string.Empty) + (shown ? " and opened it" : string.Empty) + $": {dto.Shows}.",
                dto, replaced, shown, warnings.Count > 0 ? warnings : null);
        });
        plan = made;
        return result;
    }

    /// <summary>
    /// Deletes the views of these exact names. A name that matches no view or several is a failed row.
    /// A real delete needs confirm or the user's yes; the views left are read again afterwards.
    /// </summary>
    public static DeleteModelViewsResultDto Delete(List<string> names, bool confirm, ILogger logger, bool dryRun)
    {
        if (!dryRun && !confirm && !ConfirmedByUser.Covers("deleteModelViews", names.Count))
            throw new ConfirmRequiredException(ModelViewValidation.DeleteRefusal(names), "deleteModelViews", names.Count, "Delete model views",
                "Delete the model view(s) " + string.Join(", ", names.Select(n => "'" + n + "'")) + "? A deleted view cannot be restored.");
        var rows = new List<DeleteModelViewRowDto>();
        foreach (var name in names)
        {
            var matches = Views().Where(v => v.Name?.Trim() == name).ToList();
            if (matches.Count != 1)
            {
                rows.Add(new DeleteModelViewRowDto(name, false, matches.Count == 0 ? "No view has this name (obdedor_get_views lists them)." : $"{matches.Count} views have this name; none was deleted."));
                continue;
            }
            if (dryRun) { rows.Add(new DeleteModelViewRowDto(name, true, "DRY RUN: would delete it.")); continue; }
            var deleted = matches[0].Delete();
            if (deleted) logger.LogInformation("model view '{Name}' deleted.", name);
            rows.Add(new DeleteModelViewRowDto(name, deleted, deleted ? "Deleted." : "Tekla did not delete it (View.Delete returned false)."));
        }
        var remaining = Views().Select(v => v.Name?.Trim() ?? string.Empty).ToList();
        var gone = rows.Count(r => r.Success && !remaining.Contains(r.Name));
        var done = dryRun ? 0 : gone;
        var message = dryRun
            ? $"DRY RUN: {rows.Count(r => r.Success)} of {names.Count} view(s) would be deleted."
            : $"Deleted {done} of {names.Count} view(s).";
        return new DeleteModelViewsResultDto(rows.All(r => r.Success), names.Count, done, rows, remaining, message);
    }

    /// <summary>
    /// The parts the given objects stand for: a part itself, an assembly's main part and secondaries,
    /// a component's parts. Ids that do not resolve go to <paramref name="notFound"/>, other objects
    /// to <paramref name="skipped"/>.
    /// </summary>
    public static List<Part> AroundParts(Model model, IReadOnlyList<string> guids, List<string> notFound, List<string> skipped)
    {
        var parts = new List<Part>();
        var seen = new HashSet<int>();
        void add(ModelObject? obj) { if (obj is Part part && seen.Add(part.Identifier.ID)) parts.Add(part); }
        foreach (var guid in guids ?? (IReadOnlyList<string>)Array.Empty<string>())
        {
            switch (ModelEditOperations.Resolve(model, guid, out _))
            {
                case null: notFound.Add(guid); break;
                case Part part: add(part); break;
                case Assembly assembly:
                    add(assembly.GetMainPart());
                    foreach (var secondary in assembly.GetSecondaries()) add(secondary as ModelObject);
                    break;
                case BaseComponent component:
                    var children = component.GetChildren();
                    while (children.MoveNext()) add(children.Current);
                    break;
                default: skipped.Add(guid); break;
            }
        }
        return parts;
    }

    /// <summary>
    /// Sends an open 3D view its depth (both sides), display axes and work area box, and the camera
    /// when one was asked for. False, with a warning, when Tekla did not take it.
    /// </summary>
    public static bool Apply3dCamera(View view, double? depth, List<string> warnings, Vec3? axisX, Vec3? axisY, Vec3? min, Vec3? max, ViewCamera3d? camera, bool hideGrids)
    {
        try
        {
            if (depth is double d) { view.ViewDepthUp = d; view.ViewDepthDown = d; }
            if (min is Vec3 lo && max is Vec3 hi) view.WorkArea = new AABB(Point(lo), Point(hi));
            if (axisX is Vec3 x && axisY is Vec3 y) view.DisplayCoordinateSystem = new CoordinateSystem(view.DisplayCoordinateSystem?.Origin ?? new Point(), Vector(x), Vector(y));
            var applied = view.Modify();
            if (camera != null)
            {
                var eye = new ViewCamera { View = view };
                if (eye.Select())
                {
                    eye.DirectionVector = Vector(camera.X);
                    eye.UpVector = Vector(camera.Y.Cross(camera.X));
                    applied &= eye.Modify();
                }
                else applied = false;
            }
            // The Open API has no switch for a view's grid display.
            if (hideGrids) warnings.Add("Grid lines could not be switched off: the Open API has no setting for a view's grid display.");
            if (!applied) warnings.Add($"Tekla did not take the 3D camera of the view '{view.Name?.Trim()}': it may show another direction or depth.");
            return applied;
        }
        catch (Exception ex)
        {
            warnings.Add($"The 3D camera of the view '{view.Name?.Trim()}' could not be applied: {ex.Message}");
            return false;
        }
    }

    /// <summary>Reads the view back and warns where its depth or work area is not what the plan sent (1 mm).</summary>
    public static void CheckAgainstPlan(View view, ModelViewCameraPlan plan, List<string> warnings)
    {
        try
        {
            view.Select();
            if (plan.SendDepth is double depth && (Math.Abs(view.ViewDepthUp - depth) > 1 || Math.Abs(view.ViewDepthDown - depth) > 1))
                warnings.Add($"Tekla kept a view depth of {WriteVerification.Mm(view.ViewDepthUp)}/{WriteVerification.Mm(view.ViewDepthDown)} mm instead of the {WriteVerification.Mm(depth)} mm sent: parts beyond it are not drawn.");
            if (plan.SendMin is Vec3 lo && plan.SendMax is Vec3 hi && view.WorkArea is { } area
                && ((Vec3.From(area.MinPoint) - lo).Length > 1 || (Vec3.From(area.MaxPoint) - hi).Length > 1))
                warnings.Add("Tekla kept another work area than the one sent: parts outside it are not drawn (obdedor_fit_work_area fits it).");
        }
        catch (Exception ex)
        {
            warnings.Add("The view could not be read back against its plan: " + ex.Message);
        }
    }

    // The view's frame, whether it is a 3D one, and its work area (around views only).
    private static (ViewFrame Frame, bool Is3d, (Vec3, Vec3)? Area) Frame(Model model, ValidatedModelView request, List<string> warnings, out ModelViewCameraPlan? plan)
    {
        plan = null;
        var global = new ViewFrame(new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1));
        switch (request.Kind)
        {
            case "plan":
                var z = ModelViewPlanner.ResolveLevel(request.Level, GridOperations.GetLevels(model).Select(l => (l.Label, l.Z)).ToList());
                return (global with { PlanePoint = new Vec3(0, 0, z) }, false, null);
            case "elevation":
                var line = ModelViewPlanner.ResolveGridLine(request.GridLine, GridOperations.GetVerticalGridPlanes(model));
                var onLine = new Vec3(line.Nx, line.Ny, 0) * (line.D / (line.Nx * line.Nx + line.Ny * line.Ny));
                return (ModelViewPlanner.FromViewer(onLine, ModelViewPlanner.ElevationViewer(line, request.LookFrom)), false, null);
            case "section":
                var (through, error) = GridOperations.Resolve(model, new[] { request.Through })[0];
                if (through == null) throw new ModelEditValidationException("through: " + error);
                return (ModelViewPlanner.FromViewer(Vec3.From(through), request.Normal!.Value), false, null);
            case "around":
                var notFound = new List<string>();
                var skipped = new List<string>();
                var framed = AroundParts(model, request.Guids, notFound, skipped).Select(p => (Part: p, Box: Box(p))).Where(b => b.Box != null)
                    .Select(b => new AroundFramingHint.Framed(b.Part.Name + " (id " + b.Part.Identifier.ID + ")", b.Box!.Value.Min, b.Box.Value.Max)).ToList();
                var boxes = framed.Select(f => (f.Min, f.Max)).ToList();
                if (notFound.Count > 0) warnings.Add("Not found: " + string.Join(", ", notFound.Take(10)) + (notFound.Count > 10 ? $" and {notFound.Count - 10} more" : string.Empty) + ".");
                if (skipped.Count > 0) warnings.Add("Not a part, assembly or component, left out of the frame: " + string.Join(", ", skipped.Take(10)) + ".");
                if (boxes.Count == 0) throw new ModelEditValidationException("None of the given objects is a part with a readable shape: there is nothing to frame.");
                if (AroundFramingHint.Note(framed, request.Margin) is { } longFrame) warnings.Add(longFrame);
                var margin = new Vec3(request.Margin, request.Margin, request.Margin);
                var lo = new Vec3(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)) - margin;
                var hi = new Vec3(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)) + margin;
                var center = (lo + hi) * 0.5;
                if (request.Direction == "3d")
                {
                    // The display axes of a camera: X its right, Y its up (right x depth).
                    plan = new ModelViewCameraPlan(ModelViewPlanner.Depth3d(center, hi), request.Camera?.Y,
                        request.Camera is { } camera ? camera.Y.Cross(camera.X) : null, lo, hi);
                    return (global with { PlanePoint = center }, true, (lo, hi));
                }
                var toward = request.Direction switch { "front" => new Vec3(0, -1, 0), "end" => new Vec3(1, 0, 0), _ => new Vec3(0, 0, 1) };
                return (ModelViewPlanner.FromViewer(center, toward), false, (lo, hi));
            default:
                return (global, true, null);
        }
    }

    // A part's box from its solid (global mm); null when the solid cannot be read.
    private static (Vec3 Min, Vec3 Max)? Box(Part part)
    {
        try
        {
            var solid = part.GetSolid();
            return solid == null ? null : (Vec3.From(solid.MinimumPoint), Vec3.From(solid.MaximumPoint));
        }
        catch (Exception) { return null; }
    }

    // What the new view covers, in one phrase.
    private static string Coverage(ViewFrame frame, ValidatedModelView request, bool is3d) => is3d
        ? "a 3D view" + (request.Kind == "around" ? $" of the objects' box plus {WriteVerification.Mm(request.Margin)} mm" : " of the whole model")
        : ModelViewPlanner.DescribeCoverage(frame.Z, request.DepthUp, request.DepthDown)
          + (request.Kind == "around" ? ", framed on the objects' box" : string.Empty);

    // A view as the tools report it: its axes, plane point, stored depths, work area and settings.
    private static ModelViewDto Describe(View view, string? settingsFrom)
    {
        var cs = view.ViewCoordinateSystem;
        var x = Vec3.From(cs.AxisX).Normalized();
        var y = Vec3.From(cs.AxisY).Normalized();
        var z = x.Cross(y);
        var is3d = view.DisplayType == View.DisplayOrientationType.Display3D;
        var area = view.WorkArea;
        var wholeModel = area == null || (Vec3.From(area.MaxPoint) - Vec3.From(area.MinPoint)).Length > 1e9;
        bool? visible;
        try { visible = view.IsVisible(); } catch (Exception) { visible = null; }
        return new ModelViewDto(view.Identifier.GUID.ToString("D"), view.Name?.Trim() ?? string.Empty,
            new ModelViewCoordinateSystemDto(Vec3.From(cs.Origin).ToPoint(), x.ToVector(), y.ToVector(), z.ToVector()),
            Vec3.From(cs.Origin).ToPoint(), view.ViewDepthUp, view.ViewDepthDown, view.ViewDepthUp, view.ViewDepthDown,
            wholeModel ? "Whole_Model" : "Work_Area",
            view.ViewProjection == ViewProjectionType.PERSPECTIVE_PROJECTION ? "Perspective" : "Parallel",
            is3d ? "3D" : "2D",
            area == null ? null : new BoundingBoxDto(Vec3.From(area.MinPoint).ToPoint(), Vec3.From(area.MaxPoint).ToPoint()),
            "view", view.ViewFilter, view.CurrentRepresentation, visible,
            is3d ? "a 3D view within its work area" : ModelViewPlanner.DescribeCoverage(z, view.ViewDepthUp, view.ViewDepthDown),
            settingsFrom);
    }

    private static List<View> Views()
    {
        var list = new List<View>();
        var all = ViewHandler.GetAllViews();
        while (all.MoveNext()) if (all.Current is { } view) list.Add(view);
        return list;
    }

    private static View? ActiveView()
    {
        try { return ViewHandler.GetActiveView(); }
        catch (Exception) { return null; }
    }

    private static Point Point(Vec3 v) => new(v.X, v.Y, v.Z);

    private static Vector Vector(Vec3 v) => new(v.X, v.Y, v.Z);
}
