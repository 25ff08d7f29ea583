using System.Linq;
using System;
using System.Collections.Generic;
using TeklaMcpServer.Models;
using T3D = Tekla.Structures.Geometry3d;
using TD = Tekla.Structures.Drawing;
using TM = Tekla.Structures.Model;
using TMU = Tekla.Structures.Model.UI;
namespace TeklaMcpServer.Services;
/// <summary>
/// Interactive picks in the model and the active drawing; each call blocks until the user clicks or
/// presses Escape.
/// </summary>
internal static class PointPickOperations
{
    public static PickPointResultDto PickPointInModel(TM.Model model, string prompt)
    {
        // Picker.PickPoint returns the point in the active work plane, while every other tool here works in WOGS. Convert so the value is
        // directly usable by e.g. obdedor_create_view, which requires WOGS.
        var active = model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
        try
        {
            var local = new TMU.Picker().PickPoint(prompt);
            var global = active.TransformationMatrixToGlobal.Transform(local);
            return new PickPointResultDto(
                Cancelled: false,
                X: global.X, Y: global.Y, Z: global.Z,
                ViewType: null,
                Message: "Point picked.",
                ViewId: null, ViewName: null, ViewScale: null,
                SheetPoint: null, Point: null,
                PickedObject: null);
        }
        catch (ApplicationException ex) when (IsInterrupt(ex))
        {
            return new PickPointResultDto(
                Cancelled: true,
                X: null, Y: null, Z: null,
                ViewType: null,
                Message: "Cancelled by the user (Escape).",
                ViewId: null, ViewName: null, ViewScale: null,
                SheetPoint: null, Point: null,
                PickedObject: null);
        }
    }

    public static PickPointResultDto PickPointInDrawing(TD.DrawingHandler handler, string prompt, bool pickObject, IReadOnlyList<string>? objectTypes)
    {
        // Checked before picking so the user is never asked to click with no drawing open.
        var drawing = handler.GetActiveDrawing()
            ?? throw new ArgumentException("No drawing is open in the drawing editor. Open one with obdedor_active_drawing action=open first.");

        // Resolve the type filter to concrete drawing-object types before any picking happens, so a typo fails
        // fast instead of after a user has already spent a click.
        Type[]? types = objectTypes is { Count: > 0 } ? ResolveDrawingObjectTypes(objectTypes) : null;

        try
        {
            TD.UI.Picker picker = handler.GetPicker();
            TD.DrawingObject? picked = null;
            T3D.Point point;
            TD.ViewBase view;

            // Point-only picks leave picked null; an empty type filter is passed as null, which
            // picks any object.
            if (!pickObject)
                picker.PickPoint(prompt, out point, out view);
            else if (types is null)
                picker.PickObject(prompt, out picked, out view, out point);
            else
                picker.PickObject(prompt, types, out picked, out view, out point);

            return DescribeDrawingPick(drawing, view, point, picked);
        }
        catch (TD.PickerInterruptedException)
        {
            return new PickPointResultDto(
                Cancelled: true,
                X: null, Y: null, Z: null,
                ViewType: null,
                Message: "Cancelled by the user (Escape).",
                ViewId: null, ViewName: null, ViewScale: null,
                SheetPoint: null, Point: null,
                PickedObject: null);
        }
    }

    /// <summary>
    /// Describes a drawing pick: the point in the picked view and on the sheet, and the picked object if any.
    /// </summary>
    private static PickPointResultDto DescribeDrawingPick(TD.Drawing drawing, TD.ViewBase? view, T3D.Point point, TD.DrawingObject? picked)
    {
        var sheet = drawing.GetSheet();
        var notes = new List<string>();

        DrawingSpacePointDto? viewLocal = null;
        DrawingSpacePointDto? sheetPoint = null;
        int? drawingId = null;

        if (view is not null)
        {
            // With a view, the point is reported in that view's space and, when conversion
            // succeeds, on the sheet.
            viewLocal = DrawingViews.TagPoint(view, point);
            // The sheet itself is a view here but gets no drawing id.
            drawingId = DrawingViews.IsSheet(view) ? null : DrawingViews.TryGetId(view);

            try
            {
                // A failed sheet conversion does not fail the pick; its reason is appended to the
                // message instead.
                sheetPoint = DrawingViews.SheetPoint(DrawingViews.ViewToSheet(sheet, view, point));
            }
            catch (Exception ex)
            {
                notes.Add($"The sheet point could not be computed ({ex.Message}).");
            }
        }
        else
        {
            notes.Add("Tekla returned no view for the pick, so the point's space is unknown.");
        }

        DrawingObjectDto? pickedObject = picked is null
            ? null
            : DrawingOperations.DescribeDrawingObject(picked, sheet);

        // Example: a picked Part in a front view gives "Part picked in <view>." followed by any
        // notes.
        var message = (picked is null ? "Point picked" : $"{pickedObject!.Type} picked")
            + (view is null ? "." : $" in {DrawingViews.Describe(view)}.")
            + (notes.Count == 0 ? string.Empty : " " + string.Join(" ", notes));

        // X, Y and Z are global model coordinates for a point in a model view; on the sheet they
        // stay the picked point.
        var global = view is TD.View modelView ? DrawingViews.ViewToGlobal(modelView, point) : point;

        // PickerInterruptedException aborts the pick, so a returned result is by definition not a cancellation.
        return new PickPointResultDto(
            Cancelled: false,
            X: global.X, Y: global.Y, Z: global.Z,
            ViewType: view?.GetType().Name,
            Message: message,
            ViewId: drawingId,
            ViewName: view is null ? null : DrawingViews.TryGetName(view),
            ViewScale: view is null ? null : DrawingViews.TryGetScale(view),
            SheetPoint: sheetPoint,
            Point: viewLocal,
            PickedObject: pickedObject);
    }

    /// <summary>
    /// Resolves names such as <c>Part</c> or <c>Bolt</c> to the drawing-object <c>Type</c> objects the picker's
    /// <c>Type[]</c> filter expects.
    /// </summary>
    private static Type[] ResolveDrawingObjectTypes(IReadOnlyList<string> names)
    {
        var assembly = typeof(TD.DrawingObject).Assembly;
        var resolved = new List<Type>();
        var unknown = new List<string>();
        foreach (string name in names)
        {
            // Names are matched case-insensitively inside the Tekla.Structures.Drawing namespace;
            // a type outside DrawingObject counts as unknown.
            var type = assembly.GetType("Tekla.Structures.Drawing." + name, throwOnError: false, ignoreCase: true);
            if (type is null || !typeof(TD.DrawingObject).IsAssignableFrom(type))
                unknown.Add(name);
            else
                resolved.Add(type);
        }
        // All unknown names are reported together, and nothing is picked when any name is unknown.
        if (unknown.Count > 0)
            throw new ArgumentException(
                $"objectTypes: {string.Join(", ", unknown.Select(u => $"'{u}'"))} is not a Tekla drawing object type. " +
                "Use names such as Part, Bolt, Weld, Mark, Text, LevelMark, StraightDimensionSet or View " +
                "(obdedor_get_drawing_objects reports the types on a drawing). Nothing was picked.");
        return resolved.ToArray();
    }

    // The model picker signals a user cancel by throwing rather than returning null.
    private static bool IsInterrupt(Exception ex) => ex.Message?.IndexOf("interrupt", StringComparison.OrdinalIgnoreCase) >= 0;
}
