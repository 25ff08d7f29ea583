/*
 * Runs a command-line probe of temporary graphics in the open Tekla views. Run reads the text
 * after '=' as either a list of ids to remove or a wait in seconds. It then either removes those
 * ids, or draws, removes B, and redraws the active view, pausing between steps. Each Tekla call
 * runs through modelService.Execute under its own label, and drawing runs inside GlobalPlane.Run.
 * Say stamps every report line, echoes it to standard error and collects it, and Emit writes the
 * collected lines to a probe file. The exit code is 0 for a finished run, 2 for a bad argument and
 * 1 when an exception escapes the steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services;

/// <summary>
/// A short-lived probe: it draws several different temporary graphics with <see cref="GraphicsDrawer"/>,
/// removes one of them by id, redraws the active view, and reports each step, waiting between steps so
/// the user can watch the views.
/// <para>
/// <c>remove:&lt;id&gt;</c> removes ids that a previous run printed, which tests whether those ids stay
/// usable from a new process.
/// </para>
/// </summary>
public static class TemporaryGraphicsProbe
{
    /// <summary>The command-line flag that runs the probe.</summary>
    public const string Flag = "--probe-temp-graphics";

    /// <summary>
    /// The default pause between steps. A drawing run pauses three times, so with this default it
    /// lasts about a minute.
    /// </summary>
    private const int DefaultWaitSeconds = 20;

    /// <summary>
    /// Run it with no part selected to draw next to the global origin; select a part first to draw next to it.
    /// The part after '=' may be empty (draw), a wait in seconds (1-600), or <c>remove:&lt;id&gt;[,&lt;id&gt;...]</c>.
    /// </summary>
    public static int Run(TeklaModelService modelService, string argument)
    {
        // With no '=', arg is empty and the probe draws with the default wait. For example,
        // "--probe-temp-graphics= 30 " gives arg "30" after the Trim.
        int eq = argument.IndexOf('=');
        string arg = eq < 0 ? string.Empty : argument.Substring(eq + 1).Trim();
        var lines = new List<string>();
        try
        {
            if (arg.StartsWith("remove:", StringComparison.OrdinalIgnoreCase))
            {
                // Each comma-separated piece becomes an int or null, and RemoveEmptyEntries drops
                // empty pieces. So "remove:5,,7" gives [5, 7], while "remove:5,x" gives [5, null],
                // which the check below rejects.
                var toRemove = arg.Substring("remove:".Length).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                        ? id : (int?)null)
                    .ToList();
                // Rejecting any null entry here is what keeps the i!.Value below from throwing.
                if (toRemove.Count == 0 || toRemove.Any(i => i is null))
                {
                    Console.Error.WriteLine($"Usage: MibeTia.exe {Flag}[=<waitSeconds>]  or  {Flag}=remove:<id>[,<id>...]");
                    return 2;
                }
                Say(lines, $"Removing temporary graphics {string.Join(", ", toRemove)} (ids from an EARLIER run of this probe) with RemoveTemporaryGraphicsObjects.");
                Say(lines, Remove(modelService, toRemove.Select(i => i!.Value).ToList()));
                Say(lines, "Report whether those lines disappeared from the views: that says whether ids survive a new process.");
                return Emit(lines);
            }

            int waitSeconds = DefaultWaitSeconds;
            // A non-empty arg must parse as an integer in 1 to 600. "0", "601" and "abc" all print
            // the usage and return 2 before anything is drawn.
            if (arg.Length > 0 && (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out waitSeconds) || waitSeconds is < 1 or > 600))
            {
                Console.Error.WriteLine($"Usage: MibeTia.exe {Flag}[=<waitSeconds 1-600>]  or  {Flag}=remove:<id>[,<id>...]");
                return 2;
            }

            Say(lines, "Temporary graphics probe. Draws into the open model views only; the model is not changed. Watch the views and note what you see after each step.");
            Say(lines, string.Empty);

            Say(lines, "--- step 1: draw ---");
            // removeFirst is B's id. It is null when B's DrawPolyLine threw, and ids then holds
            // only the polylines that did return.
            var (drawn, ids, removeFirst) = Draw(modelService);
            foreach (string l in drawn) Say(lines, l);

            Wait(lines, waitSeconds, "Note which of A-H are visible, and how B-F differ in width and line type.");

            Say(lines, "--- step 2: remove B by id ---");
            // Only B is removed here, so the pause that follows shows whether removal by id
            // touches just that one object.
            Say(lines, removeFirst is { } firstId
                ? Remove(modelService, [firstId])
                : "B has no id (DrawPolyLine failed), so nothing was removed.");

            Wait(lines, waitSeconds, "Note whether B (and ONLY B) disappeared.");

            Say(lines, "--- step 3: redraw the active view ---");
            Say(lines, Redraw(modelService));

            Wait(lines, waitSeconds, "Note what is still visible after the redraw (polylines? mesh? labels?).");

            // ids holds every polyline id that was returned, B's included. Dropping removeFirst
            // leaves the ids of C to F to offer for a remove: run in a new process.
            var left = ids.Where(id => id != removeFirst).ToList();
            Say(lines, left.Count == 0
                ? "No ids remain."
                : $"Ids not removed: {string.Join(", ", left)}. If any are still visible, run this probe again as {Flag}=remove:{string.Join(",", left)} to test whether ids work from a new process.");

            return Emit(lines);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Temporary graphics probe failed: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Draws every candidate next to the selected part (or, with nothing selected, next to the origin),
    /// with the global plane as the work plane.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static (List<string> lines, List<int> ids, int? removeFirst) Draw(TeklaModelService modelService)
        => modelService.Execute("probe-temp-graphics.draw", model => GlobalPlane.Run(model, () => DrawCore(model)));

    /// <summary>
    /// Draws rows A to H in turn, each inside its own try, so one failing call is reported and the
    /// rest still draw. Only polyline ids are collected, since those are the only objects later
    /// removed by id.
    /// </summary>
    private static (List<string> lines, List<int> ids, int? removeFirst) DrawCore(Model model)
    {
        var lines = new List<string>();
        var ids = new List<int>();
        // BasePoint also adds the report line that says where the drawing lands, so that line
        // comes first in the draw step.
        Point origin = BasePoint(lines);
        var drawer = new GraphicsDrawer();
        var red = new Color(1, 0, 0);

        // A: DrawLineSegment, which the documentation limits to the active view.
        Label(0, "A");
        try
        {
            lines.Add($"A: DrawLineSegment (active view only per the docs) returned {drawer.DrawLineSegment(At(0, 0), At(0, 1000), red)}");
        }
        catch (Exception ex) { lines.Add($"A: DrawLineSegment threw {ex.GetType().Name}: {ex.Message}"); }

        // B-F: DrawPolyLine with different line types and widths, then a width the docs do not list.
        int? removeFirst = PolyLine(1, "B", GraphicPolyLine.LineType.SolidLine, 1);
        // The ids of C to F are not kept here; PolyLine has already added them to ids.
        PolyLine(2, "C", GraphicPolyLine.LineType.SolidLine, 4);
        PolyLine(3, "D", GraphicPolyLine.LineType.LongDash, 1);
        PolyLine(4, "E", GraphicPolyLine.LineType.LongDash, 4);
        PolyLine(5, "F", GraphicPolyLine.LineType.SolidLine, 3);
        lines.Add("  (F uses width 3, which the docs do not list: does it draw, and how wide?)");

        // G: DrawMeshSurface, filled triangles.
        Label(6, "G");
        try
        {
            var mesh = new Mesh();
            mesh.AddPoint(At(6, 0));
            mesh.AddPoint(At(6, 1000));
            // Points 2 and 3 lie 1000 mm beyond row 6 in +Y (6 × 300 = 1800, then + 1000). With
            // points 0 and 1 they form the corners of a 1 m by 1 m square.
            mesh.AddPoint(new Point(origin.X + 1000, origin.Y + 1800 + 1000, origin.Z));
            mesh.AddPoint(new Point(origin.X, origin.Y + 1800 + 1000, origin.Z));
            // Each half of the square is added in both windings (0,1,2 with 2,1,0, and 0,2,3 with
            // 3,2,0), so both sides of the square carry faces.
            mesh.AddTriangle(0, 1, 2);
            mesh.AddTriangle(0, 2, 3);
            mesh.AddTriangle(2, 1, 0);
            mesh.AddTriangle(3, 2, 0);
            lines.Add($"G: DrawMeshSurface (1 m square) returned {drawer.DrawMeshSurface(mesh, new Color(1, 0.5, 0))}");
        }
        catch (Exception ex) { lines.Add($"G: DrawMeshSurface threw {ex.GetType().Name}: {ex.Message}"); }

        // H: DrawText on its own, higher up.
        try
        {
            // H sits 3300 mm along +Y, beyond the mesh, which ends at 2800 mm, and has no row
            // label of its own.
            lines.Add($"H: DrawText 'MCP probe H' returned {drawer.DrawText(new Point(origin.X, origin.Y + 3300, origin.Z), "MCP probe H", red)}");
        }
        catch (Exception ex) { lines.Add($"H: DrawText threw {ex.GetType().Name}: {ex.Message}"); }

        lines.Add("Polyline ids: " + string.Join(", ", ids));
        return (lines, ids, removeFirst);

        // Row r lies r × 300 mm along +Y from the base point, and x runs along +X. For example,
        // At(3, 1000) from the origin is (1000, 900, 0).
        Point At(int row, double x) => new(origin.X + x, origin.Y + row * 300, origin.Z);

        void Label(int row, string text)
        {
            try
            {
                // Each label sits 150 mm before the start of its row's line, at x = -150.
                lines.Add($"  label '{text}': DrawText returned {drawer.DrawText(At(row, -150), text, red)}");
            }
            catch (Exception ex)
            {
                lines.Add($"  label '{text}': DrawText threw {ex.GetType().Name}: {ex.Message}");
            }
        }

        int? PolyLine(int row, string letter, GraphicPolyLine.LineType type, int width)
        {
            Label(row, letter);
            try
            {
                // Each polyline is a straight 1 m segment from At(row, 0) to At(row, 1000). Its id
                // is added to ids only when the call returns.
                int id = drawer.DrawPolyLine(new GraphicPolyLine(new PolyLine(new List<Point> { At(row, 0), At(row, 1000) }), red, width, type));
                ids.Add(id);
                lines.Add($"{letter}: DrawPolyLine {type} width {width} returned id {id}");
                return id;
            }
            catch (Exception ex)
            {
                lines.Add($"{letter}: DrawPolyLine {type} width {width} threw {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// The base point for the drawing: 200 mm above the midpoint of the selected part's bounding box, so
    /// the strokes clear the part; the global origin when nothing usable is selected.
    /// </summary>
    private static Point BasePoint(List<string> lines)
    {
        try
        {
            // Walks the current selection in Tekla and uses the first Part that has a bounding
            // box. Other object types and parts without a box are skipped.
            ModelObjectEnumerator selected = new ModelObjectSelector().GetSelectedObjects();
            while (selected.MoveNext())
            {
                if (selected.Current is not Part part)
                {
                    continue;
                }
                Box? box = SolidProbe.BoxOf(part);
                if (box is not { } b)
                {
                    continue;
                }
                // The point is the box's plan midpoint, raised 200 mm above its top. For example,
                // a box spanning X 0 to 400, Y 0 to 200 and Z 0 to 300 gives (200, 100, 500).
                var point = new Point((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2, b.MaxZ + 200);
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Drawing 200 mm above the selected part {0}: base point ({1:0}, {2:0}, {3:0}). Rows run in +Y, 300 mm apart; each line is 1 m along +X.",
                    part.Identifier.ID, point.X, point.Y, point.Z));
                return point;
            }
        }
        catch
        {
        }
        // Reached both when no usable part is selected and when reading the selection threw,
        // because the empty catch above swallows the error.
        lines.Add("Nothing is selected: drawing at the global origin (select a part first to draw next to it). Rows run in +Y, 300 mm apart; each line is 1 m along +X.");
        return new Point(0, 0, 0);
    }

    /// <summary>
    /// Runs inside modelService.Execute like the drawing does. Any exception is turned into a
    /// report line, so Run continues to the next step.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string Remove(TeklaModelService modelService, List<int> ids)
        => modelService.Execute("probe-temp-graphics.remove", _ =>
        {
            try
            {
                // The ids are passed as a non-generic ArrayList of boxed ints. The call returns
                // nothing, so the report can only say that it did not throw.
                new GraphicsDrawer().RemoveTemporaryGraphicsObjects(new ArrayList(ids));
                return $"RemoveTemporaryGraphicsObjects({string.Join(", ", ids)}) returned (void).";
            }
            catch (Exception ex)
            {
                return $"RemoveTemporaryGraphicsObjects threw {ex.GetType().Name}: {ex.Message}";
            }
        });

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string Redraw(TeklaModelService modelService)
        => modelService.Execute("probe-temp-graphics.redraw", _ =>
        {
            try
            {
                // With no active view the step just reports that fact, and nothing is redrawn.
                View? view = ViewHandler.GetActiveView();
                return view is null ? "No active view, so nothing was redrawn." : $"RedrawView('{view.Name}') returned {ViewHandler.RedrawView(view)}.";
            }
            catch (Exception ex)
            {
                return $"RedrawView threw {ex.GetType().Name}: {ex.Message}";
            }
        });

    private static void Wait(List<string> lines, int seconds, string what)
    {
        Say(lines, $"Waiting {seconds} s. {what}");
        // Blocks the calling thread for the whole wait. The wait runs outside
        // modelService.Execute, between model calls.
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        Say(lines, string.Empty);
    }

    private static void Say(List<string> lines, string line)
    {
        // Empty lines stay unstamped so they show as blank separators between steps. The stamp
        // uses the local clock.
        string stamped = line.Length == 0 ? line : $"[{DateTime.Now:HH:mm:ss}] {line}";
        Console.Error.WriteLine(stamped);
        lines.Add(stamped);
    }

    /// <summary>Writes the report to a probe file, so it can be read back afterwards.</summary>
    private static int Emit(List<string> lines)
    {
        try
        {
            // The file name carries the local date and time down to the second.
            string file = ServerPaths.ProbeFile($"temp-graphics-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            // UTF-8 without a byte order mark.
            File.WriteAllLines(file, lines, new UTF8Encoding(false));
            Console.Error.WriteLine();
            Console.Error.WriteLine("Also written to " + file);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"(could not write the report file: {ex.Message})");
        }
        // Returns 0 even when the file could not be written, since every line has already gone to
        // standard error.
        return 0;
    }
}
