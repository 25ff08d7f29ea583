/*
 * Exposes one MCP tool that checks the arguments for a gusset joint (one brace, several braces
 * sharing a gusset, or an X crossing of brace halves) and then plans or builds it in the Tekla
 * model. The public method nests its work inside a confirmation question, a bolt-standard
 * question, an output runner and a sketch step. Inside, ValidateAll turns the raw arguments into a
 * GussetConnectionSpec, and Execute runs in the model service. Execute resolves the knife-plate
 * bolt size and standard from the project standards before handing the spec to one of three
 * builders. The static validators need no model, so they can be exercised without Tekla.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Gusset connections built from basic parts: <c>obdedor_build_gusset_connection</c> (one brace, a shared
/// gusset for several braces at a node, or the X crossing of braces).
/// </summary>
[McpServerToolType]
public sealed partial class GussetConnectionTools
{
    /// <summary>
    /// Services injected once through the constructor: the model service and library settings are
    /// used by Execute, questions by the wrappers and the confirm check, and features and sketches
    /// only by SketchResult.
    /// </summary>
    private readonly TeklaModelService modelService;
    private readonly ConnectionLibrarySettings librarySettings;
    private readonly ClientFeatures features;
    private readonly SketchStore sketches;
    private readonly UserQuestions questions;
    private readonly ILogger<GussetConnectionTools> logger;

    /// <summary>The tool name.</summary>
    public const string ToolName = "obdedor_build_gusset_connection";

    /// <summary>Creates the tool.</summary>
    public GussetConnectionTools(TeklaModelService modelService, ConnectionLibrarySettings librarySettings, ClientFeatures features, SketchStore sketches, UserQuestions questions, ILogger<GussetConnectionTools> logger)
    {
        // Only stores the services; nothing touches the model until a tool call runs.
        this.modelService = modelService;
        this.librarySettings = librarySettings;
        this.features = features;
        this.sketches = sketches;
        this.questions = questions;
        this.logger = logger;
    }

    /// <summary>Builds a gusset connection for a brace, a shared gusset for several braces, or an X crossing of braces.</summary>
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), ToolSearchTerms("gusset plate connection, bracing connection, vertical bracing gusset, roof bracing gusset, slotted tube brace, CHS brace slotted over a gusset, RHS or SHS brace welded to a gusset plate, hollow section brace to beam flange, brace to column flange gusset, diagonal brace connection, build the gusset from basic parts without a Tekla component, wall bracing gusset on the column web, gusset between the column flanges, bolted knife plate in the brace end, brace bolted to a gusset plate, slotted SHS brace with a knife plate, X bracing in the wall plane, shared gusset for two braces at one node, V or K bracing gusset, chevron gusset under a beam, X crossing of SHS braces, crossing of split brace halves with lap plates, hollow brace crossing detail, knife plate gusset for an HEA brace, I or H section brace bolted between two gusset plates, HEA160 brace knife plate in slotted flanges, double gusset plates sandwiching a knife plate, M27 bolts in three rows through gusset knife plate gusset")]
    [Description("Builds a GUSSET connection for a HOLLOW-SECTION brace (CHS, RHS, SHS) or an I/H brace from basic parts (plates, a fitting, a slot cut, welds, bolts; no Tekla component): a gusset shop-welded to an I/H PRIMARY (beam or column) in the plane through both axes, on a FLANGE face when the brace lies in the plane of the primary web, or on the WEB when it lies square to the web (primaryFace=auto picks). The brace end is fitted square and slotted over the gusset and fillet welded (default), or, with knifePlate, slotted for a shop-welded knife plate site-bolted to the gusset on the brace axis. An I/H brace needs knifePlate (in its slotted flanges, bolted between TWO gussets). Work point = brace axis x primary axis; gussetEdge clips the gusset that far from it (default: clear of plates and members at the node). braces: one gusset shared by 2 to 4 braces at one node. crossing: the X crossing of RHS/SHS braces (primary = the continuous brace). A brace in neither plane or off the axis (maxEccentricity), bolts too near an edge, a brace end cutting into the primary and an existing plate or bolt group (allowExisting) are refused. ALWAYS dryRun (the default) first and show the user the work point, outline and bolts. Building needs dryRun=false and confirm=true (or the user yes); any failure deletes what the call created. Every rule, default and refusal: tekla://knowledge/connection-builders.")]
    public CallToolResult BuildGussetConnection(
        [Description("Gusset plate thickness, mm (I/H brace: each of two).")] double gussetThickness,
        [Description("GUID/ID of the I/H primary the gusset is welded to. Give together with brace, or omit both to use the selection.")] string? primary = null,
        [Description("GUID/ID of the brace (its end is at the joint).")] string? brace = null,
        [Description("Instead of brace: 2 to 4 hollow braces (GUID/ID) at one node, one face and plane, for ONE shared gusset; with crossing, 1 to 4 halves.")] string[]? braces = null,
        [Description("X crossing of RHS/SHS braces in one plane: primary = the continuous brace, brace or braces = its halves; each half fitted gap from its side and joined by 2 lap plates (gussetThickness) on the flush faces: {gap (10), lapLength (half width), edgeInset (10)}; {} = defaults.")] GussetCrossingDto? crossing = null,
        [Description("auto (default: flange when the brace lies in the plane of the web, else web), flange or web.")] string? primaryFace = null,
        [Description("The square gusset edge, mm from the work point along the primary axis. Default: past the plates and members already there.")] double? gussetEdge = null,
        [Description("Bolt the brace through a knife plate instead of a slot: {thickness?, insertion?, boltSize? (16), boltStandard?, boltCount (2), pitch (60), firstBolt?, endDistance (35), gussetEndDistance (30), braceGap (20), type (site), boltOptions?; I/H: rows (1), gauge (60), width?, clipCorner, secondBase?}; {} = all defaults.")] GussetKnifePlateDto? knifePlate = null,
        [Description("Minimum length of the gusset base on the welded face, mm, centred on the work point.")] double? baseLength = null,
        [Description("How far the gusset sides run outside the brace, mm. Default 30 (slot), 10 (knife plate), 0 (I/H brace).")] double? braceEdgeOffset = null,
        [Description("Slot only: the square-cut brace end, its distance from the welded face (web: the web, or the flange tips) along the brace axis, mm.")] double braceEndFromFace = 50,
        [Description("Clearance kept at the cut brace end from the primary, mm (warning below it; slot: the gusset side turns square this far before the end).")] double braceEndClearance = 20,
        [Description("How far the slot cutter runs past the brace outer surfaces and before its cut end, mm.")] double beyondSlot = 20,
        [Description("Slot only: slot length from the cut brace end, mm. Default: 2 x the larger outside size of the brace, rounded up to 10.")] double? slotLength = null,
        [Description("Slot width minus the slotted plate thickness, mm. Default 2.")] double slotClearance = 2,
        [Description("How much longer the slot is than the plate penetration into the brace, mm. Default 10.")] double slotEndClearance = 10,
        [Description("Fillet weld size, mm, for the gusset-to-primary weld and the brace welds. Default 5.")] double weldSize = 5,
        [Description("Slot only: shop-weld the brace to the gusset (it then joins the primary assembly). Default false: site weld.")] bool braceWeldShop = false,
        [Description("Gusset, knife plate and lap plate material. Default: the primary material.")] string? plateMaterial = null,
        [Description("Build even over an existing plate or bolt group.")] bool allowExisting = false,
        [Description("How far, mm, the gusset mid-plane may lie off the primary axis. Default 50.")] double maxEccentricity = 50,
        [Description("Only report what would be created.")] bool dryRun = true,
        [Description("dryRun only: temporary graphics of the plan (obdedor_visualize_objects action=clear).")] bool preview = false,
        [Description("dryRun only: a PNG sketch of the plan.")] bool sketch = false,
        [Description("Commit at the end (one undo step).")] bool commit = false,
        [Description("Required when dryRun=false (members are fitted, parts created) unless the client can ask.")] bool confirm = false,
        [Description("Commit message (with commit=true).")] string? commitMessage = null)
    {
        // The innermost lambda validates and executes. Its GussetConnectionResultDto goes through
        // SketchResult, which turns it into the CallToolResult that the two question wrappers
        // return. The bolt-standard wrapper is given the knife plate's bolt size, which is null
        // without a knife plate.
        return ConfirmQuestion.Run(questions, logger, ToolName, () =>
            BoltStandardQuestion.Run(questions, logger, ToolName, knifePlate?.BoltSize, () =>
                SketchResult(OutputToolRunner.Run(
                    logger, ToolName, () =>
                {
                    // A sketch is only drawn for a dry run, so asking for one on a real build is
                    // refused before validation or any model work.
                    if (sketch && !dryRun)
                    {
                        // Before anything heavy (bolt-standard details) - the check is cheap.
                        throw new ModelEditValidationException("sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
                    }

                    // All argument checks run before the confirm check, so bad input is reported
                    // even on a call that would be refused for lack of confirm. Preview is passed
                    // only as dryRun && preview, so it has no effect on a real build.
                    GussetConnectionSpec spec = ValidateAll(primary, brace, gussetThickness, baseLength, braceEdgeOffset, braceEndFromFace, braceEndClearance, beyondSlot, slotLength, slotClearance, slotEndClearance, weldSize, braceWeldShop, plateMaterial, allowExisting, maxEccentricity, dryRun && preview, primaryFace, gussetEdge, knifePlate, braces, crossing);
                    // The refusal applies only when the client cannot be asked. When
                    // questions.CanAsk is true, the call goes on and confirm is still handed to
                    // Execute.
                    if (!dryRun && !confirm && !questions.CanAsk)
                    {
                        // The message depends on the kind of joint: a crossing changes the halves
                        // and adds lap plates, while the other cases slot the brace and add a
                        // gusset.
                        throw new ModelEditValidationException(spec.Crossing == null
                            ? "Refused: dryRun=false needs confirm=true - the brace is fitted and slotted (changed) and a gusset, welds and (knife plate) bolts are created. Run with dryRun=true first and check the work point, the gusset outline and the brace end with the user."
                            : "Refused: dryRun=false needs confirm=true - each half is fitted (changed) and lap plates and welds are created. Run with dryRun=true first and check the fitted ends and the lap plates with the user.");
                    }

                    // The sketch flag is set on a copy of the spec and is only true in a dry run.
                    // A missing commit message falls back to a fixed text.
                    return Execute(spec with { Sketch = dryRun && sketch }, dryRun, confirm, commit, commitMessage ?? "MCP: build gusset connection");
                }))));
    }

    /// <summary>
    /// ConnectionSketchResults.Build is given two callbacks that copy the result: one appends a
    /// note to Checks and sets the sketch legend, the other appends a warning.
    /// </summary>
    private CallToolResult SketchResult(GussetConnectionResultDto result)
    {
        return ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput, (r, note, legend) =>
        {
            // with-expression copy: the given result stays unchanged.
            GussetConnectionResultDto copy = r with { Checks = [.. r.Checks, note], SketchLegend = legend };
            return copy;
        }, (r, warning) =>
        {
            GussetConnectionResultDto copy = r with { Warnings = [.. r.Warnings, warning] };   // see the note above
            return copy;
        }, ToolName, features, sketches, logger);
    }

    /// <summary>Validates the text parameters into a <see cref="GussetConnectionSpec"/> (testable without Tekla).</summary>
    internal static GussetConnectionSpec Validate(
        string? primary, string? brace, double gussetThickness,
        double? baseLength, double? braceEdgeOffset, double braceEndFromFace, double braceEndClearance,
        double beyondSlot, double? slotLength, double slotClearance, double slotEndClearance,
        double weldSize, bool braceWeldShop, string? plateMaterial, bool allowExisting,
        double maxEccentricity, bool preview, string? primaryFace, double? gussetEdge,
        GussetKnifePlateDto? knifePlate)
    {
        // Passes null for braces and crossing, so this form only produces a single-brace spec.
        return ValidateAll(primary, brace, gussetThickness, baseLength, braceEdgeOffset, braceEndFromFace, braceEndClearance, beyondSlot, slotLength, slotClearance, slotEndClearance, weldSize, braceWeldShop, plateMaterial, allowExisting, maxEccentricity, preview, primaryFace, gussetEdge, knifePlate, null, null);
    }

    /// <summary>Validates the text parameters, including <c>braces</c> and <c>crossing</c>, into a <see cref="GussetConnectionSpec"/> (testable without Tekla).</summary>
    internal static GussetConnectionSpec ValidateAll(
        string? primary, string? brace, double gussetThickness,
        double? baseLength, double? braceEdgeOffset, double braceEndFromFace, double braceEndClearance,
        double beyondSlot, double? slotLength, double slotClearance, double slotEndClearance,
        double weldSize, bool braceWeldShop, string? plateMaterial, bool allowExisting,
        double maxEccentricity, bool preview, string? primaryFace, double? gussetEdge,
        GussetKnifePlateDto? knifePlate,
        IReadOnlyList<string>? braces, GussetCrossingDto? crossing)
    {
        // Stays null unless braces is given. Execute takes the shared-gusset path only when Braces
        // is non-null and no crossing is set.
        List<string>? sharedBraces = null;
        if (braces is not null)
        {
            // brace and braces are alternatives; giving both is refused.
            if (brace is not null)
            {
                throw new ModelEditValidationException("Give brace or braces, not both.");
            }

            // The braces list never falls back to the selection: the primary must be named as
            // well.
            if (primary is null)
            {
                throw new ModelEditValidationException("braces needs primary too (the member the gusset is welded to, or the continuous brace of a crossing).");
            }

            // Blank entries are dropped and the rest trimmed before the case-insensitive duplicate
            // test, so ["a1", " A1"] is refused.
            var given = braces.Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).ToList();
            if (given.Distinct(StringComparer.OrdinalIgnoreCase).Count() != given.Count)
            {
                throw new ModelEditValidationException("Each brace is given once in braces, and the primary is not one of them.");
            }

            // The raw array and 4 are handed to NormalizeGuids. The count and duplicate checks
            // that follow apply to its output.
            sharedBraces = ModelEditValidation.NormalizeGuids(braces, 4);
            // At least two braces are needed for a shared gusset, but one half is enough with a
            // crossing. For example, one entry without crossing gives "braces takes 2 to 4 ... (1
            // given)".
            if (sharedBraces.Count < (crossing is null ? 2 : 1))
            {
                throw new ModelEditValidationException(crossing is null
                    ? $"braces takes 2 to 4 braces for one shared gusset ({sharedBraces.Count} given); for one brace pass brace."
                    : "braces is empty: give the halves of the crossing.");
            }

            // Repeats the duplicate test on the normalized IDs and also refuses the primary listed
            // among its own braces (case-insensitive).
            if (sharedBraces.Distinct(StringComparer.OrdinalIgnoreCase).Count() != sharedBraces.Count || sharedBraces.Contains(primary, StringComparer.OrdinalIgnoreCase))
            {
                throw new ModelEditValidationException("Each brace is given once in braces, and the primary is not one of them.");
            }

            // The first brace fills brace, so the pairing check below passes and braceGuid is set.
            // The whole list still goes into the spec as Braces.
            brace = sharedBraces[0];
        }

        // Exactly one of primary and brace given is refused. Neither given means the builder works
        // from the two members selected in Tekla.
        if ((primary is null) != (brace is null))
        {
            throw new ModelEditValidationException("Give both primary and brace (or braces), or omit both to use the two members selected in Tekla.");
        }

        // Each ID goes through the same normalization as the braces list. Null stays null, which
        // tells the builder to read the selection.
        string? primaryGuid = primary is null ? null : ModelEditValidation.NormalizeGuids([primary], 1)[0];
        string? braceGuid = brace is null ? null : ModelEditValidation.NormalizeGuids([brace], 1)[0];
        // Crossing rules are checked before the numeric ones, so gusset-only options given with a
        // crossing fail here first. The result, named spec, is the crossing spec (null without a
        // crossing).
        var spec = ValidateCrossing(crossing, primary, knifePlate, slotLength, braceWeldShop, gussetEdge, baseLength, primaryFace, weldSize);

        // Only gussetThickness has to be positive. Most other sizes may be zero, but weldSize must
        // also be positive.
        DetailValidation.RequirePositive(gussetThickness, nameof(gussetThickness));

        // Example: with no braceEdgeOffset given, a slotted brace gets 30 and a knife plate 10.
        double edgeOffset = braceEdgeOffset ?? (knifePlate is null ? 30d : 10d);   // a knife plate's holes need its edge margin
        DetailValidation.RequireNonNegative(edgeOffset, nameof(braceEdgeOffset));
        DetailValidation.RequireNonNegative(braceEndFromFace, nameof(braceEndFromFace));
        DetailValidation.RequireNonNegative(braceEndClearance, nameof(braceEndClearance));
        DetailValidation.RequireNonNegative(beyondSlot, nameof(beyondSlot));
        DetailValidation.RequireNonNegative(slotClearance, nameof(slotClearance));
        DetailValidation.RequireNonNegative(slotEndClearance, nameof(slotEndClearance));
        DetailValidation.RequirePositive(weldSize, nameof(weldSize));
        DetailValidation.RequireNonNegative(maxEccentricity, nameof(maxEccentricity));
        // baseLength is optional. When given, it must be positive.
        if (baseLength.HasValue)
        {
            double length = baseLength.Value;
            DetailValidation.RequirePositive(length, nameof(baseLength));
        }

        // gussetEdge may be negative (the other side of the work point along the primary axis),
        // but it must be finite and within 2000. For example, -2500 is refused.
        if (gussetEdge.HasValue)
        {
            double edge = gussetEdge.Value;
            ModelEditValidation.RequireFinite(edge, nameof(gussetEdge));

            if (Math.Abs(edge) > 2000)
            {
                throw new ModelEditValidationException("gussetEdge is at most 2000 mm either way from the work point; check the units are mm.");
            }
        }

        // slotLength is optional and only meaningful for a slotted brace. With a knife plate the
        // slot length comes from the knife plate's insertion instead.
        if (slotLength.HasValue)
        {
            double length = slotLength.Value;

            if (knifePlate is not null)
            {
                throw new ModelEditValidationException("slotLength applies to a slotted brace only; with knifePlate the slot is knifePlate.insertion + slotEndClearance.");
            }

            DetailValidation.RequirePositive(length, nameof(slotLength));

            // The gusset penetration is slotLength minus slotEndClearance. With the defaults,
            // slotLength 10 against slotEndClearance 10 leaves 0 and is refused, while 100 leaves
            // 90.
            if (length <= slotEndClearance)
            {
                throw new ModelEditValidationException(FormattableString.Invariant($"slotLength ({length}) must be longer than slotEndClearance ({slotEndClearance}): the gusset enters the slot by the difference."));
            }
        }

        // Upper bounds that catch values not given in mm. The nullable patterns (baseLength is >
        // 5000) are false for null, so an unset baseLength or slotLength passes.
        if (gussetThickness > 100 || weldSize > 30 || slotClearance > 20 || edgeOffset > 500 || braceEndFromFace > 2000 || braceEndClearance > 500 || beyondSlot > 500 || slotEndClearance > 500 || maxEccentricity > 500 || baseLength is > 5000 || slotLength is > 3000)
        {
            throw new ModelEditValidationException("Out of range for a gusset (gussetThickness max 100, weldSize 30, slotClearance 20, braceEdgeOffset/braceEndClearance/beyondSlot/slotEndClearance/maxEccentricity 500, braceEndFromFace 2000, baseLength 5000, slotLength 3000); check the units are mm.");
        }

        // A fillet leg may not exceed the gusset it welds. For example, weldSize 12 on a 10 mm
        // gusset is refused, and weldSize 10 on 10 passes.
        if (weldSize > gussetThickness)
        {
            throw new ModelEditValidationException(FormattableString.Invariant($"weldSize ({weldSize}) is larger than the gusset ({gussetThickness}); check the numbers."));
        }

        // The face is trimmed and lower-cased before parsing, so " Flange " is read as flange.
        // "auto" is passed as the default for a missing value.
        string face = ModelEditValidation.ParseEnum(primaryFace?.Trim().ToLowerInvariant(), ["auto", "flange", "web"], "auto", nameof(primaryFace));
        // Welding a knife-plate brace in the shop does not apply, since the brace is bolted. With
        // a crossing this combination was already refused inside ValidateCrossing.
        if (knifePlate is not null && braceWeldShop)
        {
            throw new ModelEditValidationException("braceWeldShop applies to a slotted brace only: with knifePlate the brace is bolted to the gusset (the knife plate is shop-welded to the brace).");
        }

        // The knife plate is validated while the spec is built, so its errors come after every
        // gusset check. EdgeOffsetDefault records whether braceEdgeOffset was left out, so later
        // code can tell a defaulted offset from a given one.
        return new GussetConnectionSpec(
            primaryGuid,
            braceGuid,
            gussetThickness,
            baseLength,
            edgeOffset,
            braceEndFromFace,
            braceEndClearance,
            beyondSlot,
            slotLength,
            slotClearance,
            slotEndClearance,
            weldSize,
            braceWeldShop,
            ModelEditValidation.OptionalText(plateMaterial),
            allowExisting,
            maxEccentricity,
            preview,
            Face: face,
            GussetEdge: gussetEdge,
            KnifePlate: ValidateKnifePlate(knifePlate, gussetThickness, weldSize),
            Braces: sharedBraces,
            Crossing: spec,
            EdgeOffsetDefault: !braceEdgeOffset.HasValue);
    }

    /// <summary>
    /// Validates the <c>knifePlate</c> parameter into a <see cref="GussetKnifePlateSpec"/>; null when none is
    /// given. Its thickness defaults to the gusset's; a bolt size of 0 is filled in later from the project
    /// standards.
    /// </summary>
    internal static GussetKnifePlateSpec? ValidateKnifePlate(GussetKnifePlateDto? knifePlate, double gussetThickness, double weldSize)
    {
        // No knife plate means a slotted brace, and the spec's KnifePlate stays null.
        if (knifePlate is null)
        {
            return null;
        }

        // Unknown keys in the knifePlate object are refused with the list of accepted names, so a
        // misspelt key is not silently ignored.
        ModelEditValidation.RejectUnknownKeys(knifePlate.UnknownKeys, "knifePlate", "thickness, insertion, boltSize, boltStandard, boltCount, pitch, firstBolt, endDistance, gussetEndDistance, braceGap, type, boltOptions, rows, gauge, width, clipCorner, secondBase");
        // The knife plate is as thick as the gusset unless a thickness is given.
        double thickness = knifePlate.Thickness ?? gussetThickness;
        DetailValidation.RequirePositive(thickness, "knifePlate.thickness");
        DetailValidation.RequirePositive(knifePlate.Pitch, "knifePlate.pitch");
        DetailValidation.RequirePositive(knifePlate.EndDistance, "knifePlate.endDistance");
        DetailValidation.RequirePositive(knifePlate.GussetEndDistance, "knifePlate.gussetEndDistance");
        DetailValidation.RequireNonNegative(knifePlate.BraceGap, "knifePlate.braceGap");
        // These four values are optional. Each is checked only when present and must then be
        // positive.
        foreach (var (value, name) in new[] { (knifePlate.Insertion, "knifePlate.insertion"), (knifePlate.BoltSize, "knifePlate.boltSize"), (knifePlate.Width, "knifePlate.width"), (knifePlate.Gauge, "knifePlate.gauge") })
        {
            if (value is { } v)
            {
                DetailValidation.RequirePositive(v, name);
            }
        }

        // firstBolt may be zero or negative; it only has to be finite.
        if (knifePlate.FirstBolt is { } firstBolt)
        {
            ModelEditValidation.RequireFinite(firstBolt, "knifePlate.firstBolt");
        }

        // A null Rows fails neither pattern and becomes 1 below. Twenty-one bolts or eleven rows
        // are refused.
        if (knifePlate.BoltCount is < 1 or > 20 || knifePlate.Rows is < 1 or > 10)
        {
            throw new ModelEditValidationException("knifePlate.boltCount is 1 to 20 and knifePlate.rows 1 to 10.");
        }

        // A null BoltSize fails the > 64 test, so it passes here and becomes 0 below.
        if (thickness > 100 || knifePlate.BoltSize > 64)
        {
            throw new ModelEditValidationException("knifePlate.thickness is at most 100 mm and knifePlate.boltSize 64 (the diameter, 24 for M24); check the units are mm.");
        }

        // The knife plate is welded to the brace: a fillet leg larger than the plate is refused, as for the gusset.
        if (weldSize > thickness)
        {
            throw new ModelEditValidationException(FormattableString.Invariant($"weldSize ({weldSize}) is larger than the knife plate ({thickness}); check the numbers."));
        }

        // A missing bolt type defaults to "site" and must be one of DetailValidation.BoltTypes.
        var type = ModelEditValidation.ParseEnum(knifePlate.Type, DetailValidation.BoltTypes, "site", "knifePlate.type");
        // BoltSize 0 marks a size that was not given, and Execute fills it from the project
        // standards. Rows default to 1 and gauge to 60. Bolt options are checked only when
        // present.
        return new GussetKnifePlateSpec(thickness, knifePlate.BoltCount, knifePlate.Pitch, knifePlate.BoltSize ?? 0,
            ModelEditValidation.OptionalText(knifePlate.BoltStandard), type, knifePlate.Rows ?? 1, knifePlate.Gauge ?? 60,
            knifePlate.BoltOptions is null ? null : BoltSettings.Validate(knifePlate.BoltOptions, "knifePlate.boltOptions"),
            knifePlate.Insertion, knifePlate.FirstBolt, knifePlate.EndDistance, knifePlate.GussetEndDistance, knifePlate.BraceGap, knifePlate.Width);
    }

    /// <summary>Validates the <c>crossing</c> parameter into a <see cref="GussetCrossingSpec"/>; null when no crossing is given.</summary>
    internal static GussetCrossingSpec? ValidateCrossing(
        GussetCrossingDto? crossing, string? primary, GussetKnifePlateDto? knifePlate, double? slotLength,
        bool braceWeldShop, double? gussetEdge, double? baseLength, string? primaryFace, double weldSize)
    {
        // No crossing object means a gusset joint, and the spec's Crossing stays null.
        if (crossing is null)
        {
            return null;
        }

        // Only gap, lapLength and edgeInset are accepted inside crossing.
        ModelEditValidation.RejectUnknownKeys(crossing.UnknownKeys, "crossing", "gap, lapLength, edgeInset");
        // The primary is the continuous brace, and the selection cannot say which member that is,
        // so it must be named.
        if (primary is null)
        {
            throw new ModelEditValidationException("crossing needs primary (the continuous brace) and brace or braces (its halves): the selection cannot tell which brace runs through.");
        }

        // Every gusset-only option that is present is collected, so one error names them all. For
        // example, knifePlate plus gussetEdge gives "knifePlate, gussetEdge apply to a gusset...".
        var gussetOnly = new List<string>();
        if (knifePlate is not null)
        {
            gussetOnly.Add("knifePlate");
        }

        if (slotLength.HasValue)
        {
            gussetOnly.Add("slotLength");
        }

        if (braceWeldShop)
        {
            gussetOnly.Add("braceWeldShop");
        }

        if (gussetEdge.HasValue)
        {
            gussetOnly.Add("gussetEdge");
        }

        if (baseLength.HasValue)
        {
            gussetOnly.Add("baseLength");
        }

        // A blank primaryFace, or "auto" in any case with spaces around it, is allowed with a
        // crossing; flange or web are not.
        if (!string.IsNullOrWhiteSpace(primaryFace) && !string.Equals(primaryFace!.Trim(), "auto", StringComparison.OrdinalIgnoreCase))
        {
            gussetOnly.Add("primaryFace");
        }

        if (gussetOnly.Count > 0)
        {
            throw new ModelEditValidationException(string.Join(", ", gussetOnly) + " apply to a gusset, not to a crossing (lap plates); leave them out.");
        }

        // Gap and edge inset may be zero but not negative, and they are capped at 200 and 100 mm.
        DetailValidation.RequireNonNegative(crossing.Gap, "crossing.gap");
        DetailValidation.RequireNonNegative(crossing.EdgeInset, "crossing.edgeInset");
        if (crossing.Gap > 200 || crossing.EdgeInset > 100)
        {
            throw new ModelEditValidationException("crossing.gap is at most 200 mm and crossing.edgeInset 100; check the units are mm.");
        }

        // A missing lapLength passes through to the spec as null.
        if (crossing.LapLength.HasValue)
        {
            double lapLength = crossing.LapLength.Value;
            DetailValidation.RequirePositive(lapLength, "crossing.lapLength");
            if (lapLength > 2000)
            {
                throw new ModelEditValidationException("crossing.lapLength is at most 2000 mm; check the units are mm.");
            }

            // The lap must carry the weld on the half: at least 30 mm or four weld legs. For
            // example, weldSize 5 needs 30, and weldSize 10 needs 40, so a lapLength of 35 is
            // refused.
            double minimum = Math.Max(30, 4 * weldSize);
            if (lapLength < minimum)
            {
                throw new ModelEditValidationException(FormattableString.Invariant($"crossing.lapLength {lapLength} is too short for the weld on the half (at least {minimum} mm)."));
            }
        }

        return new GussetCrossingSpec(crossing.Gap, crossing.LapLength, crossing.EdgeInset);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GussetConnectionResultDto Execute(GussetConnectionSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage)
    {
        // All model work, including reading the project standards, runs inside
        // modelService.Execute. Notes gathered here are placed ahead of the builder's own checks.
        return modelService.Execute(ToolName, (Model model) =>
        {
            var notes = new List<string>();
            ResolvedBoltStandard? fromStandards = null;

            // For a knife plate, the bolt size, bolt standard, catalog size and bolt tolerance are
            // settled before any builder runs, and the spec is then rebuilt with them.
            if (spec.KnifePlate is { } kp)
            {
                // A size of 0 or less is the "not given" mark set by ValidateKnifePlate.
                if (kp.BoltSize <= 0)
                {
                    // No size given: the project standards' bolt size, else 16.
                    ProjectStandardsDto? standards = ProjectStandardsOperations.LoadFor(model, librarySettings);
                    // For example, with no standards file or a standards bolt size of 0, the size
                    // becomes 16 and the note says it is the default.
                    double boltSize = standards?.BoltSize is > 0 ? standards.BoltSize!.Value : 16;

                    kp = kp with { BoltSize = boltSize };
                    notes.Add(standards?.BoltSize is > 0
                        ? Invariant($"knifePlate.boltSize {boltSize:0.#} taken from the project standards' boltSize")
                        : Invariant($"knifePlate.boltSize {boltSize:0.#} (the default: none given, none in the project standards)"));
                }

                // A missing bolt standard is rethrown with the bolt size attached, so the handler
                // of the exception knows which size was asked for.
                try
                {
                    fromStandards = ProjectStandardsOperations.ResolveBoltStandard(model, librarySettings, kp.BoltStandard, "knifePlate.boltStandard");
                }
                catch (BoltStandardMissingException ex)
                {
                    ex.Size = kp.BoltSize;
                    throw;
                }

                // Fail before anything is drawn when the bolt standard lacks the size.
                BoltCatalogCheck.Require(fromStandards.Value, kp.BoltSize, "knifePlate.boltStandard");

                // The project standards' bolt tolerance fills in the bolt options.
                BoltOptionsDto? fromStandardsOptions = ProjectStandardsOperations.WithBoltTolerance(model, librarySettings, kp.BoltOptions, notes, "knifePlate.boltOptions.tolerance");
                // The rebuilt spec carries the filled-in bolt size, the resolved standard and the
                // bolt options with the tolerance added.
                spec = spec with { KnifePlate = kp with { BoltStandard = fromStandards.Value, BoltOptions = fromStandardsOptions } };
            }

            // A crossing is checked first, so a crossing given with braces goes to BuildCrossing.
            // Next come shared gussets, then the single brace.
            GussetConnectionResultDto result = spec.Crossing is not null
                ? GussetConnectionOperations.BuildCrossing(model, spec, dryRun, confirm, commit, commitMessage, logger)
                : spec.Braces is not null
                    ? GussetConnectionOperations.BuildShared(model, spec, dryRun, confirm, commit, commitMessage, logger)
                    : GussetConnectionOperations.Build(model, spec, dryRun, confirm, commit, commitMessage, logger);
            // The bolt standard's note goes first, ahead of the bolt-size and tolerance notes.
            if (fromStandards?.Note is { } titleNote)
            {
                notes.Insert(0, titleNote);
            }

            // A result with no notes is returned unchanged. Otherwise a copy lists the notes
            // before the builder's checks.
            return notes.Count == 0
                ? result
                : result with { Checks = [.. notes, .. result.Checks] };
        });
    }

    /// <summary>Invariant-culture string interpolation.</summary>
    private static string Invariant(FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
