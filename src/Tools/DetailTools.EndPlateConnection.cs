/*
 * Builds a bolted end-plate connection for one to four beams framing into a column, out of plain
 * parts. The public tool is wrapped by a confirmation question and a bolt-standard question keyed
 * on boltSize. Inside Run, each argument and each combination of them (haunch, beam stiffeners,
 * side plate, seat, web plate width) is checked before Tekla is touched, and the result is packed
 * into one EndPlateConnectionSpec. ExecuteEndPlateConnection resolves the bolt standard and
 * tolerance from the project standards, calls the builder with the resolved spec and puts the
 * resolution notes first. EndPlateSketchResult then builds the reply, adding the sketch note and
 * any sketch warning to the checks.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Tools
{
    public sealed partial class DetailTools
    {
        /// <summary>
        /// Idempotent=false: a real build fits the beams and creates new plates, bolts and welds,
        /// so a second call builds again.
        /// </summary>
        [McpServerTool(Name = "obdedor_build_end_plate_connection", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [ToolSearchTerms("build a moment connection from a drawing, end plate connection with haunch, haunched end plate beam to column, custom connection from engineering detail, column stiffeners and end plate, bolted end plate from design, build the connection from basic parts without a Tekla component, extended end plate with contour plates, flush end plate beam to column flange")]
        [Description("Builds a bolted END-PLATE beam-to-column connection from the drawing numbers out of basic parts (plates, bolts, welds, a fitting; NO Tekla component). Flush or extended, with or without a haunch, for 1-4 I/H or channel beams framing square in plan into a vertical I/H column flange or web (rafters: maxSlope; beam into beam: obdedor_build_beam_to_beam_connection). Per beam: end plate, optional haunch and stiffener pair, bolts, shop welds; optional column web stiffeners. boltRows are each row distance from the END PLATE TOP EDGE; drawings often measure from a flange face: convert, and check the dry run echo of each row. plateHeight, if given, is only checked. ALWAYS dryRun=true first and show the user the bolt rows and parts; building needs confirm=true (or a yes from the user); a failure deletes what the call made. Details: tekla://knowledge/connection-builders.")]
        public CallToolResult BuildEndPlateConnection(
            // What the drawing says.
            [Description("End plate thickness, mm (e.g. 16).")] double plateThickness,
            [Description("End plate width, mm (e.g. 260).")] double plateWidth,
            [Description("Bolt diameter, mm (16 for M16).")] double boltSize,
            [Description("Distance between the two bolt columns, mm (e.g. 110), centred on the beam web.")] double boltGauge,
            [Description("Each bolt row distance below the end plate top edge, mm, top to bottom, e.g. [77, 162, 247, 393, 478, 563].")] IReadOnlyList<double> boltRows,
            [Description("Fillet weld size for end plate to beam, mm, both sides (e.g. 8).")] double endPlateWeldSize,
            [Description("From the bolt catalog of THIS model, with its grade (4017-8.8, not 4017). Omitted: the project standards, else the user is asked or the call refused (never guessed).")] string? boltStandard = null,
            // Picture: give both, or neither to read the picked parts.
            [Description("GUID/ID of the column. Give with beams, or omit both to use the selection.")] string? column = null,
            [Description("GUIDs/IDs of the 1-4 beams. Give with column, or omit both to use the selection.")] IReadOnlyList<string>? beams = null,
            // End plate.
            [Description("How far the end plate extends above the beam top flange, mm.")] double extensionAbove = 0,
            [Description("How far the end plate extends below the beam bottom flange (or the haunch flange), mm.")] double extensionBelow = 0,
            [Description("The drawing end plate height, mm, if it states one: checked against the geometry, not used to build.")] double? plateHeight = null,
            [Description("Material for every plate. Default: the beam material (the column one for column stiffeners).")] string? plateMaterial = null,
            [Description("End plate width on a column WEB, mm. Default plateWidth; too wide for the flanges: refused, never narrowed.")] double? webPlateWidth = null,
            [Description("Steepest beam slope, degrees (default 1, up to 30); on a rafter rows are vertical.")] double? maxSlope = null,
            [Description("Web joints: a SIDE PLATE across the column flange tips {thickness, width?, height?, weldSize?, stiffenerThickness? (web-line stiffeners), stiffenerWidth?}; the end plate bolts to it, heads inside.")] EndPlateSidePlateDto? sidePlate = null,
            [Description(SeatStiffenerText)] SeatStiffenerDto? seatStiffener = null,
            // Bolts.
            [Description("site (default) or workshop.")] string? boltType = null,
            [Description("Optional {tolerance (the project standards' boltTolerance, else 2), cutLength, extraLength, threadInMaterial, nut1 (true), nut2, washer1 (head side), washer2, washer3 (true; nut side)}; omitted fields keep the builder's defaults.")] BoltOptionsDto? boltOptions = null,
            // Haunch.
            [Description("Haunch depth below the beam underside at the end plate, mm (e.g. 270); 0 = no haunch.")] double haunchDepth = 0,
            [Description("Haunch length from the end plate, mm (e.g. 500). Required with haunchDepth.")] double haunchLength = 0,
            [Description("Thickness of a beam web stiffener pair at the haunch tip, mm; 0 = none. Needs a haunch.")] double beamStiffenerThickness = 0,
            // Column stiffeners.
            [Description("Thickness of the column web stiffeners, mm (e.g. 10); 0 = none.")] double columnStiffenerThickness = 0,
            [Description("Column stiffener length, mm. Default: clear between the column flanges.")] double? columnStiffenerLength = null,
            [Description("Column stiffener width from the web, mm. Default: to the flange edge.")] double? columnStiffenerWidth = null,
            // Weld detail.
            [Description("Corner snip at the web/flange root, mm. Default: the root radius, else 20.")] double? snip = null,
            [Description("Fillet weld size for the haunch, mm. Default: endPlateWeldSize.")] double? haunchWeldSize = null,
            [Description("Fillet weld size for the stiffeners, mm. Default: endPlateWeldSize.")] double? stiffenerWeldSize = null,
            [Description("Build even over an existing plate or bolt group.")] bool allowExisting = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description("dryRun only: temporary graphics of the plan (obdedor_visualize_objects action=clear).")] bool preview = false,
            [Description("dryRun only: a PNG sketch of the plan.")] bool sketch = false,
            [Description(CommitDescription)] bool commit = false,
            [Description("Required when dryRun=false (members are fitted, parts created) unless the client can ask.")] bool confirm = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // The sketch step runs outside the two question wrappers, on whatever result they
            // return. A refusal inside Run leaves as an McpException through all three layers, so
            // no sketch is attempted.
            var result = ConfirmQuestion.Run(questions, logger, "obdedor_build_end_plate_connection", () => BoltStandardQuestion.Run(questions, logger, "obdedor_build_end_plate_connection", boltSize, () => Run("obdedor_build_end_plate_connection", () =>
            {
                #region Validation, before Tekla
                // A sketch only pictures a plan. Outside a dry run the spec would carry
                // sketch=false (dryRun && sketch), so the request would be dropped with no
                // message.
                if (sketch && !dryRun)
                    throw new ModelEditValidationException("sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
                // The column and the beams are named together or both taken from the selection. A
                // named column with selected beams gives false != true and is refused.
                if ((column == null) != (beams == null))
                    throw new ModelEditValidationException("Give both column and beams, or omit both to use the Tekla selection.");

                // The column GUID goes through the list normalizer with a limit of 1, and the
                // single entry is kept. Null stays null, so the selection is used.
                var column0 = column is null ? null : ModelEditValidation.NormalizeGuids([column], 1)[0];
                // A given beam list is normalized as a whole, up to four entries, matching the 1-4
                // beams the tool accepts.
                var beams0 = beams is null ? null : ModelEditValidation.NormalizeGuids(beams, 4);

                // Plate sizes must be positive and extensions may be zero. plateHeight is checked
                // only when it is given, since it is compared and never built from.
                DetailValidation.RequirePositive(plateThickness, nameof(plateThickness));
                DetailValidation.RequirePositive(plateWidth, nameof(plateWidth));
                // Only its range is checked here; whether it clashes with sidePlate is decided
                // further down, once the side plate has been validated.
                if (webPlateWidth.HasValue) DetailValidation.RequirePositive(webPlateWidth.Value, nameof(webPlateWidth));
                DetailValidation.RequireNonNegative(extensionAbove, nameof(extensionAbove));
                DetailValidation.RequireNonNegative(extensionBelow, nameof(extensionBelow));
                if (plateHeight.HasValue) DetailValidation.RequirePositive(plateHeight.Value, nameof(plateHeight));
                // An omitted standard becomes the empty string. ExecuteEndPlateConnection resolves
                // it against the project standards.
                var boltStandard0 = ModelEditValidation.OptionalText(boltStandard) ?? string.Empty;
                DetailValidation.RequirePositive(boltSize, nameof(boltSize));
                DetailValidation.RequirePositive(boltGauge, nameof(boltGauge));
                // Allows 1 to 20 rows. A null list is caught before the loop indexes into it.
                if (boltRows is null || boltRows.Count == 0 || boltRows.Count > 20)
                    throw new ModelEditValidationException("boltRows needs 1 to 20 row positions (distances below the plate's top edge).");
                for (var i = 0; i < boltRows.Count; i++)
                {
                    DetailValidation.RequirePositive(boltRows[i], $"boltRows[{i}]");
                    // Rows must strictly increase from the top edge. [77, 162, 247, 393, 478, 563]
                    // passes, while a repeated value or a list ordered bottom to top fails at the
                    // first entry that is not greater than the one before.
                    if (i > 0 && boltRows[i] <= boltRows[i - 1])
                        throw new ModelEditValidationException("boltRows must be distances from the plate's TOP edge, increasing from top to bottom.");
                }
                // An omitted bolt type becomes site, and any value outside
                // DetailValidation.BoltTypes is refused.
                var boltType0 = ModelEditValidation.ParseEnum(boltType, DetailValidation.BoltTypes, "site", nameof(boltType));
                // The options are only validated here. ExecuteEndPlateConnection fills in their
                // tolerance before they reach the builder.
                BoltSettings.Validate(boltOptions, nameof(boltOptions));
                DetailValidation.RequireNonNegative(haunchDepth, nameof(haunchDepth));
                DetailValidation.RequireNonNegative(haunchLength, nameof(haunchLength));
                // A haunch needs both sizes. Depth 270 with length 0 gives true != false and is
                // refused; 0 and 0 means no haunch.
                if ((haunchDepth > 0) != (haunchLength > 0))
                    throw new ModelEditValidationException("Give haunchDepth and haunchLength together (both 0 for no haunch).");
                DetailValidation.RequireNonNegative(beamStiffenerThickness, nameof(beamStiffenerThickness));
                // The beam stiffener pair sits at the haunch tip, so a positive thickness with
                // haunchDepth 0 is refused. Since haunchDepth and haunchLength were checked
                // together above, depth 0 means there is no haunch at all.
                if (beamStiffenerThickness > 0 && haunchDepth == 0)
                    throw new ModelEditValidationException("beamStiffenerThickness places stiffeners at the haunch tip, so it needs a haunch.");
                DetailValidation.RequireNonNegative(columnStiffenerThickness, nameof(columnStiffenerThickness));
                // The optional column stiffener sizes must be positive when given. When omitted
                // they stay null, and the builder works them out from the column.
                foreach (var (value, name) in new[] { (columnStiffenerLength, nameof(columnStiffenerLength)), (columnStiffenerWidth, nameof(columnStiffenerWidth)) })
                    if (value.HasValue) DetailValidation.RequirePositive(value.Value, name);
                // snip may be 0 when given. When omitted it reaches the spec as null.
                if (snip.HasValue) DetailValidation.RequireNonNegative(snip.Value, nameof(snip));
                DetailValidation.RequirePositive(endPlateWeldSize, nameof(endPlateWeldSize));
                // Each optional weld size must be positive when given. An omitted one falls back
                // to endPlateWeldSize in the spec.
                foreach (var (value, name) in new[] { (haunchWeldSize, nameof(haunchWeldSize)), (stiffenerWeldSize, nameof(stiffenerWeldSize)) })
                    if (value.HasValue) DetailValidation.RequirePositive(value.Value, name);
                // The side plate is checked against endPlateWeldSize and the stiffener weld size
                // (endPlateWeldSize when stiffenerWeldSize is omitted). Both were validated above,
                // which is why this check comes after them.
                var sidePlate0 = EndPlateSidePlate.Validate(sidePlate, endPlateWeldSize,
                    stiffenerWeldSize ?? endPlateWeldSize);
                // The seat stiffener is validated against endPlateWeldSize before it is compared
                // with the haunch.
                var seatStiffener0 = ChannelEndPlate.ValidateSeat(seatStiffener, endPlateWeldSize);
                // The seat and the haunch both sit under the beam, so giving both is refused.
                if (seatStiffener0 is not null && haunchDepth > 0)
                    throw new ModelEditValidationException("seatStiffener is a triangle under a beam without a haunch; leave out one of seatStiffener and haunchDepth.");
                // The validated value goes into the spec as slope, where the builder uses it as
                // the steepest allowed beam slope.
                var slope = SlopedEndPlate.ValidateMaxSlope(maxSlope);
                // With a side plate the end plate sits outside the column flanges and uses
                // plateWidth, so a webPlateWidth given with it is refused rather than ignored.
                if (sidePlate0 is not null && webPlateWidth is not null)
                    throw new ModelEditValidationException("webPlateWidth is the width of an end plate BETWEEN the column flanges; with sidePlate the end plate sits outside them and is plateWidth wide. Leave out webPlateWidth.");
                // This check comes last, so argument errors are reported first. It applies only
                // when the client cannot be asked; otherwise the confirmation question in front of
                // Run stands in for confirm=true.
                if (!dryRun && !confirm && !questions.CanAsk)
                    throw new ModelEditValidationException("Refused: dryRun=false needs confirm=true - the beams are fitted (changed) and plates, bolts and welds created. Run with dryRun=true first and check the bolt rows with the user.");
                #endregion

                // The haunch and stiffener welds default to endPlateWeldSize here. preview and
                // sketch are kept only on a dry run. snip, the column stiffener sizes and
                // webPlateWidth stay null when omitted, and the bolt rows are copied into a new
                // collection.
                var spec = new EndPlateConnectionSpec(column0, beams0,
                    plateThickness, plateWidth, extensionAbove, extensionBelow, plateHeight, ModelEditValidation.OptionalText(plateMaterial),
                    boltStandard0, boltSize, boltGauge, [.. boltRows], boltType0,
                    haunchDepth, haunchLength, beamStiffenerThickness,
                    columnStiffenerThickness, columnStiffenerLength, columnStiffenerWidth,
                    snip, endPlateWeldSize, haunchWeldSize ?? endPlateWeldSize, stiffenerWeldSize ?? endPlateWeldSize,
                    allowExisting, dryRun && preview, boltOptions, dryRun && sketch, webPlateWidth, sidePlate0,
                    seatStiffener0, slope);
                return ExecuteEndPlateConnection(spec, dryRun, confirm, commit, commitMessage ?? "MCP: build end plate connection");
            })));
            // EndPlateSketchResult adds both the sketch note and any sketch warning to Checks.
            return EndPlateSketchResult(result);
        }

        /// <summary>
        /// The end plate tool's result with its sketch: the sketch note is added to the checks, a
        /// sketch warning too.
        /// </summary>
        private CallToolResult EndPlateSketchResult(EndPlateConnectionResultDto result) =>
            ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput,
                (r, note, legend) => r with
                {
                    Checks = [.. r.Checks, note],
                    SketchLegend = legend
                },
                (r, warning) => r with { Checks = [.. r.Checks, warning] },
                "obdedor_build_end_plate_connection", features, sketches, logger);

        /// <summary>One end plate build, with the bolt standard and tolerance resolved from the project standards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private EndPlateConnectionResultDto ExecuteEndPlateConnection(EndPlateConnectionSpec spec,
            bool dryRun, bool confirm, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_build_end_plate_connection", model =>
            {
                // The standard may still be the empty string here. A returned Note, when there is
                // one, comes before every other check.
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(model, librarySettings,
                    spec.BoltStandard, "boltStandard");
                // Filled by WithBoltTolerance with its messages, and later prefixed with the
                // standard's note.
                var notes = new List<string>();
                var bolt = ProjectStandardsOperations.WithBoltTolerance(model, librarySettings,
                    spec.BoltOptions, notes, "boltOptions.tolerance");
                // The spec is copied with the resolved standard and bolt options; the validated
                // spec itself is left unchanged.
                var result = EndPlateConnectionOperations.Build(
                    model, spec with { BoltStandard = resolved.Value, BoltOptions = bolt },
                    dryRun, confirm, commit, commitMessage, logger);
                // Index 0 puts the standard's note ahead of the tolerance notes. With no notes the
                // builder's result is returned as it is.
                if (resolved.Note != null) notes.Insert(0, resolved.Note);
                return notes.Count == 0
                    ? result
                    : result with { Checks = [.. notes, .. result.Checks] };
            });
    }
}
