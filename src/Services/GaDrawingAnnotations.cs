using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Drawing;

namespace TeklaMcpServer.Services;

/// <summary>
/// The per-view references, the annotation data and the annotation steps for a GA drawing.
/// </summary>
internal static class GaDrawingAnnotations
{
    /// <summary>
    /// The paper gap, in mm, between a view and the running dimension over its grid lines.
    /// </summary>
    public const double GridDimensionPaperMm = 15;

    /// <summary>The facts of each view the plan produced: the index is the plan's.</summary>
    public static List<GaViewFacts> Facts(GaPlan plan, IReadOnlyList<Models.GaViewRowDto> rows)
    {
        var facts = new List<GaViewFacts>();
        // Rows and plan views pair up by index, so the shorter list bounds the loop; a failed row
        // or a row without a view id adds no facts.
        for (var i = 0; i < plan.Views.Count && i < rows.Count; i++)
            if (rows[i].Success && rows[i].ViewId is { } viewId)
            {
                var ga = plan.Views[i];
                facts.Add(new GaViewFacts(viewId, ga.Kind, ga.ViewCs, ga.Slice));
            }

        return facts;
    }

    /// <summary>
    /// Makes the drawing current for the annotation steps. The editor holds one drawing at a time, and
    /// every add works there: the returned flag is whether this opened it, and a failure is named after
    /// the drawing's mark. Another drawing in the editor means the new GA is not annotated at all.
    /// </summary>
    public static bool Open(DrawingHandler handler, string modelPath, ParsedDrawingHandle handle)
    {
        var call = DrawingIndex.BeginCall(handler, modelPath);
        var drawing = DrawingIndex.Resolve(call, handle);
        var active = handler.GetActiveDrawing();
        if (active is not null)
        {
            // The drawing already open is only accepted when it is this same drawing; then nothing
            // was opened here, so the caller must not close it.
            if (DrawingIndex.GetId(active) != DrawingIndex.GetId(drawing))
                throw new ArgumentException("Another drawing ('" + active.Mark +
                                            "') is open in the editor, so the new GA was not annotated.");
            return false;
        }

        // A refusal to make the drawing active is not a result: it is thrown as a failure.
        if (!DrawingWrites.Activate(handler, drawing, false))
            throw new ArgumentException("The new drawing '" + drawing.Mark +
                                        "' could not be opened to annotate it (SetActiveDrawing returned false).");

        return true;
    }

    /// <summary>Closes the drawing <see cref="Open"/> opened, without a prompt; a failure is a note, never an exception.</summary>
    public static string? Close(DrawingHandler handler)
    {
        try
        {
            // With no active drawing there is nothing to close and no note;
            // CloseActiveDrawing(true) closes without a prompt.
            return handler.GetActiveDrawing() is null || handler.CloseActiveDrawing(true)
                ? null
                : "The annotated drawing could not be closed: close it in Tekla.";
        }
        catch (Exception error)
        {
            return "Closing the annotated drawing failed: " + error.Message;
        }
    }

    /// <summary>
    /// One running-dimension line per grid job over its grid-line points, then the level marks of each
    /// view over its level points; one row per view and kind.
    /// </summary>
    public static List<Models.GaAnnotationRowDto> DimensionsAndLevels(
        DrawingHandler handler,
        string modelPath,
        ParsedDrawingHandle handle,
        IReadOnlyList<GaDimensionJob> dimensions,
        IReadOnlyList<GaLevelJob> levels)
    {
        var rows = new List<Models.GaAnnotationRowDto>();

        // Each job is dimensioned on its own side of the view, at the grid dimension's paper gap.
        foreach (var byView in dimensions.GroupBy(d => d.ViewId))
        {
            var added = 0;
            var failed = 0;
            var notes = new List<string>();
            foreach (var job in byView)
                try
                {
                    var request = new ValidatedDimensionRequest(
                        Array.Empty<ValidatedAnchor>(), null, job.ViewId, job.Axis,
                        job.Side, GridDimensionPaperMm, "standard",
                        null, null, "straight", null, null, null, null, null);
                    var anchors = job.Points
                        .Select(p => new GlobalDrawingAnchor("grid " + p.Label, p.X, p.Y, p.Z))
                        .ToList();
                    var result = DimensionOperations.PlanOrCreate(
                        handler, modelPath, handle, request, anchors, null, false, true, null);
                    if (result.Success)
                    {
                        added++;
                        // A success note lists the axis and its grid labels in order, for example
                        // "X: A | B | C".
                        notes.Add(job.Axis + ": " + string.Join(" | ", job.Points.Select(p => p.Label)));
                    }
                    else
                    {
                        failed++;
                        notes.Add(result.Message);
                    }
                }
                catch (Exception error)
                {
                    failed++;
                    notes.Add(error.Message);
                }

            rows.Add(new Models.GaAnnotationRowDto("gridDimensions", byView.Key, added, failed, string.Join("; ", notes)));
        }

        foreach (var byView in levels.GroupBy(l => l.ViewId))
        {
            var added = 0;
            var failed = 0;
            var notes = new List<string>();

            // A request names each part once, so the view's levels go in rounds of one level per part.
            // The marks go on the top side, 10 mm off on paper.
            var remaining = byView.ToList();
            while (remaining.Count > 0)
            {
                // Each round takes the first remaining level of every part, so a part with three
                // levels takes three rounds and no request repeats a part.
                var group = remaining
                    .GroupBy(l => l.PartId)
                    .Select(g => g.First())
                    .ToList();
                // Except compares the tuples by value, so two identical level jobs both leave in
                // the same round; the loop always shrinks the list and ends.
                remaining = remaining.Except(group).ToList();

                try
                {
                    var request = new ValidatedLevelMarkRequest(
                        group.Select(b => b.PartId.ToString(CultureInfo.InvariantCulture)).ToList(),
                        "top", byView.Key, 10, 5,
                        DrawingCreationValidation.LevelMarkTypes[0], "standard", null, null);
                    var targets = group.Select(b => new LevelMarkTarget(
                        "level " + b.Label, b.PartId, byView.Key, null)).ToList();
                    var points = group.Select(b =>
                        new LevelPoint(b.PartId, b.X, b.Y, b.Z, null)).ToList();
                    var result = LevelMarkOperations.PlanOrCreate(
                        handler, modelPath, handle, request, targets, points, false, true, null);
                    added += result.Succeeded;
                    failed += result.Failed;
                    // At most three distinct errors per round keep the view's note short when many
                    // marks fail the same way.
                    notes.AddRange(result.Results
                        .Where(r => !r.Success && r.Error is not null)
                        .Select(r => r.Error!)
                        .Distinct()
                        .Take(3));
                }
                catch (Exception error)
                {
                    // A thrown round counts every level in that round as failed, since none of its
                    // result is known.
                    failed += group.Count;
                    notes.Add(error.Message);
                }
            }

            // The note lists every level label of the view, whether or not its mark was added.
            rows.Add(new Models.GaAnnotationRowDto(
                "levelMarks", byView.Key, added, failed,
                "levels " + string.Join(", ", byView.Select(l => l.Label)) +
                (notes.Count == 0 ? string.Empty : "; " + string.Join("; ", notes))));
        }

        return rows;
    }

    /// <summary>The assembly-mark request: one mark per assembly main part, showing its assembly position.</summary>
    public static AddPartMarksRequest AssemblyMarkRequest(IReadOnlyList<int> mainPartIds) =>
        new(
            mainPartIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList(),
            false, null, true, "standard",
            DrawingAnnotationValidation.ValidatePartMarkFields(new[] { "AssemblyPosition" }),
            true, null, "near",
            5, 5, 300, false, false, true);
}

/// <summary>One planned GA view: its kind, its names, and its map of view-system coordinates to the Model's.</summary>
internal sealed record GaViewPlan(string Kind, string Name, double[] ViewCs, double[] DisplayCs, GaSliceView? Slice = null);

/// <summary>What the annotation steps read off the model: the assembly mains, the grid lines, and the levels.</summary>
internal sealed record GaAnnotationData(
    IReadOnlyList<int> MainPartIds,
    IReadOnlyList<(string Label, double X, double Y, double Z)> Lines,
    IReadOnlyList<(string Label, double Z)> Levels,
    IReadOnlyList<(int Main, double[] Box)> PartBoxes,
    double[]? Box);
