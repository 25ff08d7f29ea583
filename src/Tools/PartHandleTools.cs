/*
 * Exposes one MCP tool that edits the handles of existing parts in place. The public method
 * resolves the target IDs, or the current selection, and validates the edits. It then has the
 * model service run PartHandleOperations.ModifyHandles against the open model. The private Run
 * wrapper resets the global-plane log and attaches any restore warning to the result. It also
 * converts errors into McpException, logging validation refusals as warnings and everything else
 * as failures.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    [McpServerToolType]
    public sealed class PartHandleTools
    {
        private readonly TeklaModelService _modelService;
        private readonly ILogger<PartHandleTools> _logger;

        public PartHandleTools(TeklaModelService modelService, ILogger<PartHandleTools> logger)
        {
            _modelService = modelService;
            _logger = logger;
        }

        [ToolSearchTerms("move a plate corner, drag a handle, resize a plate, make a gap between a plate and a profile, offset a plate edge, trim plate edge, extend a beam, shorten a column, move beam end point, stretch part, clearance between plate and beam, edit contour plate points, change plate size without deleting it")]
        [McpServerTool(Name = "obdedor_modify_part_handles", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        [Description("Edits the handles of EXISTING parts IN PLACE (same object and GUID): contour plate and polybeam points, contour plate edges, beam/column ends. Use it instead of deleting and recreating a part (new GUID). Each edit is exactly one of: {point: {index | near}, moveTo | moveBy}: moves one STORED contour point. {edge: {index | near}, offset}: edge i runs from stored point i to i+1; POSITIVE offset moves it INWARD (shrinks the plate). {clearFrom: {part, gap}}: offsets every plate edge lying against the other part's solid so the clearance becomes gap (e.g. 2 mm from an I-profile's web and both flanges in ONE call). {end: \"start\" | \"end\", moveTo | moveBy | extend}: moves a beam's or column's end (extend: mm along the axis, negative shortens). index is 0-based into the STORED contour points (pointsBefore in a dry run). A failing part refuses the call. Attached bolts, welds and cuts are never moved; verification names those left off the part. Global mm whatever the work plane. Up to 10000 parts and 20 edits. Corner chamfers: obdedor_set_plate_corner_chamfers. Run dryRun=true first. Details: tekla://knowledge/modelling-tools.")]
        public PartHandleResultDto ModifyPartHandles(
            [Description("Handle edits, applied in order: e.g. [{\"clearFrom\": {\"part\": \"<IPE guid or id>\", \"gap\": 2}}], [{\"edge\": {\"index\": 1}, \"offset\": 2}] (2 mm inward), [{\"point\": {\"near\": {\"x\": 0, \"y\": 100, \"z\": 0}}, \"moveBy\": {\"x\": 0, \"y\": -5, \"z\": 0}}] or [{\"end\": \"end\", \"extend\": -50}]. Max 20.")] IReadOnlyList<PartHandleEditDto> edits,
            [Description("GUIDs or IDs (max 10000). Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string>? guids = null,
            [Description("For near: how far the nearest contour point or edge may be from the given point, mm (max 1000). Default 25.")] double nearTolerance = 25.0,
            [Description("If true, only plan and check: report every part's points before and as planned, and the clearFrom edge table; the model is not modified.")] bool dryRun = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string? commitMessage = null)
            => Run("obdedor_modify_part_handles", () =>
            {
                // Targets are resolved before the edits are validated, so an empty or oversized
                // target list is refused before any edit is checked. Ten thousand is the same cap
                // the tool description states.
                var ids = ModelEditValidation.NormalizeGuidsOrSelection(guids, 10000);
                // The tolerance goes to validation and then again to the operation, which uses it
                // to match "near" points and edges.
                var validated = PartHandleValidation.Validate(edits, nearTolerance);
                return ExecuteModifyHandles(ids, validated, nearTolerance, dryRun, commit,
                    commitMessage ?? "MCP: modify part handles");
            });

        /// <summary>
        /// Keeping this method out of line means the types it uses are loaded when it is
        /// JIT-compiled at its first call. That call happens inside Run's try, so a Tekla
        /// assembly-load failure reaches the handler there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PartHandleResultDto ExecuteModifyHandles(
            List<string> guids, List<ValidatedHandleEdit> edits, double nearTolerance,
            bool dryRun, bool commit, string commitMessage)
            => _modelService.Execute("obdedor_modify_part_handles",
                model => PartHandleOperations.ModifyHandles(
                    model, guids, edits, nearTolerance, dryRun, commit, commitMessage, _logger));

        /// <summary>
        /// This differs from OutputToolRunner.Run in two ways. Only ModelEditValidationException is
        /// treated as a refusal, so any other ArgumentException ends in the generic failure branch.
        /// That branch also reports the raw exception message rather than the diagnostic message.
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
                // An McpException already carries a finished message, so it is rethrown unchanged
                // rather than wrapped in a second operation prefix.
                throw;
            }
            catch (ModelEditValidationException exception)
            {
                _logger.LogWarning("{Operation} refused: {Message}", operation, exception.Message);
                throw new McpException($"{operation}: {exception.Message}", exception);
            }
            catch (Exception exception) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(exception))
            {
                // This check comes before the catch-all, so missing Tekla assemblies are reported
                // with the diagnostic description instead of the bare load error.
                _logger.LogError(exception, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
                throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Describe(exception)}", exception);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Operation} failed.", operation);
                throw new McpException($"{operation} failed: {exception.Message}", exception);
            }
        }
    }
}
