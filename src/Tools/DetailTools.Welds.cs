/*
 * Creates welds in a single or a batch form. The file also holds the batch executors used by the
 * bolt and fitting tools, and the shared refusal for batch-only parameters. CreateWeld packs the
 * flat parameters into one WeldItemDto. When welds is given, the batch builder receives the JSON,
 * the defaults and that item, and ExecuteWeldBatch makes every weld under one commit. Otherwise
 * BuildWeld turns the item into a WeldSpec for ExecuteWeld. Each executor calls its service inside
 * modelService.Execute, and the result comes back as one JSON text block.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class DetailTools
    {
        /// <summary>
        /// Idempotent=false: every call inserts new welds, and a shop weld also moves the secondary
        /// into the main part's assembly.
        /// </summary>
        [McpServerTool(Name = "obdedor_create_weld", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [ToolSearchTerms("weld two parts together, fillet weld, butt weld, weld a plate to a beam, welded connection, shop weld, site weld")]
        [Description("Creates a weld joining two existing parts (or MANY in one call with `welds`, max 100, shared `defaults`, one commit). A plain weld goes along the edges where the parts MEET and Tekla chooses which face; the checks say which face of the main part it lies on and warn when the parts meet on several sides or the weld is not at nearPoint. To fix WHERE it goes, pass `along` (2-50 points, one flat run): a PolygonWeld through them; to weld one pair on two faces, call twice with `along`. A plain weld needs the parts to touch: contactSide and contactGap (also on a dryRun) give the secondary's side nearest the main part and the gap; over 2 mm Tekla makes only a symbol, so fit or extend the secondary first. typeAbove/typeBelow: fillet, square_butt, bevel_butt, v_butt, u_butt, j_butt, plug, slot, spot, seam, edge, partial_penetration_bevel_fillet, partial_penetration_square_fillet, none, or a WELD_TYPE_* name. shopWeld (default true) puts the secondary into the main part's assembly; false (site) keeps assemblies separate. For a bolted END PLATE from a beam into a column flange or web (even from basic parts) use obdedor_build_end_plate_connection. Details: tekla://knowledge/bolt-and-weld-tools.")]
        public CallToolResult CreateWeld(
            [Description("GUID of the main part. Required unless welds.")] string? mainPart = null,
            [Description("GUID of the secondary part, welded to the main part. Required unless welds.")] string? secondaryPart = null,
            [Description("Weld size above the line, mm (> 0 unless typeAbove is none). Required unless welds.")] double? sizeAbove = null,
            [Description("Weld type above the line. Default fillet.")] string? typeAbove = null,
            [Description("Weld size below the line, mm. Default 0.")] double sizeBelow = 0,
            [Description("Weld type below the line. Default none.")] string? typeBelow = null,
            [Description("True (default) for a shop weld, which joins the secondary part into the main part's assembly; false for a site weld.")] bool shopWeld = true,
            [Description("True to weld all round. Omit for Tekla's default.")] bool? aroundWeld = null,
            [Description("PLUS_X, MINUS_X, PLUS_Y, MINUS_Y, PLUS_Z or MINUS_Z. Optional; it does not change the weld geometry.")] string? position = null,
            [Description("Points the weld runs through, in order (2-50, one flat run, each within maxDistance of both parts): " + LocationDescription + " Creates a PolygonWeld there instead of a plain weld. Not with position or nearPoint.")] IReadOnlyList<LocationDto>? along = null,
            [Description("Plain weld only: where the weld is expected. After insert the weld is checked to be within 20 mm of it, else a WARNING. Same forms as along's points.")] LocationDto? nearPoint = null,
            [Description("With along: how far, mm, each point may be from either part's surface (max 100). Default 5.")] double maxDistance = 5,
            [Description("Batch form, max 100: [{mainPart, secondaryPart, sizeAbove, typeAbove?, sizeBelow?, typeBelow?, shopWeld?, aroundWeld?, position?, along?, nearPoint?, maxDistance?}], the single-weld parameters per item; use instead of them. Items are validated before Tekla; a failed item is reported and the rest created; one commit.")] JsonElement? welds = null,
            [Description("Batch only: values every item inherits unless it sets its own (not mainPart, secondaryPart, along, nearPoint).")] JsonElement? defaults = null,
            [Description("Batch only: the full check text per item (default: one line, warnings in full).")] bool verbose = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // The weld tool has no bolt-standard or confirmation wrapper, so it goes straight into
            // Run.
            return Run("obdedor_create_weld", () =>
            {
                // Packed even for a batch, because BuildWeldsFromJson takes it as an argument.
                var pick = new WeldItemDto(mainPart, secondaryPart, sizeAbove, typeAbove, sizeBelow, typeBelow,
                    shopWeld, aroundWeld, position, along, nearPoint, maxDistance);
                // A batch is chosen by the presence of welds alone. Any flat values given
                // alongside it reach the batch builder through pick.
                if (welds.HasValue)
                {
                    // Items are validated before Tekla is touched. The count feeds the default
                    // commit message: five items give "MCP: create 5 weld(s)".
                    var specs = DetailSpecs.BuildWeldsFromJson(welds, defaults, pick);
                    return Json(ExecuteWeldBatch(specs, verbose, dryRun, commit,
                        commitMessage ?? $"MCP: create {specs.Count} weld(s)"));
                }
                // On the single form, defaults or verbose would have no effect, so either one is
                // refused with a message that names welds.
                RefuseBatchOnlyParameters(defaults.HasValue, verbose, "welds");
                // BuildWeld validates the flat fields, including that mainPart, secondaryPart and
                // sizeAbove are present.
                return Json(ExecuteWeld(DetailSpecs.BuildWeld(pick),
                    dryRun, commit, commitMessage ?? "MCP: create weld"));
            });
        }

        /// <summary>One weld.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private CreateDetailResultDto ExecuteWeld(WeldSpec spec, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_create_weld", model => DetailOperations.CreateWeld(model, spec, dryRun, commit, commitMessage, logger));

        /// <summary>One weld batch, one commit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BatchCreateResultDto ExecuteWeldBatch(List<WeldSpec> specs, bool verbose, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_create_weld", model =>
                DetailCreateBatchOperations.CreateWelds(model, specs, dryRun, commit, commitMessage, verbose, logger));

        /// <summary>One bolt-group batch, one commit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BatchCreateResultDto ExecuteBoltBatch(List<BoltSpec> specs, bool verbose, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_create_bolt_group", model =>
                DetailCreateBatchOperations.CreateBoltGroups(model, librarySettings, specs, dryRun, commit, commitMessage, verbose, logger));

        /// <summary>One fitting batch, one commit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FittingBatchResultDto ExecuteFittingBatch(List<PlaneSpec> planes, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_add_fitting", model =>
                DetailCreateBatchOperations.AddFittings(model, planes, dryRun, commit, commitMessage, logger));

        /// <summary>
        /// Batch refusals for a tool called on its single form with a batch-only parameter set: the message
        /// names the parameter instead of leaving it silently unused.
        /// </summary>
        private static void RefuseBatchOnlyParameters(bool defaults, bool verbose, string list)
        {
            // defaults is named first when both are set: defaults=true with verbose=true gives
            // "defaults only applies with welds.". With neither set the method returns without
            // effect.
            if (defaults || verbose)
                throw new ModelEditValidationException($"{(defaults ? "defaults" : "verbose")} only applies with {list}.");
        }
    }
}
