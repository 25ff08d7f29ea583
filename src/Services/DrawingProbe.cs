/*
 * Runs one-off diagnostic probes against a live Tekla session from the command line. Each public
 * Run method executes a core routine through the model or drawing service's Execute, collects a
 * list of report lines and passes it to Emit, which echoes the lines to stderr and saves them as a
 * timestamped file. The read-only probes list the selection, the UDA definitions and object
 * geometry. The write probes change text, visibility, mark content or mark position, then save,
 * close and reopen the drawing, re-find the object by identifier through FindById, and put the
 * original value back in a finally block. The mark-move probe is split across two process runs
 * that share a JSON state file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures;
using Tekla.Structures.DrawingInternal;
using Tekla.Structures.Model;
using TeklaMcpServer.Config;
using Drawing = Tekla.Structures.Drawing;
using Geometry3d = Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services;

/// <summary>
/// Ad-hoc on-site probes for questions about the drawing API that can't be answered offline.
/// Each <c>--probe-*</c> CLI flag runs one probe, echoes the full report to stderr and writes it
/// into ProbeDir (readable even without a console window). Nothing here is part of the runtime
/// server loop or any tool surface.
/// </summary>
public static class DrawingProbe
{
    /// <summary>
    /// CLI flag that runs <see cref="RunUdas"/>. Dispatched from <c>Program.Main</c>.
    /// </summary>
    public const string UdaFlag = "--probe-drawing-udas";

    /// <summary>
    /// CLI flag that runs <see cref="RunSelection"/> — a read-only dump of whatever is
    /// currently selected in the running Drawing Editor. Dispatched from <c>Program.Main</c>.
    /// </summary>
    public const string SelectionFlag = "--probe-drawing-selection";

    /// <summary>
    /// CLI flag that runs <see cref="RunContentEdit"/> — a text + visibility write test
    /// against whatever is selected in the running Drawing Editor (WRITES; scratch drawing).
    /// Dispatched from <c>Program.Main</c>.
    /// </summary>
    public const string ContentEditFlag = "--probe-drawing-content-edit";

    /// <summary>
    /// CLI flag that runs <see cref="RunGeometry"/> — a read-only dump of each selected
    /// drawing object's type, method-call success, and whatever geometry it exposes.
    /// Dispatched from <c>Program.Main</c>.
    /// </summary>
    public const string GeometryFlag = "--probe-drawing-geometry";

    /// <summary>
    /// CLI flag that runs <see cref="RunMarkEdit"/> — a mark content + geometry move
    /// write test against whatever Mark is selected in the running Drawing Editor (WRITES;
    /// scratch drawing). Dispatched from <c>Program.Main</c>.
    /// </summary>
    public const string MarkEditFlag = "--probe-drawing-mark-edit";

    /// <summary>
    /// CLI flag that runs <see cref="RunMarkMove"/> — an isolated, two-run mark move
    /// persistence probe against whatever single Mark is selected in the running Drawing
    /// Editor on the first invocation; the second invocation restores and reports. WRITES
    /// on run 1; nothing content-related. Dispatched from <c>Program.Main</c>.
    /// </summary>
    public const string MarkMoveFlag = "--probe-drawing-mark-move";

    /// <summary>
    /// Parses an optional name filter from the flag, reads the UDA catalog on the model side, lists
    /// the matching drawing UDAs, and then appends the write test on the active drawing. Any
    /// exception escaping these steps returns 1 before Emit runs. In that case no report file is
    /// written, and even the catalog listing is lost.
    /// </summary>
    public static int RunUdas(TeklaModelService modelService, TeklaDrawingService drawingService, Semantic.UdaCatalog catalog, string argument)
    {
        // For example, "--probe-drawing-udas=PROJECT" yields "PROJECT". A bare flag, or one ending
        // in '=', yields null, which lists every drawing definition.
        string? filter = ArgumentValue(argument);
        try
        {
            // The catalog is read once through the model service before any drawing handler work
            // starts. Both the listing and the write test use this same view.
            Semantic.UdaCatalogView view = LoadCatalog(modelService, catalog);
            var lines = DescribeCatalog(view, filter);
            // The write test runs whatever the filter is: the filter narrows only the printed
            // rows, not the choice of write target.
            lines.AddRange(ProbeWrite(drawingService, view));
            return Emit(lines, "drawing-uda");
        }
        catch (Exception ex)
        {
            // The exception text goes only to stderr, because Emit is never reached on this path.
            Console.Error.WriteLine("Drawing UDA probe failed: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Reads the UDA catalog on the model side, kept behind a NoInlining seam like every other
    /// Execute call in this file.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Semantic.UdaCatalogView LoadCatalog(TeklaModelService modelService, Semantic.UdaCatalog catalog)
        => modelService.Execute("probe-drawing-udas", model =>
            UdaCatalogOperations.Ensure(model, catalog, true, NullLogger.Instance, false));

    /// <summary>
    /// Builds the header and the table rows. The header reports the unfiltered total and the count
    /// of definitions tied to drawing object types; the rows respect the filter.
    /// </summary>
    private static List<string> DescribeCatalog(Semantic.UdaCatalogView view, string? filter)
    {
        // A definition counts when AppliesTo is true for at least one drawing object type. A
        // definition that applies to several types is still counted once.
        var definitions = view.Definitions.Where(d => DrawingOperations.DrawingObjectTypes.Any(d.AppliesTo)).ToList();
        var lines = new List<string>
        {
            $"UDA catalog for model '{view.ModelKey}': {view.Definitions.Count} total definition(s), read in {view.ReadMs} ms.",
            "Drawing object types checked: " + string.Join(", ", DrawingOperations.DrawingObjectTypes),
            $"{definitions.Count} definition(s) are assigned to at least one of them " +
            "(if this is > 0, obdedor_find_udas(objectType: \"GA_DRAWING\") etc. already finds them with no new code):",
        };

        // The filter is a case-insensitive substring test on Name or Label, so "proj" matches a
        // Name of "PROJECT_NO" or a Label of "Project". A filter that is null or only whitespace
        // keeps every row.
        var rows = string.IsNullOrWhiteSpace(filter)
            ? definitions
            : definitions.Where(d => d.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || d.Label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Name is left-aligned to 32 characters, DataType to 6 and Visibility to 8. Longer values
        // are not cut; they push the following columns to the right.
        foreach (Semantic.UdaDefinition d in rows)
            lines.Add($"  {d.Name,-32} {d.DataType,-6} {d.Visibility,-8} label='{d.Label}' types=[{string.Join(",", d.ObjectTypes)}]"
                + (d.IsReadOnly ? " READONLY" : string.Empty));
        return lines;
    }

    /// <summary>
    /// Runs the write test inside the drawing service's Execute, so the core routine receives a
    /// DrawingHandler.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static List<string> ProbeWrite(TeklaDrawingService drawingService, Semantic.UdaCatalogView view)
        => drawingService.Execute("probe-drawing-udas.write", handler => ProbeWriteCore(handler, view));

    /// <summary>
    /// Runs set, read, commit, read, save, close+reopen and read, logging the result of each stage,
    /// then restores the original value in the finally block. CommitChanges and close+reopen each
    /// have their own catch, so a throw there still lets the later stages and the restore run.
    /// </summary>
    private static List<string> ProbeWriteCore(Drawing.DrawingHandler handler, Semantic.UdaCatalogView view)
    {
        var lines = new List<string> { string.Empty, "--- write test (active drawing only; WRITES to it - use a scratch drawing) ---" };
        // Every later step needs an open drawing, so with none open the routine returns only the
        // skip note.
        Drawing.Drawing? active = handler.GetActiveDrawing();
        if (active is null)
        {
            lines.Add("No drawing is open in the drawing editor, so the write test was skipped. " +
                "Open a SCRATCH drawing in Tekla and run this probe again.");
            return lines;
        }

        // Mark and name identify which drawing was written to, so the value can be checked or
        // restored by hand in Tekla.
        lines.Add($"active drawing: mark='{active.Mark}' name='{active.Name}'");

        // Pick a plainly writable target: any non-readonly string UDA assigned to a drawing object type.
        Semantic.UdaDefinition? target = view.Definitions.FirstOrDefault(d =>
            d.DataType == "string" && !d.IsReadOnly && DrawingOperations.DrawingObjectTypes.Any(d.AppliesTo));
        // The target is the first definition in catalog order that is a non-readonly string UDA
        // for a drawing type. With none, nothing is written.
        if (target is null)
        {
            lines.Add("No writable string UDA assigned to a drawing object type was found in the " +
                "catalog, so the write test was skipped.");
            return lines;
        }

        // This is the same text as ProbeMarkerValue but kept as a separate local constant.
        const string probeValue = "MCPPROBE";
        lines.Add($"testing UDA '{target.Name}' (stored as {target.DataType}) on the active drawing.");

        // Capture the value before touching anything, so the finally block restores it.
        string originalValue = string.Empty;
        // GetUserProperty fills originalValue through the ref parameter. When it returns false,
        // originalValue stays empty and hadValue records that nothing was stored.
        bool hadValue = active.GetUserProperty(target.Name, ref originalValue);
        lines.Add("before: GetUserProperty -> " + (hadValue ? $"'{originalValue}'" : "false (no value stored)"));

        try
        {
            bool set = active.SetUserProperty(target.Name, probeValue);
            lines.Add($"SetUserProperty('{target.Name}', '{probeValue}') returned {set}");
            // This read comes before CommitChanges, so it shows whether the value is visible in
            // memory straight after SetUserProperty.
            lines.Add("read back immediately (no CommitChanges yet): " + ReadBack(active, target.Name));

            try
            {
                bool committed = active.CommitChanges("MCP probe: drawing UDA write test");
                lines.Add($"CommitChanges(message) returned {committed}");
            }
            catch (Exception ex)
            {
                lines.Add($"CommitChanges THREW {ex.GetType().Name}: {ex.Message}");
            }

            // Comparing this line with the earlier read shows what CommitChanges changed, if
            // anything.
            lines.Add("read back after CommitChanges: " + ReadBack(active, target.Name));

            try
            {
                bool saved = handler.SaveActiveDrawing();
                lines.Add($"SaveActiveDrawing() returned {saved}");

                // The && short-circuits, so if CloseActiveDrawing returns false, SetActiveDrawing
                // is never called and reopened is false. SetActiveDrawing is handed the Drawing
                // object obtained before the close.
                bool reopened = handler.CloseActiveDrawing(true) && handler.SetActiveDrawing(active, true);
                lines.Add($"close+reopen returned {reopened}");
                if (reopened)
                {
                    Drawing.Drawing? active2 = handler.GetActiveDrawing();
                    string after = active2 is null ? "no active drawing after reopen" : ReadBack(active2, target.Name);
                    // The verdict is a substring test on ReadBack's text. "'MCPPROBE'" contains
                    // the marker and gives SURVIVED, while "false" or "''" gives DID NOT SURVIVE.
                    lines.Add("read back after close+reopen: " + after
                        + (after.Contains(probeValue) ? " -> SURVIVED" : " -> DID NOT SURVIVE (or could not be read)"));
                }
            }
            catch (Exception ex)
            {
                lines.Add($"close+reopen THREW {ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            // Restore in a finally so an exception above can't leave the drawing mutated.
            try
            {
                // Re-resolve the active drawing: the close/reopen attempt above may have
                // changed it, and the original `active` object may be stale.
                Drawing.Drawing? toRestore = handler.GetActiveDrawing();
                // Restore depends on a drawing being active at this point. If the close succeeded
                // but the reopen did not, nothing is active and the value stays as the probe left
                // it.
                if (toRestore is null)
                {
                    lines.Add("restore SKIPPED: no drawing is active after the probe ran. " +
                        "Restore the value by hand in Tekla if needed.");
                }
                else
                {
                    // There is no step that removes the property. When no value existed before,
                    // the restore writes an empty string, so the property ends empty rather than
                    // unset.
                    string restoreTo = hadValue ? originalValue : string.Empty;
                    bool restored = toRestore.SetUserProperty(target.Name, restoreTo);
                    // The restore is committed even if SetUserProperty returned false. The final
                    // ReadBack shows what actually stuck.
                    bool committedRestore = toRestore.CommitChanges("MCP probe: restore");
                    lines.Add($"restore: wrote back {(hadValue ? $"'{originalValue}'" : "empty string (had no original value)")}, " +
                        $"SetUserProperty returned {restored}, CommitChanges returned {committedRestore}: "
                        + ReadBack(toRestore, target.Name));
                }
            }
            catch (Exception ex)
            {
                // A failure during restore is logged, not rethrown, so the report still reaches
                // Emit.
                lines.Add($"restore THREW {ex.GetType().Name}: {ex.Message}. Restore the value by hand in Tekla if needed.");
            }
        }

        return lines;
    }

    /// <summary>
    /// Returns the stored value in quotes when GetUserProperty succeeds, and the bare word false
    /// otherwise. An empty stored value therefore prints as '' and can be told apart from a failed
    /// read.
    /// </summary>
    private static string ReadBack(Drawing.Drawing drawing, string name)
    {
        string value = string.Empty;
        return drawing.GetUserProperty(name, ref value) ? $"'{value}'" : "false";
    }

    // ---------------------------------------------------------------
    // --probe-drawing-selection / --probe-drawing-content-edit / --probe-drawing-geometry
    // ---------------------------------------------------------------

    /// <summary>Fixed sentinel value every content-test run writes.</summary>
    private const string ProbeMarkerValue = "MCPPROBE";

    /// <summary>Cap on how many objects one selection listing enumerates.</summary>
    private const int SelectionCap = 200;

    /// <summary>
    /// Read-only listing of the current selection. It returns 1 only if an exception escapes the
    /// drawing service call.
    /// </summary>
    public static int RunSelection(TeklaDrawingService drawingService)
    {
        try
        {
            return Emit(DescribeSelection(drawingService), "drawing-selection");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Drawing selection probe failed: " + ex);
            return 1;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static List<string> DescribeSelection(TeklaDrawingService drawingService)
        => drawingService.Execute("probe-drawing-selection", DescribeSelectionCore);

    /// <summary>
    /// Lists each selected object's type and identifiers, up to SelectionCap entries, under a
    /// header that gives the true total.
    /// </summary>
    private static List<string> DescribeSelectionCore(Drawing.DrawingHandler handler)
    {
        var lines = new List<string>();
        Drawing.Drawing? active = handler.GetActiveDrawing();
        if (active is null)
        {
            lines.Add("No drawing is open in the drawing editor. Open one, select some objects in it, " +
                "and run this probe again.");
            return lines;
        }

        lines.Add($"active drawing: mark='{active.Mark}' name='{active.Name}'");

        // The enumerator is walked to the end even past the cap, so count is the real total while
        // only the first SelectionCap objects are described.
        Drawing.DrawingObjectEnumerator selected = handler.GetDrawingObjectSelector().GetSelected();
        var described = new List<string>();
        int count = 0;
        while (selected.MoveNext())
        {
            count++;
            // For example, with 250 objects selected, described holds entries [1] to [200], and
            // the header reads "250 object(s) selected (showing the first 200):".
            if (count <= SelectionCap)
                described.Add($"  [{count}] " + DescribeObject(selected.Current));
        }

        // The header is added before the described rows, even though it can only be built after
        // the whole enumeration.
        lines.Add(count == 0
            ? "Nothing is selected in the drawing editor. Select one or more objects in Tekla " +
              "(marks, parts, dimensions, ...) and run this probe again."
            : $"{count} object(s) selected" + (count > SelectionCap ? $" (showing the first {SelectionCap})" : "") + ":");
        lines.AddRange(described);
        return lines;
    }

    /// <summary>
    /// Reads the drawing identifier and the model identifier in separate try blocks, so if one read
    /// throws, the other is still printed.
    /// </summary>
    private static string DescribeObject(Drawing.DrawingObject obj)
    {
        string type = obj.GetType().Name;

        string drawingId;
        try
        {
            Identifier id = obj.GetIdentifier();
            drawingId = $"id={id.ID} guid={id.GUID}";
        }
        catch (Exception ex)
        {
            drawingId = "id read failed: " + ex.Message;
        }

        string modelId = string.Empty;
        // Only drawing objects of type ModelObject carry a ModelIdentifier pointing to the model
        // object. All other types get an empty suffix.
        if (obj is Drawing.ModelObject modelObject)
        {
            try
            {
                Identifier id = modelObject.ModelIdentifier;
                modelId = $" modelId={id.ID} modelGuid={id.GUID}";
            }
            catch (Exception ex)
            {
                modelId = " modelId read failed: " + ex.Message;
            }
        }

        return $"type={type} {drawingId}{modelId}";
    }

    /// <summary>
    /// Unlike the selection and geometry probes, this one passes the core routine straight to
    /// Execute, without a NoInlining wrapper.
    /// </summary>
    public static int RunContentEdit(TeklaDrawingService drawingService)
    {
        try
        {
            return Emit(drawingService.Execute("probe-drawing-content-edit", ProbeContentEdit), "drawing-content-edit");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Drawing content edit probe failed: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Collects the whole selection, with no cap, into a list, because it is searched twice: once
    /// for the first Text and once for the first IHideable. Each test runs or is skipped on its
    /// own.
    /// </summary>
    private static List<string> ProbeContentEdit(Drawing.DrawingHandler handler)
    {
        var lines = new List<string> { "WRITES to the active drawing - use a scratch drawing. " +
            "Select a Text object and/or something else (Mark, Bolt, Dimension, ...) in the Tekla drawing editor before running this." };

        Drawing.Drawing? active = handler.GetActiveDrawing();
        if (active is null)
        {
            lines.Add("No drawing is open in the drawing editor. Open one, select objects, and run this probe again.");
            return lines;
        }

        lines.Add($"active drawing: mark='{active.Mark}' name='{active.Name}'");

        var selectedObjects = new List<Drawing.DrawingObject>();
        Drawing.DrawingObjectEnumerator selected = handler.GetDrawingObjectSelector().GetSelected();
        while (selected.MoveNext())
            selectedObjects.Add(selected.Current);

        if (selectedObjects.Count == 0)
        {
            lines.Add("Nothing is selected. Select a Text object and/or a hideable object (Mark, Bolt, Dimension, ...) " +
                "and run this probe again.");
            return lines;
        }

        lines.Add($"{selectedObjects.Count} object(s) selected.");

        // Only the first selected Text is tested; any further Text objects are ignored.
        Drawing.Text? text = selectedObjects.OfType<Drawing.Text>().FirstOrDefault();
        if (text is null)
        {
            lines.Add(string.Empty);
            lines.Add("--- text test SKIPPED: no Text object is selected. ---");
        }
        else
        {
            // ProbeText may close and reopen the drawing. The visibility test below still receives
            // the original active drawing and the object from the first enumeration.
            ProbeText(handler, active, text, lines);
        }

        Drawing.DrawingObject? hideableObject = selectedObjects.FirstOrDefault(o => o is Drawing.IHideable);
        // The negated pattern does the null check and the cast together. hideableObject is kept as
        // a DrawingObject for its identifier and Modify.
        if (hideableObject is not Drawing.IHideable hideable)
        {
            lines.Add(string.Empty);
            lines.Add("--- visibility test SKIPPED: no IHideable object is selected. ---");
        }
        else
        {
            ProbeVisibility(handler, active, hideableObject, hideable, lines);
        }

        return lines;
    }

    /// <summary>
    /// The identifier is captured up front because after close+reopen the old Text object belongs
    /// to the previous object graph. If the identifier cannot be read, textId stays null, FindById
    /// returns null, and both the read-back and the restore report a failed lookup.
    /// </summary>
    private static void ProbeText(Drawing.DrawingHandler handler, Drawing.Drawing active, Drawing.Text text, List<string> lines)
    {
        lines.Add(string.Empty);
        lines.Add("--- text test ---");

        int? textId = null;
        try { textId = text.GetIdentifier().ID; } catch { }
        lines.Add($"testing Text id={textId}");

        // If TextString cannot be read, the method returns before anything is written. This
        // happens before the try, so its finally with the restore never runs.
        string original;
        try
        {
            original = text.TextString;
        }
        catch (Exception ex)
        {
            lines.Add($"reading TextString THREW {ex.GetType().Name}: {ex.Message}");
            return;
        }

        lines.Add($"before: '{original}'");

        try
        {
            // The new text is sent with Modify, and Modify's return value is logged alongside an
            // immediate read of the property.
            text.TextString = ProbeMarkerValue;
            bool modified = text.Modify();
            lines.Add($"TextString set to '{ProbeMarkerValue}', Modify() returned {modified}");
            lines.Add($"read back immediately: '{text.TextString}'");

            bool saved = handler.SaveActiveDrawing();
            lines.Add($"SaveActiveDrawing() returned {saved}");

            // Round-trip the drawing so the read-back comes from a freshly opened drawing.
            try
            {
                bool reopened = handler.CloseActiveDrawing(true) && handler.SetActiveDrawing(active, true);
                lines.Add($"close+reopen returned {reopened}");
                if (reopened)
                {
                    Drawing.Drawing? active2 = handler.GetActiveDrawing();
                    // The found object is cast with 'as', so an object with a matching ID but a
                    // different type is treated as not found.
                    Drawing.Text? text2 = active2 is null ? null : FindById(active2, textId) as Drawing.Text;
                    // Unlike the UDA probe's substring test, this verdict requires an exact match
                    // with the marker.
                    lines.Add(text2 is null
                        ? "could not find the same Text object after reopening (id lookup failed)"
                        : $"read back after close+reopen: '{text2.TextString}'"
                          + (text2.TextString == ProbeMarkerValue ? " -> SURVIVED" : " -> DID NOT SURVIVE"));
                }
            }
            catch (Exception ex)
            {
                lines.Add($"close+reopen THREW {ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            try
            {
                // The restore works on whichever drawing is active now, re-found by ID. If no
                // close+reopen happened, FindById simply finds the same Text in the current graph.
                Drawing.Drawing? toRestore = handler.GetActiveDrawing();
                Drawing.Text? text2 = toRestore is null ? null : FindById(toRestore, textId) as Drawing.Text;
                if (text2 is null)
                {
                    lines.Add("restore SKIPPED: could not find the Text object to restore. Restore it by hand in Tekla if needed.");
                }
                else
                {
                    text2.TextString = original;
                    bool modified = text2.Modify();
                    // The restore is saved, but SaveActiveDrawing's return value here is not
                    // logged.
                    handler.SaveActiveDrawing();
                    lines.Add($"restore: wrote back '{original}', Modify() returned {modified}");
                }
            }
            catch (Exception ex)
            {
                lines.Add($"restore THREW {ex.GetType().Name}: {ex.Message}. Restore it by hand in Tekla if needed.");
            }
        }
    }

    /// <summary>
    /// Flips the object's hidden state to the opposite of its current value, so the test always
    /// changes something, whatever the starting state. It then saves, reopens, checks and flips
    /// back.
    /// </summary>
    private static void ProbeVisibility(Drawing.DrawingHandler handler, Drawing.Drawing active, Drawing.DrawingObject obj, Drawing.IHideable hideable, List<string> lines)
    {
        lines.Add(string.Empty);
        lines.Add("--- visibility test ---");

        string typeName = obj.GetType().Name;
        int? objId = null;
        try { objId = obj.GetIdentifier().ID; } catch { }
        lines.Add($"testing {typeName} id={objId}");

        bool originalHidden;
        try
        {
            // If IsHidden cannot be read, the method returns before the try, so neither a toggle
            // nor a restore happens.
            originalHidden = hideable.Hideable.IsHidden;
        }
        catch (Exception ex)
        {
            lines.Add($"reading IsHidden THREW {ex.GetType().Name}: {ex.Message}");
            return;
        }

        lines.Add($"before: IsHidden={originalHidden}");
        // For example, if originalHidden is false, the target is true, so HideFromDrawing is
        // called, and the restore later calls ShowInDrawing.
        bool targetHidden = !originalHidden;

        try
        {
            if (targetHidden)
                hideable.Hideable.HideFromDrawing();
            else
                hideable.Hideable.ShowInDrawing();
            lines.Add($"called {(targetHidden ? "HideFromDrawing" : "ShowInDrawing")}()");

            try
            {
                // The immediate read has its own try, so a throw here does not stop Modify, the
                // save or the reopen check.
                bool immediate = hideable.Hideable.IsHidden;
                lines.Add($"read back immediately: IsHidden={immediate}");
            }
            catch (Exception ex)
            {
                lines.Add($"reading IsHidden after call THREW {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                // Modify also has its own try, because the selected IHideable can be any drawing
                // object type.
                bool modified = obj.Modify();
                lines.Add($"Modify() returned {modified}");
            }
            catch (Exception ex)
            {
                lines.Add($"Modify() THREW {ex.GetType().Name}: {ex.Message}");
            }

            bool saved = handler.SaveActiveDrawing();
            lines.Add($"SaveActiveDrawing() returned {saved}");

            try
            {
                bool reopened = handler.CloseActiveDrawing(true) && handler.SetActiveDrawing(active, true);
                lines.Add($"close+reopen returned {reopened}");
                if (reopened)
                {
                    Drawing.Drawing? active2 = handler.GetActiveDrawing();
                    // FindById runs on the reopened drawing, and the result is cast with 'as' to
                    // IHideable, so a type mismatch shows up as a failed lookup.
                    Drawing.IHideable? hideable2 = (active2 is null ? null : FindById(active2, objId)) as Drawing.IHideable;
                    if (hideable2 is not null)
                    {
                        bool after = hideable2.Hideable.IsHidden;
                        // SURVIVED means the reopened object's IsHidden equals the intended
                        // target, not merely that it changed.
                        lines.Add($"read back after close+reopen: IsHidden={after}"
                            + (after == targetHidden ? " -> SURVIVED" : " -> DID NOT SURVIVE"));
                    }
                    else
                    {
                        lines.Add("could not find the same object after reopening (id lookup failed)");
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add($"close+reopen THREW {ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            try
            {
                Drawing.Drawing? toRestore = handler.GetActiveDrawing();
                Drawing.DrawingObject? obj2 = toRestore is null ? null : FindById(toRestore, objId);
                if (obj2 is Drawing.IHideable hideable2)
                {
                    // The restore applies originalHidden directly instead of toggling again, so it
                    // lands on the starting state even if the first call had no effect.
                    if (originalHidden) hideable2.Hideable.HideFromDrawing();
                    else hideable2.Hideable.ShowInDrawing();
                    // A failed Modify during restore is swallowed, and the save still runs.
                    try { obj2.Modify(); } catch { }
                    handler.SaveActiveDrawing();
                    lines.Add($"restore: set IsHidden back to {originalHidden}");
                }
                else
                {
                    lines.Add("restore SKIPPED: could not find the object to restore. Restore it by hand in Tekla if needed.");
                }
            }
            catch (Exception ex)
            {
                lines.Add($"restore THREW {ex.GetType().Name}: {ex.Message}. Restore it by hand in Tekla if needed.");
            }
        }
    }

    /// <summary>
    /// Read-only geometry dump of the selection. It returns 1 only if an exception escapes the
    /// service call.
    /// </summary>
    public static int RunGeometry(TeklaDrawingService drawingService)
    {
        try
        {
            return Emit(DescribeGeometry(drawingService), "drawing-geometry");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Drawing geometry probe failed: " + ex);
            return 1;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static List<string> DescribeGeometry(TeklaDrawingService drawingService)
        => drawingService.Execute("probe-drawing-geometry", DescribeGeometryCore);

    /// <summary>
    /// Collects the whole selection. The header gives the full count, but only the first
    /// SelectionCap objects are described, each after a blank separator line.
    /// </summary>
    private static List<string> DescribeGeometryCore(Drawing.DrawingHandler handler)
    {
        var lines = new List<string>();
        Drawing.Drawing? active = handler.GetActiveDrawing();
        if (active is null)
        {
            lines.Add("No drawing is open in the drawing editor. Open one, select some objects in it, " +
                "and run this probe again.");
            return lines;
        }

        lines.Add($"active drawing: mark='{active.Mark}' name='{active.Name}'");

        var selected = new List<Drawing.DrawingObject>();
        Drawing.DrawingObjectEnumerator enumerator = handler.GetDrawingObjectSelector().GetSelected();
        while (enumerator.MoveNext())
            selected.Add(enumerator.Current);

        if (selected.Count == 0)
        {
            lines.Add("Nothing is selected in the drawing editor. Select one or more objects " +
                "(marks, texts, parts, dimensions, ...) -- ideally a mix of types -- and run this probe again.");
            return lines;
        }

        lines.Add($"{selected.Count} object(s) selected.");

        foreach (Drawing.DrawingObject obj in selected.Take(SelectionCap))
        {
            lines.Add(string.Empty);
            DescribeObjectGeometry(obj, lines);
        }

        return lines;
    }

    /// <summary>
    /// Prints the object's view, then its boxes. Types that lack IAxisAlignedBoundingBox stop after
    /// the view line. The object-aligned box is tried only for objects that also passed the
    /// axis-aligned check.
    /// </summary>
    private static void DescribeObjectGeometry(Drawing.DrawingObject obj, List<string> lines)
    {
        string typeName = obj.GetType().Name;

        int? objId = null;
        try { objId = obj.GetIdentifier().ID; } catch { }

        lines.Add($"--- {typeName} id={objId} ---");

        try
        {
            // The view's type and FrameOrigin are printed first, so the box coordinates below can
            // be read against the view they belong to.
            Drawing.ViewBase view = obj.GetView();
            lines.Add($"view: {view.GetType().Name} FrameOrigin=({FormatPoint(view.FrameOrigin)})");
        }
        catch (Exception ex)
        {
            lines.Add($"GetView()/FrameOrigin THREW {ex.GetType().Name}: {ex.Message}");
        }

        if (obj is not Drawing.IAxisAlignedBoundingBox aab)
        {
            lines.Add($"{typeName} does not implement IAxisAlignedBoundingBox -- no box geometry available for it.");
            return;
        }

        // Each box read has its own try, so if the axis-aligned read throws, the object-aligned
        // read is still attempted.
        try
        {
            Drawing.RectangleBoundingBox box = aab.GetAxisAlignedBoundingBox();
            lines.Add("AxisAlignedBoundingBox:");
            DescribeBox(box, lines);
        }
        catch (Exception ex)
        {
            lines.Add($"GetAxisAlignedBoundingBox() THREW {ex.GetType().Name}: {ex.Message}");
        }

        if (obj is Drawing.IObjectAlignedBoundingBox oab)
        {
            try
            {
                Drawing.RectangleBoundingBox box = oab.GetObjectAlignedBoundingBox();
                lines.Add("ObjectAlignedBoundingBox:");
                DescribeBox(box, lines);
            }
            catch (Exception ex)
            {
                lines.Add($"GetObjectAlignedBoundingBox() THREW {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Prints the four corners, min and max points with two decimals, width and height with two
    /// decimals, and AngleToAxis with four decimals.
    /// </summary>
    private static void DescribeBox(Drawing.RectangleBoundingBox box, List<string> lines)
    {
        lines.Add($"  UpperLeft={FormatPoint(box.UpperLeft)} UpperRight={FormatPoint(box.UpperRight)}");
        lines.Add($"  LowerLeft={FormatPoint(box.LowerLeft)} LowerRight={FormatPoint(box.LowerRight)}");
        lines.Add($"  MinPoint={FormatPoint(box.MinPoint)} MaxPoint={FormatPoint(box.MaxPoint)}");
        lines.Add($"  Width={box.Width:F2} Height={box.Height:F2} AngleToAxis={box.AngleToAxis:F4}");
    }

    /// <summary>
    /// Formats with the invariant culture, so the decimal separator is always '.' and cannot clash
    /// with the ", " between components. For example, (12.5, 3, 0) becomes "12.50, 3.00, 0.00".
    /// </summary>
    private static string FormatPoint(Geometry3d.Point p)
        => FormattableString.Invariant($"{p.X:F2}, {p.Y:F2}, {p.Z:F2}");

    // ---------------------------------------------------------------
    // --probe-drawing-mark-edit
    // WRITES (content + a small geometry MoveObjectRelative) — scratch drawing only.
    // ---------------------------------------------------------------

    /// <summary>Fixed move vector used by the mark move probes and their restoring moves —
    /// 50 in X and Y, plainly distinguishable from no-move noise.</summary>
    private static readonly Geometry3d.Vector MoveTestVector = new(50.0, 50.0, 0.0);

    /// <summary>
    /// Runs the content test and then the in-process move test on one selected Mark. It returns 1
    /// only if an exception escapes.
    /// </summary>
    public static int RunMarkEdit(TeklaDrawingService drawingService)
    {
        try
        {
            return Emit(drawingService.Execute("probe-drawing-mark-edit", ProbeMarkEdit), "drawing-mark-edit");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Drawing mark edit probe failed: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Takes the first Mark in the selection, stopping the enumeration as soon as one is found;
    /// other selected objects are ignored. The content test reopens the drawing, and the move test
    /// that follows still receives the mark object obtained before that.
    /// </summary>
    private static List<string> ProbeMarkEdit(Drawing.DrawingHandler handler)
    {
        var lines = new List<string> { "WRITES to the active drawing - use a scratch drawing. " +
            "Select a Mark (a part mark works best) in the Tekla drawing editor before running this." };

        Drawing.Drawing? active = handler.GetActiveDrawing();
        if (active is null)
        {
            lines.Add("No drawing is open in the drawing editor. Open one, select a Mark, and run this probe again.");
            return lines;
        }

        lines.Add($"active drawing: mark='{active.Mark}' name='{active.Name}'");

        Drawing.Mark? mark = null;
        Drawing.DrawingObjectEnumerator selected = handler.GetDrawingObjectSelector().GetSelected();
        while (selected.MoveNext())
        {
            if (selected.Current is Drawing.Mark m) { mark = m; break; }
        }

        if (mark is null)
        {
            lines.Add("No Mark object is selected. Select a part mark in the Tekla drawing editor and run this probe again.");
            return lines;
        }

        int? markId = null;
        // If the identifier cannot be read, markId stays null. Every FindById call then returns
        // null, so the reopen checks and restores in both tests report a failed lookup.
        try { markId = mark.GetIdentifier().ID; } catch { }
        lines.Add($"testing Mark id={markId}");

        ProbeMarkContent(handler, active, mark, markId, lines);
        ProbeMarkMove(handler, active, mark, markId, lines);

        return lines;
    }

    /// <summary>
    /// Replaces the mark content with a two-element container [Profile, Material], saves, reopens
    /// and reads it back. The finally block then puts back the ContainerElement read at the start.
    /// </summary>
    private static void ProbeMarkContent(Drawing.DrawingHandler handler, Drawing.Drawing active, Drawing.Mark mark, int? id, List<string> lines)
    {
        lines.Add(string.Empty);
        lines.Add("--- content test ---");

        Drawing.ContainerElement original;
        try
        {
            // If the content cannot be read, the method returns before the try, so nothing is
            // written and there is nothing to restore.
            original = mark.Attributes.Content;
            lines.Add("current content:");
            DescribeContent(original, lines);
        }
        catch (Exception ex)
        {
            lines.Add($"reading Attributes.Content THREW {ex.GetType().Name}: {ex.Message}");
            return;
        }

        try
        {
            // Each PropertyElement wraps a part-mark property type, so this content is meaningful
            // mainly for part marks.
            var newContent = new Drawing.ContainerElement();
            newContent.Add(new Drawing.PropertyElement(Drawing.PropertyElement.PropertyElementType.PartMarkPropertyElementTypes.Profile()));
            newContent.Add(new Drawing.PropertyElement(Drawing.PropertyElement.PropertyElementType.PartMarkPropertyElementTypes.Material()));
            mark.Attributes.Content = newContent;
            bool modified = mark.Modify();
            lines.Add($"Content replaced with [Profile, Material], Modify() returned {modified}");

            lines.Add("read back immediately:");
            DescribeContent(mark.Attributes.Content, lines);

            bool saved = handler.SaveActiveDrawing();
            lines.Add($"SaveActiveDrawing() returned {saved}");

            try
            {
                bool reopened = handler.CloseActiveDrawing(true) && handler.SetActiveDrawing(active, true);
                lines.Add($"close+reopen returned {reopened}");
                if (reopened)
                {
                    Drawing.Drawing? active2 = handler.GetActiveDrawing();
                    Drawing.Mark? mark2 = active2 is null ? null : FindById(active2, id) as Drawing.Mark;
                    if (mark2 is null)
                    {
                        lines.Add("could not find the same Mark after reopening (id lookup failed)");
                    }
                    else
                    {
                        lines.Add("read back after close+reopen:");
                        DescribeContent(mark2.Attributes.Content, lines);
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add($"close+reopen THREW {ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            try
            {
                Drawing.Drawing? toRestore = handler.GetActiveDrawing();
                Drawing.Mark? mark2 = toRestore is null ? null : FindById(toRestore, id) as Drawing.Mark;
                if (mark2 is null)
                {
                    lines.Add("restore SKIPPED: could not find the Mark to restore. Restore it by hand in Tekla if needed.");
                }
                else
                {
                    // The restore assigns the same ContainerElement instance that was read from
                    // the old mark object before the change, onto the mark re-found in the current
                    // drawing.
                    mark2.Attributes.Content = original;
                    bool modified = mark2.Modify();
                    handler.SaveActiveDrawing();
                    lines.Add($"restore: wrote back the original Content object, Modify() returned {modified}");
                }
            }
            catch (Exception ex)
            {
                lines.Add($"restore THREW {ex.GetType().Name}: {ex.Message}. Restore it by hand in Tekla if needed.");
            }
        }
    }

    /// <summary>
    /// Walks the container as plain objects with a 1-based index. PropertyElements print Name,
    /// Value and PropertyType, with the Value read guarded; any other element prints only its type
    /// name. An empty container prints "(empty)".
    /// </summary>
    private static void DescribeContent(Drawing.ContainerElement content, List<string> lines)
    {
        int index = 0;
        foreach (object element in content)
        {
            index++;
            if (element is Drawing.PropertyElement pe)
            {
                string valueText;
                try { valueText = $"'{pe.Value}'"; }
                catch (Exception ex) { valueText = $"(reading Value threw {ex.GetType().Name})"; }
                lines.Add($"  [{index}] PropertyElement Name='{pe.Name}' Value={valueText} PropertyType={pe.PropertyType}");
            }
            else
            {
                lines.Add($"  [{index}] {element.GetType().Name}");
            }
        }

        // index is still 0 only when the enumeration produced no elements.
        if (index == 0)
            lines.Add("  (empty)");
    }

    /// <summary>
    /// Moves the mark by MoveTestVector, reads the box back, saves, reopens and reads again, then
    /// moves it back by the inverse vector. This test does not call Modify after the move, unlike
    /// the two-run probe.
    /// </summary>
    private static void ProbeMarkMove(Drawing.DrawingHandler handler, Drawing.Drawing active, Drawing.Mark mark, int? id, List<string> lines)
    {
        lines.Add(string.Empty);
        lines.Add("--- move test ---");

        try
        {
            // Both the box read and MoveObjectRelative go through a cast to MarkBase. If this
            // first read fails, the method returns before any move.
            Drawing.RectangleBoundingBox before = ((Drawing.MarkBase)mark).GetAxisAlignedBoundingBox();
            lines.Add("before:");
            DescribeBox(before, lines);
        }
        catch (Exception ex)
        {
            lines.Add($"GetAxisAlignedBoundingBox() THREW {ex.GetType().Name}: {ex.Message}");
            return;
        }

        try
        {
            // With the (50, 50, 0) vector, a box whose MinPoint is at (100, 200) should read (150,
            // 250) afterwards if the move took effect.
            bool moved = ((Drawing.MarkBase)mark).MoveObjectRelative(MoveTestVector);
            lines.Add($"MoveObjectRelative({MoveTestVector.X}, {MoveTestVector.Y}, {MoveTestVector.Z}) returned {moved}");

            try
            {
                lines.Add("read back immediately:");
                DescribeBox(((Drawing.MarkBase)mark).GetAxisAlignedBoundingBox(), lines);
            }
            catch (Exception ex)
            {
                lines.Add($"reading box after move THREW {ex.GetType().Name}: {ex.Message}");
            }

            bool saved = handler.SaveActiveDrawing();
            lines.Add($"SaveActiveDrawing() returned {saved}");

            try
            {
                bool reopened = handler.CloseActiveDrawing(true) && handler.SetActiveDrawing(active, true);
                lines.Add($"close+reopen returned {reopened}");
                if (reopened)
                {
                    Drawing.Drawing? active2 = handler.GetActiveDrawing();
                    Drawing.Mark? mark2 = active2 is null ? null : FindById(active2, id) as Drawing.Mark;
                    if (mark2 is null)
                    {
                        lines.Add("could not find the same Mark after reopening (id lookup failed)");
                    }
                    else
                    {
                        lines.Add("read back after close+reopen:");
                        DescribeBox(((Drawing.MarkBase)mark2).GetAxisAlignedBoundingBox(), lines);
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add($"close+reopen THREW {ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            try
            {
                Drawing.Drawing? toRestore = handler.GetActiveDrawing();
                Drawing.Mark? mark2 = toRestore is null ? null : FindById(toRestore, id) as Drawing.Mark;
                if (mark2 is null)
                {
                    lines.Add("restore SKIPPED: could not find the Mark to restore. Restore it by hand in Tekla if needed.");
                }
                else
                {
                    // The inverse of (50, 50, 0) is (-50, -50, 0). It is applied to the re-found
                    // mark whether or not the forward move reported success.
                    var inverse = new Geometry3d.Vector(-MoveTestVector.X, -MoveTestVector.Y, -MoveTestVector.Z);
                    ((Drawing.MarkBase)mark2).MoveObjectRelative(inverse);
                    handler.SaveActiveDrawing();
                    lines.Add("restore: moved back by the inverse vector");
                }
            }
            catch (Exception ex)
            {
                lines.Add($"restore THREW {ex.GetType().Name}: {ex.Message}. Restore it by hand in Tekla if needed.");
            }
        }
    }

    // ---------------------------------------------------------------
    // --probe-drawing-mark-move
    // Two-run, cross-process persistence probe for mark move: checks whether
    // a move survives a genuinely new process.
    //
    // Run 1 (state file absent): finds the first selected Mark, records its
    // identity + bounding box, moves it by a fixed vector, Modify()s,
    // SaveActiveDrawing()s and reads back immediately — then writes the
    // "before"/"after" numbers + move vector to a small JSON file in ProbeDir.
    //
    // Run 2 (state file present): a fresh process re-finds the same Mark by
    // identity, reports its current bounding box and whether the move
    // SURVIVED or REVERTED, then performs an inverse move, Modify()s and
    // SaveActiveDrawing()s that too, and deletes the state file so a third
    // run starts clean again.
    //
    // WRITES mark geometry. Scratch drawing only.
    // ---------------------------------------------------------------

    private static string MarkMoveStatePath => ServerPaths.ProbeFile("mark-move-probe-state.json");

    /// <summary>
    /// Holds only the minimum point's X and Y, because the verdict compares MinPoint X and Y alone.
    /// System.Text.Json writes and reads the record through its positional constructor, using these
    /// parameter names as JSON property names.
    /// </summary>
    private sealed record MarkMoveState(
        int Id,
        double BeforeMinX, double BeforeMinY,
        double AfterImmediateMinX, double AfterImmediateMinY,
        double VectorX, double VectorY);

    /// <summary>
    /// Entry point for the two-run probe. Which half runs is decided inside the service call, by
    /// whether the state file exists.
    /// </summary>
    public static int RunMarkMove(TeklaDrawingService drawingService)
    {
        try
        {
            return Emit(drawingService.Execute("probe-drawing-mark-move", ProbeMarkMoveCore), "drawing-mark-move");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Drawing mark move probe failed: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Only the file's existence picks the branch; its contents are not checked here. A state file
    /// left over from an earlier run therefore sends the next run into verify mode.
    /// </summary>
    private static List<string> ProbeMarkMoveCore(Drawing.DrawingHandler handler)
    {
        if (System.IO.File.Exists(MarkMoveStatePath))
            return ProbeMarkMoveVerify(handler);

        var lines = new List<string> { "FIRST RUN (no state file found): finds the one selected Mark, moves it, " +
            "saves, and records state for a SECOND run to verify against. WRITES to the active drawing - use a scratch drawing. " +
            "Select exactly one part mark in the Tekla drawing editor before running this." };

        Drawing.Drawing? active = handler.GetActiveDrawing();
        if (active is null)
        {
            lines.Add("No drawing is open in the drawing editor. Open one, select a Mark, and run this probe again.");
            return lines;
        }

        lines.Add($"active drawing: mark='{active.Mark}' name='{active.Name}'");

        Drawing.Mark? mark = null;
        Drawing.DrawingObjectEnumerator selected = handler.GetDrawingObjectSelector().GetSelected();
        while (selected.MoveNext())
        {
            if (selected.Current is Drawing.Mark m) { mark = m; break; }
        }

        if (mark is null)
        {
            lines.Add("No Mark object is selected. Select a part mark in the Tekla drawing editor and run this probe again.");
            return lines;
        }

        int? markId = null;
        try { markId = mark.GetIdentifier().ID; } catch { }
        // Unlike the other probes, a missing identifier aborts this one, because the ID is the
        // only thing linking the first run to the second.
        if (markId is null)
        {
            lines.Add("Could not read the selected mark's identifier. Aborting.");
            return lines;
        }

        lines.Add($"testing Mark id={markId}");

        Drawing.RectangleBoundingBox before;
        try
        {
            // If the initial box read fails, the method returns without moving anything and
            // without writing a state file.
            before = ((Drawing.MarkBase)mark).GetAxisAlignedBoundingBox();
            lines.Add("before:");
            DescribeBox(before, lines);
        }
        catch (Exception ex)
        {
            lines.Add($"GetAxisAlignedBoundingBox() THREW {ex.GetType().Name}: {ex.Message}");
            return lines;
        }

        try
        {
            bool moved = ((Drawing.MarkBase)mark).MoveObjectRelative(MoveTestVector);
            lines.Add($"MoveObjectRelative({MoveTestVector.X}, {MoveTestVector.Y}, {MoveTestVector.Z}) returned {moved}");

            // Modify is called after the move, and the box is then read before saving, so
            // afterImmediate reflects the state after Modify in this process.
            bool modified = mark.Modify();
            lines.Add($"Modify() returned {modified}");

            Drawing.RectangleBoundingBox afterImmediate = ((Drawing.MarkBase)mark).GetAxisAlignedBoundingBox();
            lines.Add("after (same process, immediately):");
            DescribeBox(afterImmediate, lines);

            bool saved = handler.SaveActiveDrawing();
            lines.Add($"SaveActiveDrawing() returned {saved}");

            // For example, a before MinPoint of (100, 200), an afterImmediate of (150, 250) and a
            // vector of (50, 50) are stored as these six numbers plus the ID.
            var state = new MarkMoveState(
                markId.Value,
                before.MinPoint.X, before.MinPoint.Y,
                afterImmediate.MinPoint.X, afterImmediate.MinPoint.Y,
                MoveTestVector.X, MoveTestVector.Y);
            // The state file is written only if everything above succeeded. This run itself never
            // moves the mark back; only the second run does.
            System.IO.File.WriteAllText(MarkMoveStatePath, System.Text.Json.JsonSerializer.Serialize(state));

            lines.Add(string.Empty);
            lines.Add($"State written to {MarkMoveStatePath}.");
            // The second run relies on the state file alone, so the selection does not need to be
            // made again.
            lines.Add("NOW RUN THIS PROBE AGAIN (a fresh exe invocation, no need to reselect anything) to check whether the " +
                "move survived a genuinely new connection, and to restore the original position.");
        }
        catch (Exception ex)
        {
            lines.Add($"Move THREW {ex.GetType().Name}: {ex.Message}");
        }

        return lines;
    }

    /// <summary>
    /// Loads the recorded numbers, finds the mark by ID, reports a verdict, moves the mark back by
    /// the recorded vector and deletes the state file.
    /// </summary>
    private static List<string> ProbeMarkMoveVerify(Drawing.DrawingHandler handler)
    {
        var lines = new List<string> { "SECOND RUN (state file found): re-finds the mark from the first run, " +
            "checks whether its move survived, and restores it." };

        MarkMoveState state;
        try
        {
            // A null result is turned into an exception, so it is handled by the same catch as a
            // parse failure. Either way the file stays in place.
            state = System.Text.Json.JsonSerializer.Deserialize<MarkMoveState>(System.IO.File.ReadAllText(MarkMoveStatePath))
                ?? throw new InvalidOperationException("Deserialized to null.");
        }
        catch (Exception ex)
        {
            lines.Add($"Could not read/parse {MarkMoveStatePath}: {ex.Message}. Delete the file by hand and start over.");
            return lines;
        }

        Drawing.Drawing? active = handler.GetActiveDrawing();
        if (active is null)
        {
            lines.Add("No drawing is open in the drawing editor. Open the SAME drawing the first run used and run this probe again.");
            return lines;
        }

        lines.Add($"active drawing: mark='{active.Mark}' name='{active.Name}'");
        lines.Add($"recorded: Mark id={state.Id}, before=({state.BeforeMinX:F2}, {state.BeforeMinY:F2}), "
            + $"after-immediate=({state.AfterImmediateMinX:F2}, {state.AfterImmediateMinY:F2}), "
            + $"vector=({state.VectorX:F1}, {state.VectorY:F1})");

        // The lookup runs on whichever drawing is active now. Nothing checks that this is the
        // drawing used in the first run; a mismatch shows up as a failed lookup.
        Drawing.Mark? mark = FindById(active, state.Id) as Drawing.Mark;
        if (mark is null)
        {
            lines.Add("Could not find the same Mark by id on this connection (id lookup failed) -- cannot verify. "
                + "State file left in place; delete it by hand.");
            return lines;
        }

        Drawing.RectangleBoundingBox current;
        try
        {
            current = ((Drawing.MarkBase)mark).GetAxisAlignedBoundingBox();
            lines.Add("current (this fresh connection):");
            DescribeBox(current, lines);
        }
        catch (Exception ex)
        {
            lines.Add($"GetAxisAlignedBoundingBox() THREW {ex.GetType().Name}: {ex.Message}. Cannot verify. State file left in place.");
            return lines;
        }

        // 1.0 tolerance: far below the 50-unit test move, well above round-trip float noise.
        bool survived = Math.Abs(current.MinPoint.X - state.AfterImmediateMinX) < 1.0
            && Math.Abs(current.MinPoint.Y - state.AfterImmediateMinY) < 1.0;
        // Each check allows under 1.0 per axis. With before at (100, 200) and after at (150, 250),
        // a current position of (150.3, 249.8) means SURVIVED, (100.0, 200.4) means REVERTED, and
        // (125, 225) means neither. If the first move had no effect, both flags are true and
        // SURVIVED is chosen first.
        bool reverted = Math.Abs(current.MinPoint.X - state.BeforeMinX) < 1.0
            && Math.Abs(current.MinPoint.Y - state.BeforeMinY) < 1.0;

        lines.Add(string.Empty);
        // The verdict is the first true condition in the order survived, reverted, neither.
        lines.Add(survived
            ? "VERDICT: SURVIVED -- this fresh connection sees the moved position. The move genuinely persisted."
            : reverted
                ? "VERDICT: REVERTED -- this fresh connection sees the ORIGINAL position, even though the first run " +
                  "reported Modify()=true, SaveActiveDrawing()=true and read the moved position back immediately. " +
                  "The move did not survive a fresh connection -- likely the same editor-writeback pattern " +
                  "already confirmed for bolt representation (known-issues.md #37)."
                : "VERDICT: NEITHER -- the current position matches neither the recorded before nor after-immediate " +
                  "value. Something else changed it (manual edit in Tekla?) or the tolerance is too tight; see the " +
                  "raw numbers above.");

        // Restore regardless of the verdict: inverse vector, Modify(), Save.
        try
        {
            // The inverse is built from the recorded vector with Z set to 0, not from the current
            // MoveTestVector field.
            var inverse = new Geometry3d.Vector(-state.VectorX, -state.VectorY, 0.0);
            bool restored = ((Drawing.MarkBase)mark).MoveObjectRelative(inverse);
            ((Drawing.DatabaseObject)mark).Modify();
            bool saved = handler.SaveActiveDrawing();
            lines.Add(string.Empty);
            lines.Add($"restore: MoveObjectRelative(inverse) returned {restored}, SaveActiveDrawing() returned {saved}.");
        }
        catch (Exception ex)
        {
            lines.Add($"restore THREW {ex.GetType().Name}: {ex.Message}. Restore it by hand in Tekla if needed.");
        }

        // The state file is deleted even when the restore threw, so the next run starts as a first
        // run. The early returns above leave the file in place.
        try
        {
            System.IO.File.Delete(MarkMoveStatePath);
            lines.Add($"State file deleted.");
        }
        catch (Exception ex)
        {
            lines.Add($"Could not delete {MarkMoveStatePath}: {ex.Message}. Delete it by hand before running this probe again.");
        }

        return lines;
    }

    /// <summary>
    /// Walks the drawing's whole hierarchy (sheet + every nested view + that view's objects, recursively)
    /// compared by drawing identifier ID — how the probes re-find the same object after a close+reopen,
    /// since the reopened drawing is a new managed-object graph.
    /// </summary>
    private static Drawing.DrawingObject? FindById(Drawing.Drawing drawing, int? id)
    {
        // A null ID cannot match anything, so the walk is skipped.
        if (id is null)
            return null;

        Drawing.DrawingObject? found = null;
        // A recursive local function that sets the captured found variable. Every level checks
        // found first, so the walk unwinds as soon as one match is set.
        void Walk(Drawing.ViewBase view)
        {
            if (found is not null) return;
            // The view's own identifier is compared before its children. A failed identifier read
            // is swallowed, so that object simply does not match.
            try { if (view.GetIdentifier().ID == id) { found = view; return; } } catch { }

            Drawing.DrawingObjectEnumerator children = view.GetAllObjects();
            while (found is null && children.MoveNext())
            {
                // Child views are not compared here; the recursive call compares each one's
                // identifier before walking its contents.
                if (children.Current is Drawing.ViewBase childView)
                {
                    Walk(childView);
                }
                else
                {
                    // break leaves this view's loop at once after a match. Outer levels stop
                    // through the found checks.
                    try { if (children.Current.GetIdentifier().ID == id) { found = children.Current; break; } } catch { }
                }
            }
        }

        // The walk starts at the sheet, so the sheet itself, every view and every object inside
        // them can all match.
        Walk(drawing.GetSheet());
        return found;
    }

    /// <summary>Returns the text after the first '=' in a flag argument (e.g. "--probe-drawing-udas=PROJECT"), or null if absent.</summary>
    private static string? ArgumentValue(string argument)
    {
        // The first '=' splits the flag, so "--x=A=B" yields "A=B", while "--x" and "--x=" both
        // yield null.
        int separator = argument.IndexOf('=');
        return separator < 0 || separator == argument.Length - 1
            ? null
            : argument.Substring(separator + 1);
    }

    /// <summary>Echoes report lines to stderr and writes the full report into ProbeDir as a timestamped
    /// text file, so the result stays readable even when the host has no console window.</summary>
    internal static int Emit(List<string> lines, string filePrefix)
    {
        // Lines go to stderr before the file write is attempted, so the output is visible even if
        // writing the file fails.
        foreach (string line in lines)
            Console.Error.WriteLine(line);

        try
        {
            // The file name is the prefix, the local date as yyyyMMdd and the local time as
            // HHmmss, so reports from separate runs sort by time.
            string reportFile = ServerPaths.ProbeFile(
                $"{filePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            // UTF8Encoding(false) writes the text without a byte order mark.
            File.WriteAllLines(reportFile, lines, new UTF8Encoding(false));
            Console.Error.WriteLine();
            Console.Error.WriteLine($"Also written to {reportFile}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"(could not write the report file: {ex.Message})");
        }

        // Returns 0 whenever a report was produced, even if the file could not be written; the Run
        // methods return 1 only for exceptions.
        return 0;
    }
}
