/*
 * Applies planes to part ends: as fittings, which move an end onto the plane, or as cuts, which
 * only remove material. The file also holds the executor for a single bolt group. AddFitting reads
 * mode first. A cut takes only the single-plane form and goes through AddPlane, which validates
 * the guids, origin and axes. A fit goes through the batch builder when fittings is given, and
 * through BuildFittingPlane otherwise. Every form ends in ExecutePlane or ExecuteFittingBatch,
 * which call the detail services inside modelService.Execute. ExecuteBolts resolves the bolt
 * standard and hole tolerance and puts their notes in front of the result's checks.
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
        /// Idempotent=false: a fit can lengthen a part, and each call adds another fitting or cut
        /// plane to the parts.
        /// </summary>
        [McpServerTool(Name = "obdedor_add_fitting", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [ToolSearchTerms("fit a beam end to a plane, extend a beam to a face, fitting, trim or extend a member to meet another, cut the end of a beam with a plane, trim a part, cut plane, shorten a member at an angle, mitre cut")]
        [Description("Fits or cuts part ends with a plane through origin containing axisX and axisY (the normal axisX x axisY is returned). mode=fit (default, Tekla Fitting): the part is shortened OR lengthened so its end lies on the plane - the usual way to make a beam meet a column face exactly; each beam's result names the end fitted (end: start|end, endPoint on its axis) and lengthChange (mm against its solid end, + = longer), the dry run too. MANY planes in one call (fit only): `fittings` [{guids, origin, axisX, axisY}] (max 100 planes, shared axes in `defaults`, one commit, a row per part). mode=cut (Tekla CutPlane): material beyond the plane is removed; a cut can only shorten, never lengthen. Which side is removed follows the normal: if the wrong end disappears, swap axisX and axisY and try again. Up to 100 parts per plane. For a cut with another part's shape, use obdedor_add_boolean_cut.")]
        public CallToolResult AddFitting(
            [Description("A point on the plane: " + LocationDescription + " Required unless fittings.")] LocationDto? origin = null,
            [Description("First direction lying in the plane, {x, y, z}. Required unless fittings.")] VectorDto? axisX = null,
            [Description("Second direction lying in the plane, not parallel to axisX, {x, y, z}. Required unless fittings.")] VectorDto? axisY = null,
            [Description(WriteGuidsDescription)] IReadOnlyList<string>? guids = null,
            [Description("fit (default): end on the plane, shortened or lengthened; cut: material beyond the plane removed.")] string? mode = "fit",
            [Description("Batch form, max 100 planes: [{guids, origin, axisX, axisY}], each plane fitted to its own guids (max 500 parts in all; no selection fallback); use instead of origin/axisX/axisY/guids. Planes that fail are reported and the rest applied; one commit.")] JsonElement? fittings = null,
            [Description("Batch only: axisX / axisY shared by every plane unless an item sets its own.")] JsonElement? defaults = null,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // Every path below runs inside Run, so an argument refusal arrives as an MCP error
            // with "obdedor_add_fitting:" in front.
            return Run("obdedor_add_fitting", () =>
            {
                // mode defaults to fit, but an explicit null becomes the empty string and is
                // refused below. Case and surrounding spaces are ignored, so " Cut " reads as cut.
                var normalizedMode = (mode ?? string.Empty).Trim().ToLowerInvariant();

                #region mode=cut
                // The error quotes the raw value the caller sent, not the normalized one.
                if (normalizedMode is not ("fit" or "cut"))
                    throw new ModelEditValidationException($"mode must be fit or cut (got '{mode}'). Nothing was changed.");
                if (normalizedMode == "cut")
                {
                    // A cut accepts only one plane, so both batch parameters are refused on the
                    // cut path.
                    if (fittings.HasValue || defaults.HasValue)
                        throw new ModelEditValidationException("fittings and defaults are the batch form of mode=fit; a cut takes one plane (origin, axisX, axisY). Nothing was changed.");
                    // The cut path does not go through the spec builder, so its three plane values
                    // are checked here instead.
                    if (origin is null || axisX is null || axisY is null)
                        throw new ModelEditValidationException("mode=cut needs origin, axisX and axisY.");
                    // AddPlane is called with fitting: false, so ExecutePlane logs the call as the
                    // cut variant and the service removes material instead of fitting.
                    return Json(AddPlane(fitting: false, guids, origin, axisX, axisY, dryRun, commit,
                        commitMessage ?? "MCP: add cut plane"));
                }
                #endregion

                // The flat parameters become one item, used as the single plane or handed to the
                // batch builder with the JSON.
                var pick = new FittingItemDto(guids, origin, axisX, axisY);
                if (fittings.HasValue)
                {
                    // The batch builder gets the fittings, the shared axes in defaults and the
                    // flat item. The plane count feeds the default commit message: 4 planes give
                    // "MCP: add 4 fitting plane(s)".
                    var planes = DetailSpecs.BuildFittingsFromJson(fittings, defaults, pick);
                    return Json(ExecuteFittingBatch(planes, dryRun, commit,
                        commitMessage ?? $"MCP: add {planes.Count} fitting plane(s)"));
                }
                // Only defaults can be batch-only here, since this tool has no verbose parameter,
                // so false is passed for it.
                RefuseBatchOnlyParameters(defaults.HasValue, false, "fittings");
                // The single form may take the selection; a missing origin or axis fails in the
                // spec builder before Tekla is touched.
                return Json(ExecutePlane(true, DetailSpecs.BuildFittingPlane(pick, allowSelection: true),
                    dryRun, commit, commitMessage ?? "MCP: add fitting"));
            });
        }

        /// <summary>
        /// Validation of one plane, fit or cut: the guids are normalized (here, so a bad string
        /// fails before Tekla), the plane has a point and two real axes.
        /// </summary>
        private PlaneOperationsResultDto AddPlane(bool fitting, IReadOnlyList<string>? guids, LocationDto origin,
            VectorDto axisX, VectorDto axisY, bool dryRun, bool commit, string commitMessage)
        {
            var normalized = ModelEditValidation.NormalizeGuidsOrSelection(guids, 100);
            // The origin is checked first, then the two axes. The axes must span a plane, because
            // their cross product is the normal that decides which side a cut removes.
            GridSyntax.ValidateLocation(origin, "origin");
            DetailValidation.ValidatePlaneAxes(axisX, axisY);
            // The already normalized guids go into the PlaneSpec, so the service gets a concrete
            // list even when the selection was used.
            return ExecutePlane(fitting, new PlaneSpec(normalized, origin, axisX, axisY),
                dryRun, commit, commitMessage);
        }

        /// <summary>One bolt group, with the bolt standard and tolerance resolved from the project standards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private CreateBoltGroupResultDto ExecuteBolts(BoltSpec spec, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_create_bolt_group", model =>
            {
                // Replaces a possibly empty standard with the project standard, and may return a
                // note about it.
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(model, librarySettings,
                    spec.Standard, "boltStandard");
                // A NaN tolerance in the spec is passed on as null, meaning no tolerance was
                // given. The project standards may then supply one, with a note.
                var (resolvedTolerance, toleranceNote) = ProjectStandardsOperations.ResolveBoltTolerance(model, librarySettings,
                    double.IsNaN(spec.Tolerance) ? null : spec.Tolerance, "tolerance");
                // When the project standards give no tolerance either, 2 mm is used, as the
                // tolerance parameter text says.
                var result = DetailOperations.CreateBoltGroupWithLayout(
                    model, spec with { Standard = resolved.Value, Tolerance = resolvedTolerance ?? 2 },
                    dryRun, commit, commitMessage, logger);
                // OfType<string> drops the null notes, so a standard note with no tolerance note
                // gives one check line.
                var notes = new[] { resolved.Note, toleranceNote }.OfType<string>().ToList();
                // Checks may be null on this result, hence ?? []. With no notes the result is
                // returned unchanged.
                return notes.Count == 0
                    ? result
                    : result with { Checks = [.. notes, .. result.Checks ?? []] };
            });

        /// <summary>One plane, fit or cut.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlaneOperationsResultDto ExecutePlane(bool fitting, PlaneSpec spec,
            bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute(fitting ? "obdedor_add_fitting" : "obdedor_add_fitting(cut)", model =>
                DetailOperations.AddPlane(model, spec, fitting, dryRun, commit, commitMessage, logger));
    }
}
