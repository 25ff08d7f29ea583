/*
 * Builds a bolted end-plate joint between two beams out of plain parts. From the outside in, the
 * public tool is wrapped by a confirmation question, a bolt-standard question keyed on boltSize,
 * the sketch step and Run. Inside Run, every argument is checked before any Tekla call, and the
 * checked values are packed into one BeamToBeamConnectionSpec. ExecuteBeamToBeamConnection then
 * resolves the bolt standard and hole tolerance from the project standards and calls the builder
 * with the resolved spec; the resolution notes go ahead of the builder's checks.
 * BeamToBeamSketchResult turns the result and its planned geometry into the reply, with an
 * optional sketch.
 */
using System;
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
        /// <summary>The beam to beam tool's result with its sketch: the sketch note goes to the checks, a sketch warning to the warnings.</summary>
        private CallToolResult BeamToBeamSketchResult(BeamToBeamConnectionResultDto result) =>
            ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput,
                (r, note, legend) => r with { Checks = [.. r.Checks, note], SketchLegend = legend },
                (r, warning) => r with { Warnings = [.. r.Warnings, warning] },
                "obdedor_build_beam_to_beam_connection", features, sketches, logger);

        /// <summary>
        /// Idempotent=false: a real build fits the secondary and creates new plates, bolts and
        /// welds, so calling it twice builds twice. The parameters are grouped as a drawing reads
        /// them: what the drawing says, the two beams, the end plate, the side plate and the bolts.
        /// </summary>
        [McpServerTool(Name = "obdedor_build_beam_to_beam_connection", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [ToolSearchTerms("beam to beam connection from a drawing, secondary beam into the side of a main beam, end plate bolted to a plate on the flange tips, beam framing into another beam's web, bolted end plate between two beams, build the beam to beam connection from basic parts without a Tekla component")]
        [Description("Builds a bolted END-PLATE BEAM-TO-BEAM connection from the drawing's numbers out of basic parts (contour plates, a bolt group, welds, a fitting; NO Tekla component): a horizontal I/H or channel SECONDARY whose end frames into the SIDE of a horizontal I/H PRIMARY, between its flanges, or onto the back of a channel web (obdedor_describe_joint's jointType web-side). An end plate on the secondary (fitted back to make room) is bolted EITHER to a side plate across the primary's flange tips, parallel to its web (sidePlateThickness > 0), OR (sidePlateThickness 0) straight to the primary's web, refused unless the secondary and its plate fit between the primary's flanges (no cope is cut). Shop fillet welds: end plate to secondary, side plate to primary. boltRows are each row's distance from the END PLATE's TOP edge; the dry run echoes each row relative to the secondary's flanges and refuses a row that would hit a primary flange. plateHeight, if given, is only checked. Square, level joints only. ALWAYS dryRun=true first and show the user the bolt rows and plates. Building needs dryRun=false and confirm=true (or the user's yes); any failure deletes what the call created. Details: tekla://knowledge/connection-builders.")]
        public CallToolResult BuildBeamToBeamConnection(
            // What the drawing says.
            [Description("End plate thickness, mm (e.g. 18).")] double plateThickness,
            [Description("End plate width, mm (e.g. 160), centred on the secondary's web.")] double plateWidth,
            [Description("Bolt diameter, mm (16 for M16).")] double boltSize,
            [Description("Horizontal distance between the two bolt columns, mm (e.g. 50), centred on the secondary's web.")] double boltGauge,
            [Description("Each bolt row's distance below the end plate's top edge, mm, top to bottom, e.g. [27, 113, 168].")] IReadOnlyList<double> boltRows,
            [Description("Fillet weld size for end plate to secondary, mm, both sides (e.g. 5).")] double endPlateWeldSize,
            [Description("From the bolt catalog of THIS model, with its grade (4017-8.8, not 4017). Omitted: the project standards, else the user is asked or the call refused (never guessed).")] string? boltStandard = null,
            // Picture: give both, or neither to read the two picked beams.
            [Description("GUID/ID of the primary beam (the one framed into). Give together with secondary, or omit both to use the selection.")] string? primary = null,
            [Description("GUID/ID of the secondary beam (whose end is at the joint). Give together with primary, or omit both to use the selection.")] string? secondary = null,
            // End plate.
            [Description("How far the end plate extends above the secondary's top flange, mm. Default 0 (flush).")] double extensionAbove = 0,
            [Description("How far the end plate extends below the secondary's bottom flange, mm. Default 0.")] double extensionBelow = 0,
            [Description("The drawing's end plate height, mm, if it states one: checked against the geometry, not used to build.")] double? plateHeight = null,
            // Side plate.
            [Description("Thickness of a side plate welded across the primary's flange tips, mm (e.g. 18). 0 (default) = no side plate: bolt straight to the primary's web.")] double sidePlateThickness = 0,
            [Description("Side plate length along the primary, mm, centred on the secondary's web. Default: plateWidth.")] double? sidePlateLength = null,
            [Description("Side plate height, mm, from the primary's top down. Default: the primary's depth.")] double? sidePlateHeight = null,
            [Description("Material for both plates. Default: the secondary's material for the end plate, the primary's for the side plate.")] string? plateMaterial = null,
            // Bolts.
            [Description("site (default) or workshop.")] string? boltType = null,
            [Description("Optional {tolerance (the project standards' boltTolerance, else 2), cutLength, extraLength, threadInMaterial, nut1 (true), nut2, washer1 (head side), washer2, washer3 (true; nut side)}; omitted fields keep the builder's defaults.")] BoltOptionsDto? boltOptions = null,
            [Description("Fillet weld size for side plate to primary, mm. Default: endPlateWeldSize.")] double? sidePlateWeldSize = null,
            [Description("Side plate running past the primary end (an L corner): trim = cut flush with it (bolts off it refused), past = build as planned. Default: refused.")] string? atPrimaryEnd = null,
            [Description(SeatStiffenerText)] SeatStiffenerDto? seatStiffener = null,
            [Description("Build even over an existing plate or bolt group.")] bool allowExisting = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description("dryRun only: temporary graphics of the plan (obdedor_visualize_objects action=clear).")] bool preview = false,
            [Description("dryRun only: a PNG sketch of the plan.")] bool sketch = false,
            [Description(CommitDescription)] bool commit = false,
            [Description("Required when dryRun=false (members are fitted, parts created) unless the client can ask.")] bool confirm = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // The order of the wrappers matters. The confirmation and bolt-standard questions wrap
            // everything, so they can ask the user before Run validates and builds. The sketch is
            // made from Run's result, so a refusal inside Run leaves as an McpException and no
            // sketch is attempted.
            return ConfirmQuestion.Run(questions, logger, "obdedor_build_beam_to_beam_connection", () => BoltStandardQuestion.Run(questions, logger, "obdedor_build_beam_to_beam_connection", boltSize, () => BeamToBeamSketchResult(Run("obdedor_build_beam_to_beam_connection", () =>
            {
                #region Validation, before Tekla
                // A sketch only pictures a plan. Without dryRun the spec would carry sketch=false
                // anyway (dryRun && sketch), so without this check the request would be dropped
                // with no message.
                if (sketch && !dryRun)
                    throw new ModelEditValidationException("sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
                // Both beams are named, or both come from the selection. One named beam with a
                // selected partner is refused: primary given and secondary null gives false !=
                // true, which is true.
                if ((primary == null) != (secondary == null))
                    throw new ModelEditValidationException("Give both primary and secondary, or omit both to use the two beams selected in Tekla.");

                // Each named GUID goes through the list normalizer with a limit of 1, and its
                // single entry is kept. A null stays null, so the builder uses the picked beams
                // instead.
                var primary0 = primary is null ? null : ModelEditValidation.NormalizeGuids([primary], 1)[0];
                var secondary0 = secondary is null ? null : ModelEditValidation.NormalizeGuids([secondary], 1)[0];

                // Plate sizes must be positive. The extensions may be zero (a flush plate). The
                // drawing's plateHeight is checked only when it is given, since it is compared and
                // never built from.
                DetailValidation.RequirePositive(plateThickness, nameof(plateThickness));
                DetailValidation.RequirePositive(plateWidth, nameof(plateWidth));
                DetailValidation.RequireNonNegative(extensionAbove, nameof(extensionAbove));
                DetailValidation.RequireNonNegative(extensionBelow, nameof(extensionBelow));
                if (plateHeight.HasValue) DetailValidation.RequirePositive(plateHeight.Value, nameof(plateHeight));
                DetailValidation.RequireNonNegative(sidePlateThickness, nameof(sidePlateThickness));
                // With sidePlateThickness 0 the joint bolts straight to the primary's web, so a
                // side plate size or weld given with it is refused rather than left unused.
                if (sidePlateThickness == 0 && (sidePlateLength.HasValue || sidePlateHeight.HasValue || sidePlateWeldSize.HasValue))
                    throw new ModelEditValidationException("sidePlateLength, sidePlateHeight and sidePlateWeldSize describe a side plate; give sidePlateThickness too (0 = bolt to the web, no side plate).");
                // The normalized value is null when no end handling was asked for. A non-null
                // value without a side plate is refused on the next line.
                var atPrimaryEnd0 = SidePlateAtPrimaryEnd.Normalize(atPrimaryEnd);
                if (sidePlateThickness == 0 && atPrimaryEnd0 != null)
                    throw new ModelEditValidationException("atPrimaryEnd says what to do with a side plate at the primary's end; give sidePlateThickness too (a web joint never bolts beyond the primary's end).");
                // Each optional side plate value is paired with its parameter name, so a refusal
                // names the value at fault. An absent value is skipped, and a given one must be
                // positive.
                foreach (var (value, name) in new[] { (sidePlateLength, nameof(sidePlateLength)), (sidePlateHeight, nameof(sidePlateHeight)), (sidePlateWeldSize, nameof(sidePlateWeldSize)) })
                    if (value.HasValue) DetailValidation.RequirePositive(value.Value, name);
                // An omitted standard becomes the empty string here. ExecuteBeamToBeamConnection
                // later resolves it against the project standards.
                var boltStandard0 = ModelEditValidation.OptionalText(boltStandard) ?? string.Empty;
                DetailValidation.RequirePositive(boltSize, nameof(boltSize));
                DetailValidation.RequirePositive(boltGauge, nameof(boltGauge));
                // Allows 1 to 20 rows. A null list is caught here, before the loop below indexes
                // into it.
                if (boltRows is null || boltRows.Count == 0 || boltRows.Count > 20)
                    throw new ModelEditValidationException("boltRows needs 1 to 20 row positions (distances below the end plate's top edge).");
                for (var i = 0; i < boltRows.Count; i++)
                {
                    DetailValidation.RequirePositive(boltRows[i], $"boltRows[{i}]");
                    // Rows must strictly increase down from the top edge. [27, 113, 168] passes,
                    // while [27, 27, 168] and [113, 27] both fail on their second entry; this also
                    // catches rows listed from the bottom up.
                    if (i > 0 && boltRows[i] <= boltRows[i - 1])
                        throw new ModelEditValidationException("boltRows must be distances from the end plate's TOP edge, increasing from top to bottom.");
                }
                // An omitted bolt type becomes site, and any value outside
                // DetailValidation.BoltTypes is refused.
                var boltType0 = ModelEditValidation.ParseEnum(boltType, DetailValidation.BoltTypes, "site", nameof(boltType));
                // The options are only validated here. They reach the builder through the spec,
                // after ExecuteBeamToBeamConnection fills in their tolerance.
                BoltSettings.Validate(boltOptions, nameof(boltOptions));
                DetailValidation.RequirePositive(endPlateWeldSize, nameof(endPlateWeldSize));
                // The seat stiffener is checked against endPlateWeldSize, which is why that size
                // is validated on the line before.
                var seatStiffener0 = ChannelEndPlate.ValidateSeat(seatStiffener, endPlateWeldSize);
                // This check comes last, so argument errors are reported before the confirmation
                // refusal. It applies only when the client cannot be asked; otherwise the
                // confirmation question in front of Run stands in for confirm=true.
                if (!dryRun && !confirm && !questions.CanAsk)
                    throw new ModelEditValidationException("Refused: dryRun=false needs confirm=true - the secondary is fitted (changed) and plates, bolts and welds created. Run with dryRun=true first and check the bolt rows with the user.");
                #endregion

                // Defaults are filled in here. The side plate length falls back to plateWidth and
                // its weld to endPlateWeldSize, while sidePlateHeight stays null. preview and
                // sketch are forced off outside a dry run, so preview=true with dryRun=false
                // reaches the builder as false. The bolt rows are copied into a new collection.
                var spec = new BeamToBeamConnectionSpec(primary0, secondary0,
                    plateThickness, plateWidth, extensionAbove, extensionBelow, plateHeight,
                    sidePlateThickness, sidePlateLength ?? plateWidth, sidePlateHeight,
                    ModelEditValidation.OptionalText(plateMaterial),
                    boltStandard0, boltSize, boltGauge, [.. boltRows], boltType0, endPlateWeldSize,
                    sidePlateWeldSize ?? endPlateWeldSize,
                    allowExisting, dryRun && preview, boltOptions,
                    dryRun && sketch, atPrimaryEnd0, seatStiffener0);
                return ExecuteBeamToBeamConnection(spec, dryRun, confirm, commit,
                    commitMessage ?? "MCP: build beam to beam connection");
            }))));
        }

        /// <summary>One beam to beam build, with the bolt standard and tolerance resolved from the project standards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BeamToBeamConnectionResultDto ExecuteBeamToBeamConnection(BeamToBeamConnectionSpec spec,
            bool dryRun, bool confirm, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_build_beam_to_beam_connection", model =>
            {
                // The standard may still be the empty string at this point. A returned Note, when
                // there is one, is shown to the caller ahead of every other check.
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(model, librarySettings,
                    spec.BoltStandard, "boltStandard");
                // Collects the messages of the tolerance resolution. WithBoltTolerance fills it
                // in, and the standard's note is later put in front of them.
                var notes = new List<string>();
                var bolt = ProjectStandardsOperations.WithBoltTolerance(model, librarySettings,
                    spec.BoltOptions, notes, "boltOptions.tolerance");
                // spec with { ... } makes a copy that carries the resolved standard and bolt
                // options; the validated spec itself is left unchanged.
                var result = BeamToBeamConnectionOperations.Build(
                    model, spec with { BoltStandard = resolved.Value, BoltOptions = bolt },
                    dryRun, confirm, commit, commitMessage, logger);
                // Inserting at index 0 puts the bolt standard note ahead of the tolerance notes.
                // With no notes the builder's result is returned as it is; otherwise the notes
                // come before the builder's own checks.
                if (resolved.Note != null) notes.Insert(0, resolved.Note);
                return notes.Count == 0
                    ? result
                    : result with { Checks = [.. notes, .. result.Checks] };
            });
    }
}
