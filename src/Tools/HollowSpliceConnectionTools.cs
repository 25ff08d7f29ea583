/*
 * Builds an end-plate splice between two members, hollow sections included, as one tool call.
 * Build nests its work inside a confirmation question, a bolt-standard question and an output
 * runner, and then attaches a sketch to the result. Inside that, the static Validate turns the raw
 * arguments into a spec without touching the model. Execute then fills bolt size, bolt standard,
 * bolt tolerance, weld size and plate material from the project standards and hands the completed
 * spec to HollowSpliceConnectionOperations.Build inside the model service. Each default taken from
 * the standards becomes a note placed ahead of the result's checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;
using Microsoft.Extensions.Logging;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The primary-constructor services are copied into private fields, and every call to Build goes
/// through these same instances.
/// </summary>
public sealed class HollowSpliceConnectionTools(TeklaModelService modelService, ConnectionLibrarySettings librarySettings, ClientFeatures features, SketchStore sketches, UserQuestions questions, ILogger logger)
{
    private TeklaModelService _modelService = modelService;
    private ConnectionLibrarySettings _librarySettings = librarySettings;
    private ClientFeatures _features = features;
    private SketchStore _sketches = sketches;
    private UserQuestions _questions = questions;
    private ILogger _logger = logger;

    public const string RetiredToolName = "obdedor_build_hollow_splice_connection";

    private const string ToolName = "obdedor_build_splice_connection";

    /// <summary>
    /// Build an end-plate splice between two members, hollow sections included. A dry run
    /// validates the parameters and builds nothing; dryRun=false needs confirm=true (or the
    /// user's answer) to build it. sketch=true is only allowed with a dry run.
    /// </summary>
    public CallToolResult Build(double plateThickness, HollowSpliceBoltsDto bolts, string? first = null, string? second = null, double? plateWidth = null, double? plateHeight = null, double plateOffset = 0.0, string jointPlane = "square", double gap = 0.0, double maxGap = 20.0, double maxFit = 5.0, double maxAngle = 60.0, HollowSpliceHaunchesDto? haunches = null, double? weldSize = null, string? plateMaterial = null, string? plateName = null, string? haunchName = null, bool allowDifferentProfiles = false, bool allowExisting = false, bool dryRun = true, bool preview = false, bool sketch = false, bool commit = false, bool confirm = false, string? commitMessage = null)
    {
        // The wrappers run from the outside in: confirmation, then the bolt-standard question,
        // then the runner, with SketchResult applied to the runner's output. bolts?.Size is used
        // because bolts can still be null here; Validate rejects null only later.
        return ConfirmQuestion.Run(_questions, _logger, ToolName,
            () => BoltStandardQuestion.Run(_questions, _logger, ToolName, bolts?.Size, () =>
        SketchResult(OutputToolRunner.Run(_logger, ToolName, () =>
        {
            // This check comes before validation, so a call that asks to sketch a real build fails
            // at once, whatever its other arguments are.
            if (sketch && !dryRun)
            {
                throw new ModelEditValidationException("sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
            }
            // Preview is passed only when dryRun is true, so preview=true with dryRun=false is
            // dropped silently rather than rejected.
            var spec = Validate(first, second, plateThickness, plateWidth, plateHeight, plateOffset, jointPlane, gap, maxGap, maxFit, maxAngle, bolts, haunches, weldSize, plateMaterial, plateName, haunchName, allowDifferentProfiles, allowExisting, preview && dryRun);
            // The refusal applies only when the client cannot be asked. When it can, the call goes
            // on, and the confirm flag and the question wrapper decide together.
            if (!dryRun && !confirm && !_questions.CanAsk)
            {
                throw new ModelEditValidationException("Refused: dryRun=false needs confirm=true - both members are fitted (changed) and end plates, haunches, welds and bolts are created. Run with dryRun=true first and check the plates and the bolt positions with the user.");
            }
            // Validate always returns Sketch=false, so this is the only place the flag is set. It
            // is true only for a dry run, which matches the guard above.
            return Execute(spec with { Sketch = sketch && dryRun }, dryRun, confirm, commit, commitMessage ?? "MCP: build end-plate splice");
        }))));
    }

    // The SVG picture of the planned or built joint: the sketch note is added to the checks
    // with the legend attached, or a warning is added.
    private CallToolResult SketchResult(HollowSpliceConnectionResultDto result)
    {
        // ConnectionSketchResults gets two record-copy callbacks. The first appends the sketch
        // note to Checks and sets SketchLegend. The second appends a warning when no picture is
        // made. The original result is never changed in place.
        return ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput,
            (r, note, legend) => (r with { Checks = r.Checks.Concat([note]).ToArray(), SketchLegend = legend }),
            (r, warning) => r with { Warnings = r.Warnings.Concat([warning]).ToArray() },
            ToolName, _features, _sketches, _logger);
    }

    /// <summary>Pure parameter validation.</summary>
    internal static HollowSpliceSpec Validate(string? first, string? second, double plateThickness, double? plateWidth, double? plateHeight, double plateOffset, string jointPlane, double gap, double maxGap, double maxFit, double maxAngle, HollowSpliceBoltsDto? bolts, HollowSpliceHaunchesDto? haunches, double? weldSize, string? plateMaterial, string? plateName, string? haunchName, bool allowDifferentProfiles, bool allowExisting, bool preview)
    {
        // The two arguments go together: both null means the two selected members, and exactly one
        // given is an error.
        if ((first == null) != (second == null))
        {
            throw new ModelEditValidationException("Give both first and second, or omit both to use the two selected members.");
        }
        // Each single GUID is normalized as a one-item list, and element 0 is taken from the
        // result.
        var firstGuid = first == null ? null : ModelEditValidation.NormalizeGuids([first], 1)[0];
        var secondGuid = second == null ? null : ModelEditValidation.NormalizeGuids([second], 1)[0];
        DetailValidation.RequirePositive(plateThickness, nameof(plateThickness));
        // All lengths are in mm. For example, a thickness of 0.5 passes, 0 fails RequirePositive,
        // and 150 fails this cap.
        if (plateThickness > 100)
        {
            throw new ModelEditValidationException("plateThickness is at most 100 mm for an end plate; check the units are mm.");
        }
        // Width and height are checked only when given, and null stays null in the spec. Each
        // given value must lie above 0 and at or below 2000.
        foreach (var (size, name) in new[] { (plateWidth, "plateWidth"), (plateHeight, "plateHeight") })
        {
            if (size is { } s)
            {
                DetailValidation.RequirePositive(s, name);
                if (s > 2000)
                {
                    throw new ModelEditValidationException($"{name} is at most 2000 mm for an end plate; check the units are mm.");
                }
            }
        }
        ModelEditValidation.RequireFinite(plateOffset, nameof(plateOffset));
        // The limit applies to the absolute value, so any offset from -500 to 500 inclusive is
        // accepted.
        if (Math.Abs(plateOffset) > 500)
        {
            throw new ModelEditValidationException("plateOffset is at most 500 mm either way; check the units are mm.");
        }
        // ParseEnum checks the text against HollowSplicePlanner.JointPlanes, and "square" is its
        // fallback.
        var plane = ModelEditValidation.ParseEnum(jointPlane, HollowSplicePlanner.JointPlanes, "square", nameof(jointPlane));
        DetailValidation.RequireNonNegative(gap, nameof(gap));
        DetailValidation.RequireNonNegative(maxGap, nameof(maxGap));
        DetailValidation.RequireNonNegative(maxFit, nameof(maxFit));
        DetailValidation.RequireNonNegative(maxAngle, nameof(maxAngle));
        // The non-negative checks run first, so this line only enforces the upper caps. A gap of 0
        // is allowed.
        if (gap > 50 || maxGap > 500 || maxFit > 500)
        {
            throw new ModelEditValidationException("gap (max 50), maxGap (max 500) or maxFit (max 500) is out of range; check the units are mm.");
        }
        // A maxAngle of exactly 60 passes, and 60.5 is rejected.
        if (maxAngle > 60)
        {
            throw new ModelEditValidationException(Invariant($"maxAngle is at most {60.0:0} degrees (an apex of two rafters pitched {30.0:0} degrees each): each end is cut on the bisector, and a sharper kink is a knee, not a splice."));
        }
        if (weldSize is { } weld)
        {
            DetailValidation.RequirePositive(weld, nameof(weldSize));
            if (weld > 30)
            {
                throw new ModelEditValidationException("weldSize is at most 30 mm; check the units.");
            }
        }
        // The nested bolt and haunch validators run while this record is being built, so their
        // errors are raised after all the scalar checks above have passed.
        return new HollowSpliceSpec(First: firstGuid, Second: secondGuid, PlateThickness: plateThickness, PlateWidth: plateWidth, PlateHeight: plateHeight, PlateOffset: plateOffset, JointPlane: plane, Gap: gap, MaxGap: maxGap, MaxFit: maxFit, MaxAngle: maxAngle, Bolts: ValidateBolts(bolts), Haunches: ValidateHaunches(haunches), WeldSize: weldSize, PlateMaterial: ModelEditValidation.OptionalText(plateMaterial), PlateName: ModelEditValidation.OptionalText(plateName), HaunchName: ModelEditValidation.OptionalText(haunchName), AllowDifferentProfiles: allowDifferentProfiles, AllowExisting: allowExisting, Preview: preview, Sketch: false);
    }

    /// <summary>
    /// Unknown keys are rejected before any value is read, so a misspelled key fails the call
    /// instead of being ignored.
    /// </summary>
    internal static HollowSpliceBoltPattern ValidateBolts(HollowSpliceBoltsDto? b)
    {
        if (b == null)
        {
            throw new ModelEditValidationException("bolts is required: {lines?, perLine, pitch?, gauge?, size?, standard?, ...} (bolt lines through both end plates: outside a tube, either side of an I/H web).");
        }
        ModelEditValidation.RejectUnknownKeys(b.UnknownKeys, "bolts", "lines, perLine, pitch, gauge, gaugeTopBottom, edgeDistance, size, standard, type, boltOptions");
        BoltSettings.Validate(b.BoltOptions, "bolts.boltOptions");
        var lines = ModelEditValidation.ParseEnum(b.Lines, HollowSplicePlanner.LineKinds, "sides", "bolts.lines");
        // The pattern rejects 0 and 9 and accepts 1 through 8.
        if (b.PerLine is < 1 or > 8)
        {
            throw new ModelEditValidationException($"bolts.perLine must be 1 to 8 (got {b.PerLine}).");
        }
        // This rule is checked against the parsed line kind, so it also applies when lines was
        // omitted and fell back to "sides".
        if (b.GaugeTopBottom != null && lines != "all")
        {
            throw new ModelEditValidationException("bolts.gaugeTopBottom is only for lines 'all' (gauge is the distance between the two lines of sides or topBottom).");
        }
        // Pitch, gauge, gaugeTopBottom and edge distance are each optional. Each value that is
        // given must be positive and at most 2000.
        foreach (var (value, name) in new[] { (b.Pitch, "bolts.pitch"), (b.Gauge, "bolts.gauge"), (b.GaugeTopBottom, "bolts.gaugeTopBottom"), (b.EdgeDistance, "bolts.edgeDistance") })
        {
            if (value is { } v)
            {
                DetailValidation.RequirePositive(v, name);
                if (v > 2000)
                {
                    throw new ModelEditValidationException($"{name} is at most 2000 mm; check the units.");
                }
            }
        }
        if (b.Size is { } size)
        {
            DetailValidation.RequirePositive(size, "bolts.size");
            if (size > 64)
            {
                throw new ModelEditValidationException("bolts.size is the bolt diameter in mm (24 for M24); at most 64.");
            }
        }
        var type = ModelEditValidation.ParseEnum(b.Type, DetailValidation.BoltTypes, "site", "bolts.type");
        // An omitted size is stored as 0. Execute treats a size of 0 or less as a request to take
        // boltSize from the project standards.
        return new HollowSpliceBoltPattern(lines, b.PerLine, b.Pitch, b.Gauge, b.GaugeTopBottom, b.EdgeDistance, b.Size ?? 0, ModelEditValidation.OptionalText(b.Standard) ?? string.Empty, type, b.BoltOptions);
    }

    /// <summary>
    /// Omitting haunches returns null, which builds the splice without haunches.
    /// </summary>
    internal static HollowSpliceHaunchSpec? ValidateHaunches(HollowSpliceHaunchesDto? h)
    {
        if (h == null)
        {
            return null;
        }
        ModelEditValidation.RejectUnknownKeys(h.UnknownKeys, "haunches", "at, placement, thickness, length, depth");
        // This explicit check means a blank "at" is an error and never reaches ParseEnum's
        // "bottom" fallback.
        if (string.IsNullOrWhiteSpace(h.At))
        {
            throw new ModelEditValidationException("haunches.at is required: one of " + string.Join(", ", HollowSplicePlanner.HaunchSides) + " (the plate extensions the haunches stand on).");
        }
        var at = ModelEditValidation.ParseEnum(h.At, HollowSplicePlanner.HaunchSides, "bottom", "haunches.at");
        var placement = ModelEditValidation.ParseEnum(h.Placement, HollowSplicePlanner.Placements, "walls", "haunches.placement");
        DetailValidation.RequirePositive(h.Thickness, "haunches.thickness");
        DetailValidation.RequirePositive(h.Length, "haunches.length");
        if (h.Thickness > 50 || h.Length > 1000)
        {
            throw new ModelEditValidationException("haunches.thickness (max 50) or haunches.length (max 1000) is out of range; check the units are mm.");
        }
        if (h.Depth is { } depth)
        {
            DetailValidation.RequirePositive(depth, "haunches.depth");
            if (depth > 1000)
            {
                throw new ModelEditValidationException("haunches.depth is at most 1000 mm; check the units.");
            }
        }
        // PlacementGiven records whether placement was written by the caller, because the parsed
        // value alone cannot tell an explicit "walls" from the fallback.
        return new HollowSpliceHaunchSpec(At: at, Placement: placement, Thickness: h.Thickness, Length: h.Length, Depth: h.Depth, PlacementGiven: !string.IsNullOrWhiteSpace(h.Placement));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private HollowSpliceConnectionResultDto Execute(HollowSpliceSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage)
    {
        // Everything below runs inside the model service's Execute, which supplies the model the
        // standards are read from.
        return _modelService.Execute(ToolName, model =>
        {
            var note = new List<string>();
            // The project standards fill what the call leaves out: bolt size, the bolt
            // standard and tolerance, and the plate weld size and material.
            var standards = ProjectStandardsOperations.LoadFor(model, _librarySettings);
            var bolts = spec.Bolts;
            // For example, if size is omitted it is 0 here. With a project boltSize of 20, bolts
            // becomes size 20 and the note reads "bolts.size 20 taken from the project standards'
            // boltSize".
            if (bolts.Size <= 0)
            {
                if (standards?.BoltSize is not { } diameter || diameter <= 0)
                {
                    throw new ModelEditValidationException("bolts.size is required: give it (24 for M24), or set boltSize once with obdedor_project_standards.");
                }
                // The pattern above has already proved that standards and BoltSize are non-null
                // and positive, so .Value is safe to read here.
                bolts = bolts with { Size = standards.BoltSize.Value };
                note.Add(Invariant($"bolts.size {bolts.Size:0.#} taken from the project standards' boltSize"));
            }
            ResolvedBoltStandard resolved;
            try
            {
                resolved = ProjectStandardsOperations.ResolveBoltStandard(model, _librarySettings, bolts.Standard, "bolts.standard");
            }
            catch (BoltStandardMissingException missing)
            {
                // The size is resolved before the standard, so it is attached to the exception
                // here. The bare throw rethrows the same exception with its stack trace kept.
                missing.Size = bolts.Size;
                throw;
            }
            // The catalog check needs both the resolved standard and the final size, so it cannot
            // run earlier.
            BoltCatalogCheck.Require(resolved.Value, bolts.Size, "bolts.standard");
            var boltOptions = ProjectStandardsOperations.WithBoltTolerance(model, _librarySettings, bolts.BoltOptions, note, "bolts.boltOptions.tolerance");
            var weld = spec.WeldSize;
            // The weld size comes from the standards only when the caller gave none and the
            // standard's value is positive.
            if (weld is null && standards?.WeldSize is { } weldMm && weldMm > 0)
            {
                weld = standards.WeldSize;
                note.Add(Invariant($"weldSize {weld:0.#} taken from the project standards' weldSize"));
            }
            string? material = spec.PlateMaterial;
            // Material taken from the standards is trimmed. A caller's value has already been
            // handled by OptionalText in Validate.
            if (material is null && !string.IsNullOrWhiteSpace(standards?.PlateMaterial))
            {
                material = standards.PlateMaterial.Trim();
                note.Add($"plateMaterial '{material}' taken from the project standards");
            }
            // Only the bolts, weld size and material are replaced, and every other spec field
            // passes through unchanged.
            var withDefaults = spec with { Bolts = bolts with { Standard = resolved.Value, BoltOptions = boltOptions }, WeldSize = weld, PlateMaterial = material };
            var result = HollowSpliceConnectionOperations.Build(model, withDefaults, dryRun, confirm, commit, commitMessage, _logger);
            // The bolt-standard note is inserted at index 0 after the build, so it leads all the
            // other default notes.
            if (resolved.Note != null)
            {
                note.Insert(0, resolved.Note);
            }
            // Default notes come before the build's own checks. When there are none, the result is
            // returned as it is.
            return note.Count == 0 ? result : result with { Checks = note.Concat(result.Checks).ToList() };
        });
    }

    /// <summary>
    /// Formatting uses the invariant culture, so a value of 22.5 with "0.#" always prints as "22.5"
    /// and never with a comma.
    /// </summary>
    private static string Invariant(System.FormattableString text)
    {
        return text.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
