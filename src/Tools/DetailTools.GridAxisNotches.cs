/*
 * Cuts small notches into contour plate edges where vertical grid lines cross them, through one
 * tool guarded by a dry run and confirm. Inside Run, the public method validates the plates, the
 * notch width and depth, the confirmation and the optional grid line labels.
 * ExecuteGridAxisNotches then passes the cleaned values to the notch service inside
 * modelService.Execute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class DetailTools
    {
        /// <summary>
        /// Idempotent=false: each real run subtracts new notches from the plates.
        /// </summary>
        [McpServerTool(Name = "obdedor_add_grid_axis_notches", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [ToolSearchTerms("notch plate edges where grid lines cross, small edge cuts at grid axes, mark where axes intersect a plate, grid axis notches, plate edge notches at grid lines, axis setting-out marks on plates")]
        [Description("Cuts a small rectangular notch into the edge of every given CONTOUR PLATE wherever a vertical grid line crosses its REAL outline (chamfers and sloped edges included; worked out in plan, so an axis at another height still counts), e.g. axis setting-out marks. Every edge crossed is notched (entry and exit). The notch's depth (default 10 mm) runs along the grid line, its width (default 2 mm) across it. Crossings within width/2 + 2 mm of a corner, or nearly parallel to the edge, are reported and skipped; non-plates are skipped. Each notch is verified by the plate's mid-plane section losing area or its VOLUME dropping (verifiedBy; a notch that changes neither is rolled back) and by a geometry check on that section (geometryCheck, areaDrop), whose failure is only a WARNING: the notch is kept, so look at the plate with obdedor_get_part_geometry(outline=true) includeCuts=true. Review with dryRun=true first (every planned notch with its crossing point); a real run needs confirm=true, since the cuts PERMANENTLY remove material. Up to 200 plates, 100 notches per plate and 5 minutes per call (then truncated=true). To only READ an outline, use obdedor_get_part_geometry(outline=true).")]
        public GridAxisNotchResultDto AddGridAxisNotches(
            [Description("GUIDs or IDs of the contour plates (max 200). Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string>? guids = null,
            [Description("Notch width across the grid line, mm (max 500). Default 2.")] double width = 2,
            [Description("Notch length along the grid line into the plate, mm (max 5000). Default 10.")] double depth = 10,
            [Description("Only these grid line labels, e.g. [\"T1\", \"TC\"]. Omit for every vertical grid line; an empty list is refused.")] IReadOnlyList<string>? gridLineLabels = null,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(ConfirmDescription)] bool confirm = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            return Run("obdedor_add_grid_axis_notches", () =>
            {
                // Allows up to 200 plates. An omitted list falls back to the Tekla selection, and
                // an empty one is refused.
                var plates = ModelEditValidation.NormalizeGuidsOrSelection(guids, 200);
                DetailValidation.RequirePositive(width, nameof(width));
                DetailValidation.RequirePositive(depth, nameof(depth));
                // Width and depth are first required to be positive, then capped: width at 500 mm
                // and depth at 5000 mm.
                if (width > 500)
                    throw new ModelEditValidationException($"width {width} is over the 500 mm limit for a notch.");
                if (depth > 5000)
                    throw new ModelEditValidationException($"depth {depth} is over the 5000 mm limit for a notch.");
                // No question is asked here: a real run without confirm=true is always refused,
                // whatever the client can do.
                if (!dryRun && !confirm)
                    throw new ModelEditValidationException(
                        "Refused: dryRun=false needs confirm=true - the notches permanently subtract material from every plate (one BooleanPart cut per notch). Run with dryRun=true first to review the planned notches.");

                // Stays null when gridLineLabels is omitted, which the service receives as "every
                // vertical grid line".
                IReadOnlyList<string>? labels = null;
                if (gridLineLabels != null)
                {
                    // An empty list is refused rather than read as "all lines", so a list that was
                    // meant to filter never widens to every axis.
                    if (gridLineLabels.Count == 0)
                        throw new ModelEditValidationException("gridLineLabels was given as an empty list. Omit the parameter entirely to notch against every vertical grid line.");
                    // Labels are trimmed, blanks are dropped and duplicates are removed ignoring
                    // case, keeping the first spelling: [" T1", "t1", "", "TC"] becomes ["T1",
                    // "TC"].
                    labels = gridLineLabels
                        .Select(l => (l ?? string.Empty).Trim())
                        .Where(l => l.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Checked after cleaning, so a list holding only blanks is refused even though
                    // it was not empty.
                    if (labels.Count == 0)
                        throw new ModelEditValidationException("gridLineLabels contained no usable label (all entries were blank).");
                    // The limit counts distinct labels, so 150 entries that reduce to 80 pass.
                    if (labels.Count > 100)
                        throw new ModelEditValidationException($"gridLineLabels has {labels.Count} distinct labels; at most 100.");
                }

                // The commit message defaults to "MCP: add grid axis notches" when none is given.
                return ExecuteGridAxisNotches(plates, width, depth, labels, dryRun, commit,
                    commitMessage ?? "MCP: add grid axis notches");
            });
        }

        /// <summary>
        /// NoInlining keeps this a separate method, JIT-compiled on its first call inside Run's try
        /// block.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private GridAxisNotchResultDto ExecuteGridAxisNotches(List<string> guids, double width, double depth,
            IReadOnlyList<string>? gridLineLabels, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_add_grid_axis_notches", model =>
                PlateAxisNotchOperations.AddNotches(model, guids, width, depth, gridLineLabels, dryRun, commit, commitMessage, logger));
    }
}
