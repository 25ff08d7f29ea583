/*
 * Validates and carries out a request to seat one column on a base plate with anchor rods and
 * optional stiffeners, as a server tool whose result may include a sketch. The tool method checks
 * every argument through Validate, which turns the raw values into a BasePlateConnectionSpec by
 * way of ValidateRods (with ValidatePositions for explicit positions), RequirePatternOnPlate and
 * ValidateStiffeners. Only once the whole spec is valid does Execute run inside the model service,
 * resolve the rod standard there and hand the resolved spec to
 * BasePlateConnectionOperations.Build. SketchResult then folds any sketch note, legend or warning
 * into the returned result. The static validators keep no state, so they can be called on their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Tools;

/// <summary>
/// ONE column erected on a base plate with anchor rods, out of basic parts: the plate, the anchor
/// rods (grid, ring or positions) and optional stiffeners. dryRun reports the plan without changing
/// the model; building fits the column onto the plate.
/// </summary>
[McpServerToolType]
public sealed class BasePlateConnectionTools
{
    private readonly TeklaModelService modelService;
    private readonly ConnectionLibrarySettings librarySettings;
    /// <summary>
    /// Client capabilities, passed on to ConnectionSketchResults when the sketch is added to the
    /// result.
    /// </summary>
    private readonly ClientFeatures features;
    /// <summary>
    /// Store for sketch images, also passed only to ConnectionSketchResults.
    /// </summary>
    private readonly SketchStore sketches;
    /// <summary>
    /// Supplies CanAsk, which decides whether confirm=true may be left out, and is handed to the
    /// ConfirmQuestion and BoltStandardQuestion wrappers.
    /// </summary>
    private readonly UserQuestions questions;
    private readonly ILogger<BasePlateConnectionTools> logger;

    /// <summary>
    /// The registered tool name. It also labels the wrappers, the sketch result and the model
    /// service call, so a rename changes the name clients call.
    /// </summary>
    public const string ToolName = "obdedor_build_base_plate_connection";

    /// <summary>Initializes the shared model service and logger.</summary>
    public BasePlateConnectionTools(
        TeklaModelService modelService,
        ConnectionLibrarySettings librarySettings,
        ClientFeatures features,
        SketchStore sketches,
        UserQuestions questions,
        ILogger<BasePlateConnectionTools> logger)
    {
        this.modelService = modelService;
        this.librarySettings = librarySettings;
        this.features = features;
        this.sketches = sketches;
        this.questions = questions;
        this.logger = logger;
    }

    /// <summary>
    /// Phrases by which a client can find this tool when it searches for one.
    /// </summary>
    [ToolSearchTerms("column base plate with anchor rods, base plate connection, column base, holding down bolts, anchor bolts under a column, foundation plate under a column, pinned base, fixed base with gussets, build the base plate from basic parts without a Tekla component")]
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]

    [Description(@"Builds a COLUMN BASE PLATE with anchor rods out of basic parts (no Tekla component; optional gussets) for ONE vertical I/H column. The plate is horizontal, its TOP at the column's as-built bottom end (or plateTopLevel); the column is fitted square to it (at most maxFit) and shop-welded all round. anchorRods are vertical SITE bolts through the PLATE ONLY, projecting 'length' below it: a grid, a RING (the perimeter of rows x columns, e.g. 3 x 3 = 8 rods) or positions [{along, across}] from the pattern centre. The rod length is judged by ONE rule (see the topic). A plate too small for the section, a rod under or too near the column or a plate edge, overlapping holes, a tilted column or non-I section and an existing plate or bolt group (allowExisting) are refused. ALWAYS dryRun (the default) first and show the user the plate, its top level and every rod. Building needs dryRun=false and confirm=true (or the user's yes); any failure deletes what the call created. Save a checked result with obdedor_save_connection (use plateTopOffset: an absolute plateTopLevel is not saved). Every rule and refusal: tekla://knowledge/connection-builders.")]
    public CallToolResult BuildBasePlateConnection(
        [Description("Base plate thickness, mm (e.g. 30).")]
        double plateThickness,
        [Description("Base plate size ALONG the column's web direction, mm (e.g. 500).")]
        double plateLength,
        [Description("Base plate size ACROSS, parallel to the flanges, mm (e.g. 500).")]
        double plateWidth,
        [Description("The anchor rods {layout? (grid default | ring | positions), rows (along), columns (across), pitchAlong, pitchAcross, positions? [{along, across}] (mm from the " +
            "pattern centre), size (24 for M24), standard? (omitted: the project standards'), length (below the plate, 400), projectionAbove (0), offsetAlong, offsetAcross (off the plate centre), type? (site), " +
            "boltOptions?}.")]
        BasePlateAnchorRodsDto anchorRods,
        [Description("GUID/ID of the column. Omit to use the selection (exactly one vertical column).")]
        string? column = null,
        [Description("Plate centre off the column centre along the web direction, mm.")]
        double offsetAlong = 0,
        [Description("Plate centre off the column centre across (parallel to the flanges), mm.")]
        double offsetAcross = 0,
        [Description("Plate material. Default: the column's material.")]
        string? plateMaterial = null,
        [Description("Global Z of the plate's TOP face. Default: the column's as-built bottom end (fitted, moved at most maxFit). One column's level: saved connections use plateTopOffset.")]
        double? plateTopLevel = null,
        [Description("The plate's TOP face relative to the column's as-built bottom end, mm (positive = above; the column is fitted). Not with plateTopLevel. Default: 0.")]
        double? plateTopOffset = null,
        [Description("How far, mm, the column's bottom end may be moved to the plate top (refused beyond).")]
        double maxFit = 50,
        [Description("Fillet weld size, column to plate (and gussets), mm.")]
        double weldSize = 6,
        [Description("Optional stiffeners on the plate top (at most 4 entries, 8 plates): {position: flangeOutside|webSide|flangeExtension|flangeTip|wing, side?: " +
            "both|plus|minus, thickness, height, width, chamfer?, offset? (flangeTip)}; what each makes: the knowledge topic.")]
        IReadOnlyList<BasePlateStiffenerDto>? stiffeners = null,
        [Description("Build even over an existing plate or bolt group.")]
        bool allowExisting = false,
        [Description("Only report what would be created.")]
        bool dryRun = true,
        [Description("dryRun only: temporary graphics of the plan (obdedor_visualize_objects action=clear).")]
        bool preview = false,
        [Description("dryRun only: a PNG sketch of the plan.")]
        bool sketch = false,
        [Description("Commit at the end (one undo step).")]
        bool commit = false,
        [Description("Required when dryRun=false (members are fitted, parts created) unless the client can ask.")]
        bool confirm = false,
        [Description("Commit message (with commit=true).")]
        string? commitMessage = null)
    {
        // Wrappers run from the outside in: ConfirmQuestion.Run, then BoltStandardQuestion.Run
        // given the rod size (null when anchorRods is missing), then OutputToolRunner.Run around
        // the body, whose result SketchResult converts into the CallToolResult.
        return ConfirmQuestion.Run(questions, logger, ToolName, () => BoltStandardQuestion.Run(questions, logger, ToolName, anchorRods?.Size, () => SketchResult(OutputToolRunner.Run<BasePlateConnectionResultDto>(logger, ToolName, () =>
        {
            // This check comes before any validation, so a request for a sketch on a real build is
            // refused even when its other arguments are also wrong.
            if (sketch && !dryRun)
            {
                throw new ModelEditValidationException(
                    "sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
            }

            // Preview is passed as dryRun && preview, so preview=true is dropped on a real build
            // rather than refused, unlike sketch.
            BasePlateConnectionSpec spec = Validate(column, plateThickness, plateLength, plateWidth, anchorRods,
                offsetAlong, offsetAcross, plateMaterial, plateTopLevel, maxFit, weldSize, stiffeners, allowExisting, dryRun && preview,
                plateTopOffset);

            // This runs after Validate, so argument errors are reported before the missing
            // confirmation. When the client can ask, the call proceeds and confirm is passed on
            // unchanged.
            if (!dryRun && !confirm && !questions.CanAsk)
            {
                throw new ModelEditValidationException(
                    "Refused: dryRun=false needs confirm=true - the column is fitted (changed) and a plate, anchor rods, welds and gussets are created. Run " +
                    "with dryRun=true first and check the plate and the rod positions with the user.");
            }

            // Validate always sets Sketch to false, so the sketch flag is applied here. Because
            // sketch without dryRun has already been refused, this amounts to the sketch argument
            // itself.
            return Execute(spec with { Sketch = dryRun && sketch }, dryRun, confirm, commit, commitMessage ?? "MCP: build base plate connection");
        }))));
    }

    /// <summary>
    /// Builds the tool result with the sketch: a sketch note and the legend go to the checks, a warning to the warnings.
    /// </summary>
    private CallToolResult SketchResult(BasePlateConnectionResultDto result) => ConnectionSketchResults.Build(
        result, result.PlannedGeometry, result.SketchInput,
        (r, note, legend) => r with { Checks = [.. r.Checks, note], SketchLegend = legend },
        (r, warning) => r with { Warnings = [.. r.Warnings, warning] }, ToolName, this.features,
        this.sketches, this.logger);

    /// <summary>
    /// Checks every tool argument and returns the spec the build uses. Each failure throws
    /// ModelEditValidationException with a message naming the parameter. The rod pattern is checked
    /// against the plate size before the stiffeners are checked.
    /// </summary>
    internal static BasePlateConnectionSpec Validate(string? column, double plateThickness, double plateLength,
        double plateWidth, BasePlateAnchorRodsDto? anchorRods, double offsetAlong, double offsetAcross,
        string? plateMaterial, double? plateTopLevel, double maxFit, double weldSize,
        IReadOnlyList<BasePlateStiffenerDto>? stiffeners, bool allowExisting, bool preview,
        double? plateTopOffset = null)
    {
        // A null column stays null, so the build uses the selection as the parameter description
        // states. A given id is normalised as a list of one.
        string? id = column == null ? null : ModelEditValidation.NormalizeGuids([column], 1)[0];
        DetailValidation.RequirePositive(plateThickness, nameof(plateThickness));
        DetailValidation.RequirePositive(plateLength, nameof(plateLength));
        DetailValidation.RequirePositive(plateWidth, nameof(plateWidth));
        ModelEditValidation.RequireFinite(offsetAlong, nameof(offsetAlong));
        ModelEditValidation.RequireFinite(offsetAcross, nameof(offsetAcross));
        // Upper bounds catch values given in metres or other units. For example, plateThickness
        // 0.03 passes here, but plateLength 5000 is refused.
        if (plateThickness > 150 || plateLength > 3000 ||
            plateWidth > 3000 || Math.Abs(offsetAlong) > 1000 ||
            Math.Abs(offsetAcross) > 1000)
        {
            throw new ModelEditValidationException(
                "plateThickness (max 150), plateLength (max 3000), " +
                "plateWidth (max 3000) or an offset (max 1000 either way) is out " +
                "of range for a base plate; check the units are mm.");
        }

        // plateTopLevel is only checked for being finite. Its level against the column is not
        // checked here.
        if (plateTopLevel is { } top)
        {
            ModelEditValidation.RequireFinite(top, nameof(plateTopLevel));
        }

        // The two ways of giving the plate top cannot be combined. The conflict is only detected
        // inside this branch, so plateTopLevel alone is always accepted.
        if (plateTopOffset is { } topOffset)
        {
            ModelEditValidation.RequireFinite(topOffset, nameof(plateTopOffset));

            if (plateTopLevel is not null)
            {
                throw new ModelEditValidationException("Give plateTopLevel (a global Z) or plateTopOffset (relative to the column's bottom end), not both.");
            }

            if (Math.Abs(topOffset) > 500)
            {
                throw new ModelEditValidationException(
                    "plateTopOffset is at most 500 mm either way; check the units are mm.");
            }
        }

        // maxFit may be zero, which allows no movement of the column end. Above 500 the caller is
        // pointed to editing the part handles first.
        DetailValidation.RequireNonNegative(maxFit, nameof(maxFit));
        if (maxFit > 500)
        {
            throw new ModelEditValidationException(
                "maxFit is at most 500 mm; a column end further from the plate than that should be edited first (obdedor_modify_part_handles).");
        }

        DetailValidation.RequirePositive(weldSize, nameof(weldSize));
        if (weldSize > 30)
        {
            throw new ModelEditValidationException("weldSize is at most 30 mm; check the units.");
        }

        // The rods are validated first because RequirePatternOnPlate needs the normalised pattern:
        // its layout, rod count and pitches.
        BasePlateRodPattern rods = ValidateRods(anchorRods);
        RequirePatternOnPlate(rods, plateLength, plateWidth);
        List<BasePlateStiffenerSpec> validated = ValidateStiffeners(stiffeners);

        return new BasePlateConnectionSpec(
            id, plateThickness, plateLength, plateWidth, offsetAlong, offsetAcross,
            ModelEditValidation.OptionalText(plateMaterial), plateTopLevel, maxFit, rods, weldSize,
            validated, allowExisting, preview, Sketch: false, plateTopOffset);
    }

    /// <summary>
    /// Turns the anchorRods object into a BasePlateRodPattern. For grid and ring layouts, rows and
    /// columns are each limited to 1–10 and the pitches are checked. For positions, the explicit
    /// points replace rows and columns. Size, length, projection, offsets and bolt type are checked
    /// for every layout.
    /// </summary>
    internal static BasePlateRodPattern ValidateRods(BasePlateAnchorRodsDto? r)
    {
        if (r is null)
        {
            throw new ModelEditValidationException("anchorRods is required: {rows, columns, pitchAlong, pitchAcross, size, ...}.");
        }

        // Keys outside this list are refused, so a misspelt field is not silently ignored.
        ModelEditValidation.RejectUnknownKeys(r.UnknownKeys, "anchorRods",
            "rows, columns, pitchAlong, pitchAcross, size, standard, length, projectionAbove, offsetAlong, offsetAcross, type, boltOptions, layout, positions");
        BoltSettings.Validate(r.BoltOptions, "anchorRods.boltOptions");

        // An omitted layout falls back to "grid". Values outside BasePlatePlanner.Layouts are
        // refused.
        string layout = ModelEditValidation.ParseEnum(r.Layout, BasePlatePlanner.Layouts, "grid", "anchorRods.layout");
        IReadOnlyList<BasePlateRodPosition>? stated = null;
        int rows = r.Rows;
        int cols = r.Columns;

        // With explicit positions the pattern is stored as a single column with one row per rod.
        // For example, 5 positions give rows 5 and cols 1.
        if (layout == "positions")
        {
            stated = ValidatePositions(r);
            rows = stated.Count;
            cols = 1;
        }
        else
        {
            // The list pattern matches any positions list with at least one entry. An empty or
            // null list is allowed with grid or ring.
            if (r.Positions is [_, ..])
            {
                throw new ModelEditValidationException(
                    "anchorRods.positions is only for layout 'positions'; for a grid or a ring give rows, columns and the pitches.");
            }

            // The raw counts are checked here, not the rows/cols locals, which only differ for the
            // positions layout.
            foreach ((int count, string field) in new (int, string)[] { (r.Rows, "anchorRods.rows"), (r.Columns, "anchorRods.columns") })
            {
                if (count is < 1 or > 10)
                {
                    throw new ModelEditValidationException($"{field} must be 1 to 10 (got {count}).");
                }
            }

            // A ring is the perimeter of a grid, so it needs two rows and two columns. For
            // example, 3 x 3 gives 8 rods, and 1 x 4 must be given as a grid.
            if (layout == "ring" && (r.Rows < 2 || r.Columns < 2))
            {
                throw new ModelEditValidationException(
                    $"A ring is the perimeter of a grid and needs at least 2 rows and 2 columns (got {r.Rows} x {r.Columns}); for a single line use layout 'grid'.");
            }

            // A pitch may be 0 only when a single rod lies in that direction. For example, rows 1
            // with pitchAlong 0 passes, while rows 2 with pitchAlong 0 is refused.
            foreach ((double pitch, int count, string field) in new (double, int, string)[]
                     { (r.PitchAlong, r.Rows, "anchorRods.pitchAlong"), (r.PitchAcross, r.Columns, "anchorRods.pitchAcross") })
            {
                DetailValidation.RequireNonNegative(pitch, field);
                if (count > 1 && pitch <= 0)
                {
                    throw new ModelEditValidationException($"{field} must be greater than 0 with more than one rod in that direction.");
                }

                if (pitch > 3000)
                {
                    throw new ModelEditValidationException($"{field} is at most 3000 mm; check the units.");
                }
            }
        }

        // Size is the rod diameter in mm, positive and at most 100, so 24 is accepted for M24.
        DetailValidation.RequirePositive(r.Size, "anchorRods.size");
        if (r.Size > 100)
        {
            throw new ModelEditValidationException("anchorRods.size is the rod diameter in mm (24 for M24); at most 100.");
        }

        // Length and projection may be 0. They are only bounded against wrong units.
        DetailValidation.RequireNonNegative(r.Length, "anchorRods.length");
        DetailValidation.RequireNonNegative(r.ProjectionAbove, "anchorRods.projectionAbove");
        if (r.Length > 5000 || r.ProjectionAbove > 1000)
        {
            throw new ModelEditValidationException(
                "anchorRods.length (max 5000) or projectionAbove (max 1000) is out of range; check the units are mm.");
        }

        ModelEditValidation.RequireFinite(r.OffsetAlong, "anchorRods.offsetAlong");
        ModelEditValidation.RequireFinite(r.OffsetAcross, "anchorRods.offsetAcross");
        if (Math.Abs(r.OffsetAlong) > 1000 || Math.Abs(r.OffsetAcross) > 1000)
        {
            throw new ModelEditValidationException("anchorRods.offsetAlong/offsetAcross are at most 1000 mm either way.");
        }

        // An omitted bolt type defaults to "site". The value must be one of
        // DetailValidation.BoltTypes.
        string type = ModelEditValidation.ParseEnum(r.Type, DetailValidation.BoltTypes, "site", "anchorRods.type");

        // For the positions layout the pitches are stored as 0, since spacing comes from the
        // stated points. The optional standard is stored as an empty string when omitted and
        // resolved later, in Execute.
        return new BasePlateRodPattern(
            rows, cols, layout == "positions" ? 0 : r.PitchAlong, layout == "positions" ? 0 : r.PitchAcross, r.Size, ModelEditValidation.OptionalText(r.Standard) ?? string.Empty,
            r.Length, r.ProjectionAbove, r.OffsetAlong, r.OffsetAcross, type, r.BoltOptions, layout, stated);
    }

    /// <summary>
    /// layout 'positions': validates the explicit rod coordinates (mm from the pattern centre): present,
    /// without rows, columns or pitches alongside, at most 40 of them and no duplicates.
    /// </summary>
    private static List<BasePlateRodPosition> ValidatePositions(BasePlateAnchorRodsDto r)
    {
        // This rejects both a null list and an empty one.
        if (r.Positions is not { Count: > 0 })
        {
            throw new ModelEditValidationException(
                "anchorRods.positions is required with layout 'positions': a list of {along, across} in mm from the pattern centre.");
        }

        // Any non-zero row, column or pitch value is refused, so a mixed grid-and-positions
        // request cannot be half applied.
        if (r is { Rows: not 0 } or { Columns: not 0 } or { PitchAlong: not 0 } or { PitchAcross: not 0 })
        {
            throw new ModelEditValidationException(
                "rows, columns and the pitches belong to layout 'grid' and 'ring'; with layout 'positions' leave them out and give each rod's position.");
        }

        if (r.Positions.Count > 40)
        {
            throw new ModelEditValidationException($"anchorRods.positions holds {r.Positions.Count} entries; at most 40.");
        }

        var stated = new List<BasePlateRodPosition>();
        for (int i = 0; i < r.Positions.Count; i++)
        {
            // A null entry is refused with its index instead of failing later.
            BasePlateRodPositionDto p = r.Positions[i] ?? throw new ModelEditValidationException($"anchorRods.positions[{i}] is null.");
            string field = $"anchorRods.positions[{i}]";
            ModelEditValidation.RejectUnknownKeys(p.UnknownKeys, field, "along, across");
            ModelEditValidation.RequireFinite(p.Along, $"{field}.along");
            ModelEditValidation.RequireFinite(p.Across, $"{field}.across");
            if (Math.Abs(p.Along) > 3000 || Math.Abs(p.Across) > 3000)
            {
                throw new ModelEditValidationException(
                    $"{field}: along and across are at most 3000 mm either way; check the units are mm.");
            }

            // Two points count as the same when both coordinates are within 0.5 mm. For example,
            // (100, 0) and (100.3, 0.2) clash and the message names the earlier index. Each new
            // point is compared with all accepted ones, at most 40 of them.
            int duplicate = stated.FindIndex(o => Math.Abs(o.Along - p.Along) < 0.5 && Math.Abs(o.Across - p.Across) < 0.5);
            if (duplicate >= 0)
            {
                throw new ModelEditValidationException(FormattableString.Invariant(
                    $"anchorRods.positions[{i}] is on the same spot as [{duplicate}] ({p.Along:0.#}, {p.Across:0.#})."));
            }

            stated.Add(new BasePlateRodPosition(p.Along, p.Across));
        }

        return stated;
    }

    /// <summary>
    /// Refuses a pattern that does not fit the plate: the outermost rods would sit past the plate edge or
    /// closer than the drilling group's minimum edge distance.
    /// </summary>
    internal static void RequirePatternOnPlate(BasePlateRodPattern rods, double plateLength, double plateWidth)
    {
        // The hole size comes from the planner for this pattern. The minimum edge distance and its
        // explanatory basis are derived from it, so both limits below depend on the rod size.
        double hole = BasePlatePlanner.HoleOf(rods);
        double edgeDistance = BoltEdgeDistance.Minimum(hole);
        string basis = BoltEdgeDistance.Basis(edgeDistance, hole, rods.Size);
        List<(int Row, int Col, double Along, double Across)> rodOffsets = BasePlatePlanner.RodOffsets(rods);

        // The same test runs twice: along the web against plateLength with rows and pitchAlong,
        // then across against plateWidth with columns and pitchAcross. Reach is the largest
        // distance of any rod from the plate centre, including the pattern offset.
        foreach ((double reach, int count, double pitch, double offset, double extent, string parameter, string pitchParameter, string direction) in
                 new (double, int, double, double, double, string, string, string)[]
                 {
                     (rodOffsets.Max(o => Math.Abs(rods.OffsetAlong + o.Along)), rods.Rows, rods.PitchAlong, rods.OffsetAlong, plateLength, "plateLength", "pitchAlong", "along"),
                     (rodOffsets.Max(o => Math.Abs(rods.OffsetAcross + o.Across)), rods.Columns, rods.PitchAcross, rods.OffsetAcross, plateWidth, "plateWidth", "pitchAcross", "across"),
                 })
        {
            // Margin is the distance from the outermost rod centre to the plate edge. For example,
            // a 500 mm plate with a rod 150 mm from its centre gives 250 − 150 = 100 mm.
            double margin = extent / 2 - reach;
            bool placed = rods.Layout == "positions";
            string perDirection = placed
                ? FormattableString.Invariant($"outermost position {reach:0.#} {direction} from the pattern centre")
                : FormattableString.Invariant($"{count} x {pitch:0.#} {direction}, offset {offset:0.#}");
            // A margin of no more than half the hole means the hole touches or crosses the edge.
            // This is reported as "on" the edge at margin 0 or more, or as so many mm "past" it
            // when the margin is negative.
            if (margin <= hole / 2)
            {
                throw new ModelEditValidationException(FormattableString.Invariant(
                    $"The anchor rod pattern ({perDirection}) does not fit on the {extent:0.#} mm {parameter}: its outer rods would be ") +
                    (margin < 0 ? FormattableString.Invariant($"{-margin:0.#} mm past") : "on") + " the plate edge. " +
                    (placed ? "Move the rods or enlarge the plate." : $"Reduce {pitchParameter} or enlarge the plate."));
            }

            // The 0.05 mm tolerance lets a margin that equals the minimum edge distance up to
            // rounding pass.
            if (margin < edgeDistance - 0.05)
            {
                // The plate is centred on this margin's reference, so enlarging it by twice the
                // shortfall moves each edge out by the full shortfall. For example, a 10 mm
                // shortfall asks for 20 mm more plate.
                double shortfallMm = 2 * BoltEdgeDistance.Shortfall(edgeDistance, margin);
                throw new ModelEditValidationException(BoltEdgeDistance.Message(
                    placed
                        ? "The outermost anchor rod of the pattern"
                        : FormattableString.Invariant($"The outermost anchor rod of the pattern ({count} x {pitch:0.#} {direction})"),
                    margin, $"the plate's {direction} edge", basis,
                    placed
                        ? $"make the plate {BoltEdgeDistance.Mm(shortfallMm)} larger ({parameter}) or move the rods"
                        : $"make the plate {BoltEdgeDistance.Mm(shortfallMm)} larger ({parameter}) or reduce {pitchParameter} by {BoltEdgeDistance.Mm(shortfallMm)}"));
            }
        }
    }

    /// <summary>
    /// Checks up to four stiffener entries and returns them as specs. A null list gives an empty
    /// list. Each entry's position, side, sizes, chamfer and offset are checked on their own. A
    /// second pass checks how flangeTip offsets depend on flangeExtension entries, and then the
    /// total plate count is limited.
    /// </summary>
    internal static List<BasePlateStiffenerSpec> ValidateStiffeners(IReadOnlyList<BasePlateStiffenerDto>? stiffeners)
    {
        var validated = new List<BasePlateStiffenerSpec>();
        if (stiffeners is null)
        {
            return validated;
        }

        if (stiffeners.Count > 4)
        {
            throw new ModelEditValidationException($"stiffeners holds {stiffeners.Count} entries; at most 4.");
        }

        int plateCount = 0;
        for (int i = 0; i < stiffeners.Count; i++)
        {
            BasePlateStiffenerDto dto = stiffeners[i] ?? throw new ModelEditValidationException($"stiffeners[{i}] is null.");
            string field = $"stiffeners[{i}]";

            ModelEditValidation.RejectUnknownKeys(dto.UnknownKeys, field, "position, side, thickness, height, width, chamfer, offset");
            string position = ModelEditValidation.ParseEnum(
                dto.Position, BasePlatePlanner.Positions, string.Empty, field + ".position");
            // ParseEnum is given an empty default here, so an empty result means position was
            // omitted. Position is the only required stiffener field.
            if (position.Length == 0)
            {
                throw new ModelEditValidationException(
                    $"{field}.position is required: {string.Join(" or ", BasePlatePlanner.Positions)}.");
            }

            // An omitted side means "both", which counts as two plates.
            string side = ModelEditValidation.ParseEnum(dto.Side, BasePlatePlanner.Sides, "both", field + ".side");

            DetailValidation.RequirePositive(dto.Thickness, field + ".thickness");
            DetailValidation.RequirePositive(dto.Height, field + ".height");
            DetailValidation.RequirePositive(dto.Width, field + ".width");
            if (dto.Thickness > 60 || dto.Height > 2000 ||
                dto.Width > 1000)
            {
                throw new ModelEditValidationException(
                    $"{field}: thickness (max 60), height (max 2000) or width (max 1000) is out of range; check the units are mm.");
            }

            ModelEditValidation.RequireFinite(dto.Chamfer, field + ".chamfer");
            DetailValidation.RequireNonNegative(dto.Chamfer, field + ".chamfer");
            // flangeExtension and flangeTip plates are made at both flange tips, which doubles
            // their plate count below.
            bool trailing = position is "flangeExtension" or "flangeTip";
            if (dto.Chamfer > 0)
            {
                if (!trailing && position != "wing")
                {
                    throw new ModelEditValidationException(field + ".chamfer is only for flangeExtension, flangeTip and wing plates (a gusset is a triangle already).");
                }

                // The chamfer must leave some edge on both legs. For example, width 100 and height
                // 150 allow a chamfer up to just under 99.95.
                if (dto.Chamfer >= Math.Min(dto.Width, dto.Height) - 0.05)
                {
                    throw new ModelEditValidationException(FormattableString.Invariant(
                        $"{field}.chamfer {dto.Chamfer:0.#} must be smaller than the width ({dto.Width:0.#}) and the height ({dto.Height:0.#})."));
                }
            }

            ModelEditValidation.RequireFinite(dto.Offset, field + ".offset");
            DetailValidation.RequireNonNegative(dto.Offset, field + ".offset");
            // A zero offset is allowed on every position. Only a positive offset is restricted to
            // flangeTip.
            if (dto.Offset > 0 && position != "flangeTip")
            {
                throw new ModelEditValidationException(field + ".offset is only for flangeTip plates (the rib's distance from the flange tip).");
            }

            if (dto.Offset > 500)
            {
                throw new ModelEditValidationException($"{field}.offset is at most 500 mm; check the units are mm.");
            }

            // For example, flangeTip with side both counts 2 × 2 = 4, a flangeOutside with side
            // plus counts 1, and flangeExtension with side both counts 4.
            plateCount += (side == "both" ? 2 : 1) * (trailing ? 2 : 1);
            validated.Add(new BasePlateStiffenerSpec(position, side, dto.Thickness, dto.Height, dto.Width, dto.Chamfer, dto.Offset));
        }

        // This runs after all entries are validated, so a flangeExtension listed after the
        // flangeTip it supports still counts.
        for (int i = 0; i < validated.Count; i++)
        {
            BasePlateStiffenerSpec tip = validated[i];
            if (tip.Position != "flangeTip" || tip.Offset <= 0)
            {
                continue;
            }

            // Side "both" is expanded so that each flange needs its own cover. An extension with
            // side "both" covers either one.
            string[] sides = tip.Side == "both" ? ["plus", "minus"] : [tip.Side];
            foreach (string side in sides)
            {
                if (!validated.Any(e => e.Position == "flangeExtension" && (e.Side == "both" || e.Side == side)))
                {
                    throw new ModelEditValidationException(FormattableString.Invariant(
                        $"stiffeners[{i}].offset {tip.Offset:0.#} puts the flangeTip rib on a flangeExtension plate, but no flangeExtension covers the {side} flange; ") +
                        "add one, or leave offset out to stand the rib against the flange tip itself.");
                }
            }
        }

        // The total is checked last, so errors in individual entries are reported first. For
        // example, flangeTip both (4) plus flangeExtension both (4) reach exactly 8, and adding
        // one more single plate gives 9, which is refused.
        if (plateCount > 8)
        {
            throw new ModelEditValidationException(
                $"stiffeners would make {plateCount} plates (side both counts two, flangeExtension and flangeTip two more for the two tips); at most 8.");
        }

        return validated;
    }

    // The rod standard is resolved from the project standards before the build; its note is added to the checks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private BasePlateConnectionResultDto Execute(
        BasePlateConnectionSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage)
    {
        // Everything runs inside the model service's Execute, which passes in the model. The
        // standard is therefore resolved against the same model that is built.
        return this.modelService.Execute(ToolName, model =>
        {
            ResolvedBoltStandard resolved = ProjectStandardsOperations.ResolveBoltStandard(
                model, this.librarySettings, spec.Rods.Standard, "anchorRods.standard");
            // Only the rods' Standard changes. The rest of the validated spec passes through
            // unchanged.
            BasePlateConnectionSpec resolvedSpec = spec with { Rods = spec.Rods with { Standard = resolved.Value } };

            BasePlateConnectionResultDto result = BasePlateConnectionOperations.Build(
                model, resolvedSpec, dryRun, confirm, commit, commitMessage, this.logger);

            // The resolver's note names the parameter "boltStandard". Renaming it to
            // "anchorRods.standard" points the user at this tool's own field.
            string? standardNote = resolved.Note?.Replace("boltStandard", "anchorRods.standard");
            return standardNote == null
                ? result
                : result with { Checks = ProjectStandardsOperations.WithNote(result.Checks, standardNote) };
        });
    }
}
