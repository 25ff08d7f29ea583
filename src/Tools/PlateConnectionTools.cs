/*
 * Builds a steel joint between two members in the Tekla model in one of two ways: from a described
 * set of plates, bolt groups, welds and an end fitting, or as purlin angle cleats when the cleat
 * field is given. The tool method checks the arguments, picks the cleat path or the plate path,
 * and hands the validated spec to a model-service callback. In that callback, missing bolt
 * standards, weld sizes and bolt tolerances are filled from the project standards before the build
 * runs. Notes on each filled value are put ahead of the build's own Checks. Run turns any failure
 * into an McpException, and SketchResult adds the optional sketch to the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

[McpServerToolType]
public sealed class PlateConnectionTools
{
    private readonly TeklaModelService _modelService;
    private readonly ConnectionLibrarySettings _librarySettings;
    /// <summary>
    /// The client features and the sketch store are used only by SketchResult.
    /// </summary>
    private readonly ClientFeatures _features;
    private readonly SketchStore _sketches;
    /// <summary>
    /// Its CanAsk decides whether a non-dry run may go ahead without confirm=true.
    /// </summary>
    private readonly UserQuestions _questions;
    private readonly ILogger<PlateConnectionTools> _logger;

    public PlateConnectionTools(TeklaModelService modelService, ConnectionLibrarySettings librarySettings, ClientFeatures features, SketchStore sketches, UserQuestions questions, ILogger<PlateConnectionTools> logger)
    {
        _modelService = modelService;
        _librarySettings = librarySettings;
        _features = features;
        _sketches = sketches;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// The work is nested from the inside out. Run validates and builds, SketchResult turns the
    /// result DTO into the tool result, and BoltStandardQuestion.Run and then ConfirmQuestion.Run
    /// wrap that. Because Run is innermost, a failure inside the body reaches the outer wrappers
    /// already as an McpException prefixed with the tool name.
    /// </summary>
    [ToolSearchTerms(
        "build any plate connection from a drawing, stacked plates, packing plate, fin plate, side plate and end plate, connection plates bolted and welded from basic parts, custom connection with several plates, plates on member faces, angle cleat for a purlin on a rafter, purlin cleat L50x5 bolted to the purlin web and welded to the rafter flange")]
    [McpServerTool(Name = "obdedor_build_plate_connection", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Builds a connection of two I-section members (RHS/SHS as four walls, channels as an I) from plates, bolt groups, welds and a fitting you describe in DRAWING TERMS (no Tekla component). Prefer obdedor_build_end_plate_connection (column flange) or obdedor_build_beam_to_beam_connection (beam side) when they fit. SECONDARY = the member whose end is at the joint; PRIMARY = the one it frames into, square to it. JOINT FRAME (mm): out = from the primary's face towards the secondary; up = the secondary's up; across = right, looking from the secondary at the primary; origin on the primary's face at the TOP of the secondary, on its web. anchor.face: primary.face, primary.web, primary.webFar, secondary.end, secondary.webRight/.webLeft, primary. or secondary.topFlange/.bottomFlange + .top/.bottom, or ANOTHER PLATE'S NAME (its outer face). SIZES: width x height on faces square to the secondary, length x height on a secondary web, length x width on a flange. ALWAYS dryRun=true first and show the user each plate and the bolt rows. Purlin on a rafter: cleat. Building needs dryRun=false and confirm=true (or the user's yes); any failure deletes what the call created. Details and an example: tekla://knowledge/connection-builders.")]
    public CallToolResult BuildPlateConnection(
        [Description("The plates, 1-20, each {name, anchor: {face, offset?}, thickness, width?, height?, length?, top?, topFrom?, across?, start?, startFrom?, side?: out|in, outline?: [{u, v}], material?, partName?}. A plate anchored to another plate needs that plate in the list. Unknown keys are refused. Omit with cleat.")] IReadOnlyList<PlateConnectionPlateDto>? plates = null,
        [Description("Bolt groups, 0-10, each {name?, through: [plate names and/or primary/secondary, layout plate first], rows: [mm below the layout plate's top edge], gauge? (two columns centred on it) or columns?: [mm from its left edge], size: diameter mm, standard?: from THIS model's bolt catalog (omitted: the project standards' boltStandard, obdedor_project_standards; with neither, refused), type?: site (default) or workshop, boltOptions?: {tolerance, cutLength (default pack + 50, min 100), extraLength, threadInMaterial, nut1, nut2, washer1, washer2, washer3}}. Without gauge or columns: one column in the middle.")] IReadOnlyList<PlateConnectionBoltsDto>? bolts = null,
        [Description("Welds, 0-40, each {between: [main, part] (plate names, primary, secondary), size?: mm (omitted: the project standards' weldSize, obdedor_project_standards; with neither, refused), type?: fillet (default) or another weld type, shop?: true (default; the part joins main's assembly) or false (site), bothSides?: true (default)}.")] IReadOnlyList<PlateConnectionWeldDto>? welds = null,
        [Description("Optional: cut back or extend the secondary's end: {to: plate name, gap?: mm} against that plate's face towards the secondary, or {distance: mm out from the primary's face}. Omit to leave the end as it is.")] PlateConnectionFittingDto? fitting = null,
        [Description("Instead of plates/bolts/welds/fitting: angle cleats for a purlin (secondary) resting on a rafter (primary): {profile? L50*5, sides?: downslope (default), upslope or both, bolts? 2, pitch? 50, endDistance? 35, gauge?: mm above the flange, boltSize? 16, standard?, weldSize?, material?}, welded to the flange, bolted through the purlin web; the purlin bottom flange is cut under each.")] PlateCleatDto? cleat = null,
        [Description("GUID/ID of the primary (the member framed into). Give together with secondary, or omit both to use the two members selected in Tekla.")] string? primary = null,
        [Description("GUID/ID of the secondary (the member whose end is at the joint). Give together with primary, or omit both to use the selection.")] string? secondary = null,
        [Description("Material for every plate without its own. Default: the material of the member the plate is anchored to.")] string? plateMaterial = null,
        [Description("Build even over an existing plate or bolt group.")] bool allowExisting = false,
        [Description("Only report what would be created.")] bool dryRun = false,
        [Description("dryRun only: temporary graphics of the plan (obdedor_visualize_objects action=clear).")] bool preview = false,
        [Description("dryRun only: a PNG sketch of the plan.")] bool sketch = false,
        [Description("Commit at the end (one undo step).")] bool commit = false,
        [Description("Required when dryRun=false (members are fitted, parts created) unless the client can ask.")] bool confirm = false,
        [Description("Commit message (with commit=true).")] string? commitMessage = null)
    {
        // BoltStandardQuestion.Run gets the cleat's boltSize, or 16 when that is unset. On the
        // plate path it gets the one size shared by every sized bolt group, or null when the sizes
        // differ or none is given.
        return ConfirmQuestion.Run(_questions, _logger, "obdedor_build_plate_connection", () =>
            BoltStandardQuestion.Run(_questions, _logger, "obdedor_build_plate_connection",
                cleat == null ? OneBoltSize(bolts) : (cleat.BoltSize ?? 16), () =>
                    SketchResult(Run("obdedor_build_plate_connection", () =>
                    {
                        // A sketch only pictures the plan, so asking for one on a real build is
                        // refused before any other check.
                        if (sketch && !dryRun)
                            throw new ModelEditValidationException("sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
                        // Giving exactly one of the two ids is an error, e.g. primary="123" with
                        // secondary omitted. When both are null they are passed on as null, which
                        // the parameter descriptions tie to the Tekla selection.
                        if ((primary == null) != (secondary == null))
                            throw new ModelEditValidationException("Give both primary and secondary, or omit both to use the two members selected in Tekla.");
                        // Each id is normalized on its own as a one-item list with a limit of 1,
                        // and the single result is taken back.
                        var normalizedPrimary = primary == null ? null : ModelEditValidation.NormalizeGuids([primary], 1)[0];
                        var normalizedSecondary = secondary == null ? null : ModelEditValidation.NormalizeGuids([secondary], 1)[0];
                        // The cleat path never reaches PlateConnectionValidation. ValidateCleat
                        // refuses plates, bolts, welds, fitting or plateMaterial given alongside
                        // the cleat.
                        if (cleat != null)
                        {
                            var cleatSpec = ValidateCleat(cleat, plates, bolts, welds, fitting, plateMaterial)
                                with { Primary = normalizedPrimary, Secondary = normalizedSecondary, AllowExisting = allowExisting, Preview = dryRun && preview, Sketch = dryRun && sketch };
                            // The confirm gate runs after validation, so a malformed request is
                            // reported before a missing confirm. When the client can ask, the call
                            // goes on without confirm, and the flag is still passed down.
                            if (!dryRun && !confirm && !_questions.CanAsk)
                                throw new ModelEditValidationException("Refused: dryRun=false needs confirm=true - angle cleats, a bolt group and welds are created and the purlin's bottom flange is cut under each cleat. Run with dryRun=true first and check the cleats and the bolts with the user.");
                            return ExecuteCleat(cleatSpec, dryRun, confirm, commit, commitMessage ?? "MCP: build purlin cleats");
                        }
                        // The preview flag is reduced to dryRun && preview inside the validated
                        // spec. The sketch flag is added afterwards with a copy made by with.
                        var spec = PlateConnectionValidation.Validate(normalizedPrimary, normalizedSecondary,
                            plates, bolts, welds, fitting, plateMaterial, allowExisting, dryRun && preview);
                        // This is the same gate as on the cleat path: a real build without confirm
                        // is refused unless the client can ask.
                        if (!dryRun && !confirm && !_questions.CanAsk)
                            throw new ModelEditValidationException("Refused: dryRun=false needs confirm=true - plates, bolts and welds are created and the secondary may be fitted (changed). Run with dryRun=true first and check every plate and bolt row with the user.");
                        return Execute(spec with { Sketch = dryRun && sketch }, dryRun, confirm, commit, commitMessage ?? "MCP: build plate connection");
                    }))));
    }

    /// <summary>Check the cleat fields and refuse a whole-joint field arriving too.</summary>
    internal static CleatSpec ValidateCleat(PlateCleatDto cleat, IReadOnlyList<PlateConnectionPlateDto>? plates, IReadOnlyList<PlateConnectionBoltsDto>? bolts, IReadOnlyList<PlateConnectionWeldDto>? welds, PlateConnectionFittingDto? fitting, string? plateMaterial)
    {
        // All conflicting fields are collected before throwing, so one refusal names them all.
        // Null and empty lists do not count, e.g. plates=[] with fitting set gives "leave out
        // fitting".
        var extra = new List<string>();
        if (plates is { Count: > 0 }) extra.Add("plates");
        if (bolts is { Count: > 0 }) extra.Add("bolts");
        if (welds is { Count: > 0 }) extra.Add("welds");
        if (fitting != null) extra.Add("fitting");
        if (plateMaterial != null) extra.Add("plateMaterial");
        if (extra.Count > 0)
            throw new ModelEditValidationException("cleat builds the whole joint (cleats, bolts, welds, the flange cut); leave out " + string.Join(", ", extra) + " (cleat.material sets the cleat material).");
        // Only the cleat's own fields reach PurlinCleatPlanner. The caller adds the member ids and
        // the flags to the returned spec.
        return PurlinCleatPlanner.Validate(cleat);
    }

    /// <summary>
    /// NoInlining keeps this a separate JIT-compiled method. Whatever it references is therefore
    /// resolved when it is called inside Run's try block, where an assembly load failure is caught
    /// and described.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PlateConnectionResultDto ExecuteCleat(CleatSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage)
    {
        return _modelService.Execute("obdedor_build_plate_connection", model =>
        {
            // Collects notes on values taken from the project standards. They are placed ahead of
            // the build's own checks at the end.
            var standardNotes = new List<string>();
            // The cleat's standard, possibly null, is resolved against the model and the library
            // settings. A note is recorded only when the resolution returns one.
            var resolvedStandard = ProjectStandardsOperations.ResolveBoltStandard(model, _librarySettings, spec.Standard, "cleat.standard");
            if (resolvedStandard.Note != null) standardNotes.Add(resolvedStandard.Note);
            var weldSize = spec.WeldSize;
            // A null, zero, negative or NaN weld size fails this pattern and falls back to the
            // project standards. For example, weldSize 0 with a project weldSize of 5 builds with
            // 5 and adds a note ending "5 mm".
            if (weldSize is not (double and > 0))
            {
                weldSize = ProjectStandardsOperations.LoadFor(model, _librarySettings)?.WeldSize;
                if (weldSize is not (double and > 0))
                    throw new ModelEditValidationException("cleat.weldSize is required: give it, or set the project standards' weldSize (obdedor_project_standards action=set weldSize=...).");
                // The "0.#" invariant format prints at most one decimal and always uses a dot,
                // e.g. 6 as "6" and 4.5 as "4.5".
                standardNotes.Add("cleat.weldSize takes the project standards' weldSize, " + weldSize.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm.");
            }
            // No bolt options are passed for cleats, so the options come only from the project
            // tolerance and may be null. The next line then uses a 2 mm tolerance.
            var cleatOptions = ProjectStandardsOperations.WithBoltTolerance(model, _librarySettings, null, standardNotes, "cleat bolt tolerance");
            // weldSize.Value cannot throw here, because every path above either set a positive
            // value or threw.
            var result = PurlinCleatOperations.Build(model, spec, cleatOptions?.Tolerance ?? 2, weldSize.Value,
                cleatOptions, resolvedStandard.Value, dryRun, confirm, commit, commitMessage, _logger);
            // Report what came from the project standards (like the bolts and welds do).
            return standardNotes.Count > 0 ? result with { Checks = [.. standardNotes, .. result.Checks] } : result;
        });
    }

    /// <summary>
    /// Gives a bolt size only when every sized bolt group agrees: sizes 20 and 20 give 20, sizes 20
    /// and 16 give null, and no sized group gives null. Null entries and sizes of zero or less are
    /// skipped.
    /// </summary>
    private static double? OneBoltSize(IReadOnlyList<PlateConnectionBoltsDto>? bolts)
    {
        var sizes = (bolts ?? [])
            .Where(b => b?.Size is > 0)
            .Select(b => b.Size!.Value)
            .Distinct()
            .ToList();
        return sizes.Count == 1 ? sizes[0] : null;
    }

    /// <summary>
    /// ConnectionSketchResults gets two callbacks. One appends a note to Checks and sets
    /// SketchLegend; the other appends a warning to Warnings. Both work on copies made with with,
    /// so the incoming result is not changed.
    /// </summary>
    private CallToolResult SketchResult(PlateConnectionResultDto result)
        => ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput,
            (item, note, legend) => item with { Checks = [.. item.Checks, note], SketchLegend = legend },
            (item, warning) => item with { Warnings = [.. item.Warnings, warning] },
            "obdedor_build_plate_connection", _features, _sketches, _logger);

    /// <summary>
    /// NoInlining is kept here for the same reason as on ExecuteCleat.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PlateConnectionResultDto Execute(PlateConnectionSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage)
    {
        return _modelService.Execute("obdedor_build_plate_connection", model =>
        {
            string? standardNote = null;
            // Bolt groups with a blank standard all get the one resolved standard, and groups
            // naming their own keep it. With no blank standard, there is no lookup and no note.
            if (spec.Bolts.Any(b => string.IsNullOrWhiteSpace(b.Standard)))
            {
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(model, _librarySettings, null, "bolts[].standard");
                // The note's wording is changed from boltStandard to bolts[].standard, so it names
                // the field left empty in this call.
                standardNote = resolved.Note.Replace("boltStandard", "bolts[].standard");
                spec = spec with { Bolts = spec.Bolts.Select(b => string.IsNullOrWhiteSpace(b.Standard) ? b with { Standard = resolved.Value } : b).ToList() };
            }
            var notes = new List<string>();
            if (standardNote != null) notes.Add(standardNote);
            // A weld size of zero or less marks a weld given no size, and only those welds take
            // the project weldSize. A missing or non-positive project value refuses the whole
            // build before anything is created.
            if (spec.Welds.Any(w => w.Size <= 0))
            {
                var weldSize = ProjectStandardsOperations.LoadFor(model, _librarySettings)?.WeldSize;
                if (weldSize is not (double and > 0))
                    throw new ModelEditValidationException("welds without a size need the project standards' weldSize (obdedor_project_standards action=set weldSize=...) or a size on each weld.");
                spec = spec with { Welds = spec.Welds.Select(w => w.Size <= 0 ? w with { Size = weldSize.Value } : w).ToList() };
                notes.Add("Welds without a size take the project standards' weldSize, " + weldSize.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm.");
            }
            // A bolt gets its project tolerance only when its options don't say one.
            spec = spec with
            {
                Bolts = spec.Bolts.Select(b => b with
                {
                    Options = ProjectStandardsOperations.WithBoltTolerance(
                        model, _librarySettings, b.Options, notes, "bolts '" + b.Name + "' tolerance"),
                }).ToList(),
            };
            // The spec that reaches the build has blank bolt standards and unsized welds filled
            // in. Each bolt's options have been passed through the tolerance step, labelled by
            // name, e.g. "bolts 'B1' tolerance".
            var result = PlateConnectionOperations.Build(model, spec, dryRun, confirm, commit, commitMessage, _logger);
            // Report what came from the project standards.
            return notes.Count > 0 ? result with { Checks = [.. notes, .. result.Checks] } : result;
        });
    }

    /// <summary>
    /// Runs a tool body between a GlobalPlaneLog reset and AttachRestoreWarning, and maps each
    /// failure to an McpException carrying the operation name. The catch order matters:
    /// McpException first so it is not wrapped twice, and the filtered assembly-load case before
    /// the general catch.
    /// </summary>
    private T Run<T>(string operation, Func<T> body)
    {
        try
        {
            // The reset happens before the body, and the result passes through
            // AttachRestoreWarning after it, so the two bracket the whole build.
            GlobalPlaneLog.Reset();
            return GlobalPlaneLog.AttachRestoreWarning(body());
        }
        catch (McpException)
        {
            // The exception is rethrown unchanged, so it is not wrapped a second time with the
            // operation name.
            throw;
        }
        catch (ModelEditValidationException ex)
        {
            _logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
            // A refusal is only a warning in the log. Its message becomes the client's error text,
            // e.g. "obdedor_build_plate_connection: Give both primary and secondary, ...".
            throw new McpException($"{operation}: {ex.Message}", ex);
        }
        catch (Exception ex) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex))
        {
            // Assembly load failures are logged as errors with a pointer to teklaBinPath, and the
            // client gets TeklaRuntimeDiagnostics' description instead of the raw message.
            _logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
            throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Describe(ex)}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Operation} failed.", operation);
            // Any other failure is logged with its stack and reported with its own message.
            throw new McpException($"{operation} failed: {ex.Message}", ex);
        }
    }
}
