/*
 * Command-line diagnostic that drives the interactive model and drawing pickers and reports how
 * each call returned or threw. Run gathers an intro line, then the model pick through
 * TeklaModelService.Execute, then the drawing pick through TeklaDrawingService.Execute, in that
 * order, and hands every line to Emit, which prints them to stderr and writes them to a probe
 * file. Each pick blocks until the user clicks or cancels, and each records elapsed time and the
 * exception type so a cancel can be told apart from a failure. Run returns 0 after emitting and 1
 * if an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TeklaMcpServer.Config;
using TD = Tekla.Structures.Drawing;
using TM = Tekla.Structures.Model;
using TMU = Tekla.Structures.Model.UI;
namespace TeklaMcpServer.Services;
public static class PointPickProbe
{
    public const string Flag = "--probe-point-pick";

    /// <summary>
    /// Pick exceptions are caught inside each core and recorded as lines, so 1 comes only from
    /// failures outside them, such as in the Execute calls themselves.
    /// </summary>
    public static int Run(TeklaModelService modelService, TeklaDrawingService drawingService)
    {
        try
        {
            var lines = new List<string>
            {
                "This probe calls Tekla's own interactive Picker and BLOCKS waiting for you to click in the Tekla UI (or press Escape to cancel). " +
                "It will run the model-side pick first, then the drawing-side pick (skipped if no drawing is open). Read-only.",
            };
            // Both picks block, so the drawing pick starts only after the model pick has returned
            // or thrown.
            lines.AddRange(ProbeModelPick(modelService));
            lines.AddRange(ProbeDrawingPick(drawingService));
            return Emit(lines);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Point pick probe failed: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Runs the model picker body through the serialized <see cref="TeklaModelService"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static List<string> ProbeModelPick(TeklaModelService modelService) =>
        modelService.Execute("probe-point-pick.model", ProbeModelPickCore);

    /// <summary>
    /// Reports the point exactly as PickPoint returns it, with no work-plane conversion.
    /// </summary>
    private static List<string> ProbeModelPickCore(TM.Model model)
    {
        var lines = new List<string> { string.Empty, "--- model pick ---" };
        Console.Error.WriteLine("Click a point in the Tekla MODEL view now (or press Escape to cancel)...");
        // UtcNow keeps the elapsed time free of local clock shifts such as daylight-saving
        // changes.
        var started = DateTime.UtcNow;
        try
        {
            var point = new TMU.Picker().PickPoint("MCP probe: click a point in the model");
            var elapsed = DateTime.UtcNow - started;
            lines.Add($"PickPoint returned after {elapsed.TotalSeconds:F1}s: X={point.X:F2} Y={point.Y:F2} Z={point.Z:F2}");
        }
        catch (Exception ex)
        {
            var elapsed = DateTime.UtcNow - started;
            // Every exception is caught here; IsLikelyInterrupt only appends a hint, for example
            // when the type name or message contains "interrupt" in any case.
            lines.Add($"PickPoint THREW after {elapsed.TotalSeconds:F1}s: {ex.GetType().FullName}: {ex.Message}"
                + (IsLikelyInterrupt(ex) ? " -- looks like a user-cancel (Escape)." : string.Empty));
        }
        return lines;
    }

    /// <summary>
    /// Runs the drawing picker body through the serialized <see cref="TeklaDrawingService"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static List<string> ProbeDrawingPick(TeklaDrawingService drawingService) =>
        drawingService.Execute("probe-point-pick.drawing", ProbeDrawingPickCore);

    private static List<string> ProbeDrawingPickCore(TD.DrawingHandler handler)
    {
        var lines = new List<string> { string.Empty, "--- drawing pick ---" };
        var drawing = handler.GetActiveDrawing();
        // With no active drawing the section holds its header and a skip line, and the picker is
        // never created.
        if (drawing is null)
        {
            lines.Add("No drawing is open in the drawing editor; drawing-side pick SKIPPED. Open one and run this probe again to test it.");
            return lines;
        }
        lines.Add($"active drawing: mark='{drawing.Mark}' name='{drawing.Name}'");

        Console.Error.WriteLine("Click a point in the Tekla DRAWING view now (or press Escape to cancel)...");
        var started = DateTime.UtcNow;
        try
        {
            TD.UI.Picker picker = handler.GetPicker();
            // The view comes back through an out parameter and may be null, which the message
            // below handles.
            picker.PickPoint("MCP probe: click a point in the drawing", out var pickedPoint, out var pickedView);
            var elapsed = DateTime.UtcNow - started;
            lines.Add($"PickPoint returned after {elapsed.TotalSeconds:F1}s: X={pickedPoint.X:F2} Y={pickedPoint.Y:F2} Z={pickedPoint.Z:F2}, "
                    + $"view={(pickedView is null ? "null" : pickedView.GetType().Name)}");
        }
        catch (TD.PickerInterruptedException ex)
        {
            var elapsed = DateTime.UtcNow - started;
            // This catch must precede the general one; C# rejects a specific catch placed after a
            // catch of Exception.
            lines.Add($"PickPoint THREW PickerInterruptedException after {elapsed.TotalSeconds:F1}s: {ex.Message} -- confirmed user-cancel (Escape).");
        }
        catch (Exception ex)
        {
            var elapsed = DateTime.UtcNow - started;
            lines.Add($"PickPoint THREW after {elapsed.TotalSeconds:F1}s: {ex.GetType().FullName}: {ex.Message}");
        }
        return lines;
    }

    // Fallback for channels that surface the interrupt as something other than PickerInterruptedException.
    private static bool IsLikelyInterrupt(Exception ex)
        => ex.GetType().Name.IndexOf("Interrupt", StringComparison.OrdinalIgnoreCase) >= 0
           || ex.Message?.IndexOf("interrupt", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Console output comes first, so the report is visible even when writing the file fails.
    /// </summary>
    private static int Emit(List<string> lines)
    {
        foreach (var line in lines)
            Console.Error.WriteLine(line);

        try
        {
            var path = ServerPaths.ProbeFile($"point-pick-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
            Console.Error.WriteLine();
            Console.Error.WriteLine("Also written to " + path);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("(could not write the report file: " + ex.Message + ")");
        }

        // Returns 0 whether or not the report file was written.
        return 0;
    }
}
