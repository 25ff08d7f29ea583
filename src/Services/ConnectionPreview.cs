using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services;

/// <summary>What drawing the preview did.</summary>
/// <param name="Ids">Graphic ids, for removal in the same turn.</param>
/// <param name="Failures">Items that were not drawn; empty almost every time.</param>
public sealed record ConnectionPreviewResult(
    IReadOnlyList<int> Ids,
    IReadOnlyList<string> Failures);

/// <summary>
/// One picture of the joint before it is saved: the plate slide and the bolt rows
/// as temporary graphics in the model views, drawn with the <c>GraphicsDrawer</c>.
/// The picture is not saved in the model and the session clears it
/// (<c>obdedor_visualize_objects(action: clear)</c>). It draws the geometry that
/// <c>ConnectionPreviewShapes.Segments</c> gives for the planned connection,
/// bolts included. It is not a rendering of the plate or the bolts themselves.
/// The plates are orange and the bolts blue so the two cannot be confused.
/// </summary>
public static class ConnectionPreview
{
    /// <summary>Line width of the preview polylines.</summary>
    public const int Width = 2;

    /// <summary>Draws the shapes and reports what happened.</summary>
    public static ConnectionPreviewResult Draw(PlannedConnectionGeometry geometry, ILogger logger)
    {
        var ids = new List<int>();
        var failures = new List<string>();
        try
        {
            var shapes = ConnectionPreviewShapes.Segments(geometry);
            var drawer = new GraphicsDrawer();
            // Colour parts run from 0 to 1; any shape whose kind is not "bolt" is drawn in the
            // plate colour.
            var plate = new Color(1.0, 0.5, 0.0); // orange
            var bolt = new Color(0.0, 0.4, 1.0);  // blue
            foreach (var shape in shapes)
            {
                // Each shape has its own try, so one shape that throws is recorded and the rest
                // are still drawn.
                try
                {
                    var line = new GraphicPolyLine(
                        new PolyLine(shape.Points.Select(p => new Point(p.X, p.Y, p.Z)).ToList()),
                        shape.Kind == "bolt" ? bolt : plate,
                        Width,
                        GraphicPolyLine.LineType.Solid);
                    var id = drawer.DrawPolyLine(line);
                    // A zero id is treated as not drawn, so it is kept out of the ids that are
                    // later used to clear the preview.
                    if (id != 0) ids.Add(id);
                    else failures.Add($"{shape.Name}: DrawPolyLine returned {id}, taken as not drawn (0).");
                }
                catch (Exception ex)
                {
                    failures.Add($"{shape.Name}: DrawPolyLine threw: {ex.Message}");
                }
            }

            // Shapes, drawn and failures should add up to one another; a gap shows a shape that
            // was skipped without a note.
            logger.LogInformation(
                "connection preview -> shapes={Shapes} drawn={Drawn} failures={Failures}.",
                shapes.Count, ids.Count, failures.Count);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "connection preview failed.");
            failures.Add("The preview failed: " + ex.Message);
        }

        // At most twenty failure messages are returned, so a joint with many undrawn shapes cannot
        // flood the result; the ids list is never cut.
        return new ConnectionPreviewResult(ids, failures.Take(20).ToList());
    }

    /// <summary>The sentence that goes into the definition.</summary>
    public static string Describe(ConnectionPreviewResult result) => result.Ids.Count > 0
        ? $" PREVIEW: {result.Ids.Count} temporary graphic(s) (plates orange, bolts blue) were drawn into every open model view; " +
          "remove them with obdedor_visualize_objects(action: clear, graphicIds: previewGraphicIds). They are not part of the model."
        : " The preview drew nothing; see the WARNING in the checks.";
}
