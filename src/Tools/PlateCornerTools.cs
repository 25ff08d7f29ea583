/*
 * Sets corner chamfers on Tekla contour plates as the plates' own corner property. The tool method
 * resolves the plate ids, or the selection, and validates the corner edits; both then go to
 * PlateCornerChamferOperations.SetChamfers inside a model-service callback. Run wraps the whole
 * call, resets GlobalPlaneLog first and maps refusals and failures to McpException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

[McpServerToolType]
public sealed class PlateCornerTools
{
    private readonly TeklaModelService _modelService;
    private readonly ILogger<PlateCornerTools> _logger;

    public PlateCornerTools(TeklaModelService modelService, ILogger<PlateCornerTools> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    [ToolSearchTerms(
        "chamfer a plate corner, cut a plate corner, round a plate corner, snip corner, corner chamfer 10x10, radius on a plate corner, remove a corner chamfer, bevel the corner of a contour plate, chamfer corners near the profile root radius, clear the fillet of a beam, corner snipe for a stiffener, cope the corner of a stiffener plate")]
    [McpServerTool(Name = "obdedor_set_plate_corner_chamfers", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description("Sets the chamfer on corners of CONTOUR PLATES as Tekla's own corner property (like the Chamfer dialog), e.g. a 10 x 10 line chamfer. Use this, NOT a cutter plate and a boolean cut. Each edit picks corners with exactly one of: index (0-based into the plate's STORED contour points, the corners list this tool returns, not obdedor_get_part_geometry(outline=true)'s points), near (a location; the nearest stored point within nearTolerance on each plate) or all: true (every corner except those on or next to a curved edge and pass-through points, reported as skipped). type: none (removes), line (default), rounding, arc, arc_point, square, square_parallel, line_and_arc. x and y are the dialog's mm (y defaults to x; for rounding x is the radius). Which edge x runs along is not verified: give x = y when it matters. A GROWING chamfer that would run past the end of an adjacent edge is refused. Each corner is read back after Modify; an unconfirmed change IS still in the model. Polybeams and other parts are skipped. Up to 50 plates and 50 edits per call. Run dryRun=true first to see the corners and indexes. Details: tekla://knowledge/bolt-and-weld-tools.")]
    public PlateCornerChamferResultDto SetPlateCornerChamfers(
        [Description("Corner edits, each {index | near | all, type, x, y}: e.g. [{\"index\": 2, \"type\": \"line\", \"x\": 10, \"y\": 10}], [{\"near\": {\"x\": 1200, \"y\": 0, \"z\": 3000}, \"type\": \"rounding\", \"x\": 25}] or [{\"all\": true, \"type\": \"none\"}]. Max 50.")]
        IReadOnlyList<PlateCornerEditDto> corners,
        [Description("GUIDs or IDs of the contour plates (max 50). Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string>? guids = null,
        [Description("For near: how far the nearest contour point may be from the given point, mm (max 1000). Default 25.")] double nearTolerance = 25,
        [Description("If true, only check and report the corners and what would change; the model is not modified.")] bool dryRun = false,
        [Description("Commit at the end (one undo step).")] bool commit = false,
        [Description("Commit message (with commit=true).")] string? commitMessage = null)
    {
        return Run("obdedor_set_plate_corner_chamfers", () =>
        {
            // Ids are normalized first, with at most 50, so a bad id list is refused before the
            // corner edits are checked. Null falls back to the Tekla selection.
            var normalized = ModelEditValidation.NormalizeGuidsOrSelection(guids, 50);
            // nearTolerance goes both to the validation and to the operation, which looks for the
            // nearest stored contour point within that distance.
            var validated = PlateCornerChamferValidation.Validate(corners, nearTolerance);
            // The default commit message is used only when commitMessage is null.
            return ExecuteSetChamfers(normalized, validated, nearTolerance, dryRun, commit, commitMessage ?? "MCP: set plate corner chamfers");
        });
    }

    /// <summary>
    /// NoInlining keeps the model work in its own JIT-compiled method. A Tekla assembly that cannot
    /// load therefore fails at this call, inside Run's try block, where it is caught and described.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private PlateCornerChamferResultDto ExecuteSetChamfers(List<string> guids, List<ValidatedCornerEdit> edits, double nearTolerance, bool dryRun, bool commit, string commitMessage)
    {
        // All corner edits, the dry run and the optional commit happen within this single
        // model-service callback.
        return _modelService.Execute("obdedor_set_plate_corner_chamfers", model =>
            PlateCornerChamferOperations.SetChamfers(model, guids, edits, nearTolerance, dryRun, commit, commitMessage, _logger));
    }

    /// <summary>
    /// Maps failures to McpException exactly as in the plate connection tool: McpException passes
    /// unchanged, refusals are logged as warnings, and assembly load failures and other failures
    /// are logged as errors.
    /// </summary>
    private T Run<T>(string operation, Func<T> body)
    {
        try
        {
            GlobalPlaneLog.Reset();
            return GlobalPlaneLog.AttachRestoreWarning(body());
        }
        catch (McpException)
        {
            // The exception is rethrown as is, so its message is not prefixed with the operation
            // name twice.
            throw;
        }
        catch (ModelEditValidationException ex)
        {
            _logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
            // A validation refusal becomes the client's error text after the operation name, e.g.
            // "obdedor_set_plate_corner_chamfers: " followed by the message.
            throw new McpException($"{operation}: {ex.Message}", ex);
        }
        catch (Exception ex) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex))
        {
            // This case must stay ahead of the general catch, or its filter would never be
            // reached.
            _logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
            throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Describe(ex)}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Operation} failed.", operation);
            throw new McpException($"{operation} failed: {ex.Message}", ex);
        }
    }
}
