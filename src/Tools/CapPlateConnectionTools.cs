/*
 * Turns one tool call into a column cap plate, with an optional second bearing plate, built from
 * basic parts. The tool method rejects a sketch on a real build and checks every input in
 * Validate, ValidateBolts and ValidateBearing. It refuses a real build without confirm when the
 * client cannot be asked, then hands a spec record to Execute. Execute loads the project standards
 * inside the model service and fills in anything the caller left out: bolt size, standard,
 * tolerance, weld size and plate material. It then passes the resolved spec to
 * CapPlateConnectionOperations.Build. The result DTO goes through SketchResult, and the whole call
 * is wrapped in ConfirmQuestion.Run, then BoltStandardQuestion.Run, then OutputToolRunner.Run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using H = TeklaMcpServer.Services.BoltSettings;
using TeklaMcpServer.Services;
using V = TeklaMcpServer.Services.ModelEditValidation;

namespace TeklaMcpServer.Tools;

/// <summary>obdedor_build_cap_plate_connection - a column cap plate, built from basic parts.</summary>
[McpServerToolType]
public sealed class CapPlateConnectionTools
{
    /// <summary>
    /// These collaborators are set once in the constructor and shared by the tool method,
    /// SketchResult and Execute; the static validators use none of them.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly ConnectionLibrarySettings _librarySettings;
    private readonly ClientFeatures _features;
    private readonly SketchStore _sketches;
    private readonly UserQuestions _questions;
    private readonly ILogger<CapPlateConnectionTools> _logger;

    /// <summary>The tool's name (no Tekla component behind it).</summary>
    public const string ToolName = "obdedor_build_cap_plate_connection";

    /// <summary>Creates the tools with the model service, the connection library settings (catalog),
    /// the client features, the sketches, the questions and the logger.</summary>
    public CapPlateConnectionTools(TeklaModelService modelService, ConnectionLibrarySettings librarySettings,
                                   ClientFeatures features, SketchStore sketches, UserQuestions questions,
                                   ILogger<CapPlateConnectionTools> logger)
    {
        _modelService = modelService;
        _librarySettings = librarySettings;
        _features = features;
        _sketches = sketches;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// The wrappers nest from the outside in: ConfirmQuestion.Run, BoltStandardQuestion.Run (given
    /// bolts?.Size), SketchResult, OutputToolRunner.Run, and then the body. Every input check
    /// therefore runs before Execute touches the model.
    /// </summary>
    [ToolSearchTerms("column cap plate, cap plate on a column top, column head plate, truss bearing on a column, "
        + "truss chord sitting on a column, beam bearing on top of a column, member seated on a column top bolted down, "
        + "top plate of a column bolted to the beam above, build the column top connection from basic parts without a "
        + "Tekla component")]
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description(
        "Builds a COLUMN CAP (bearing) PLATE from basic parts (no Tekla component): a level member (beam or truss chord: "
        + "I/H with its web vertical, or RHS) bearing on the TOP of a vertical I/H column. The plate is horizontal, its top "
        + "at the member's underside; the column top is fitted to it (at most maxFit) and shop-welded all round. bolts is a "
        + "rectangular pattern of SITE bolts through the plate and the member, in the MEMBER's terms (rows along its axis, "
        + "columns across, centred above the column centre). bearingPlate builds the TWO-PLATE bearing instead: a second "
        + "plate welded under the member, the bolts through the two plates only, beside the member. REFUSED: a plate smaller "
        + "than the column; a member sloping, skewed or more than maxEccentricity off centre; a bolt too near a plate edge, a "
        + "flange tip or the member's end, or over the column's steel; an existing plate or bolt group there (allowExisting). "
        + "No stiffeners. ALWAYS dryRun (the default) first and show the user the plate, its levels and every bolt. Building "
        + "needs dryRun=false and confirm=true (or the user's yes); any failure deletes what the call created. Details: "
        + "tekla://knowledge/connection-builders.")]
    public CallToolResult BuildCapPlateConnection(
        [Description("Cap plate thickness, mm (e.g. 20).")]
        double plateThickness,
        [Description("The bolts {rows (along the member, default 2), columns (across it, default 2), pitchAlong, pitchAcross, size? "
            + "(16 for M16; omitted: the project standards' boltSize), standard? (omitted: the project standards' boltStandard), "
            + "offsetAlong (the pattern centre off the column centre along the member, default 0), offsetAcross (off the member's "
            + "axis, default 0), type? (site default), boltOptions?}. Unknown keys are refused.")]
        CapPlateBoltsDto bolts,
        [Description("GUID/ID of the column. Give together with member, or omit both to use the selection (the column and the member on it).")]
        string? column = null,
        [Description("GUID/ID of the member bearing on the column top. Give together with column, or omit both to use the selection.")]
        string? member = null,
        [Description("Plate size ALONG the column's web direction, mm. Default: the column's depth + 2 x overhang.")]
        double? plateLength = null,
        [Description("Plate size ACROSS (parallel to the flanges), mm. Default: the flange width + 2 x overhang.")]
        double? plateWidth = null,
        [Description("How far the plate stands out past the column's faces when plateLength/plateWidth are omitted, mm. Default 10.")]
        double overhang = 10,
        [Description("Plate material. Default: the project standards' plateMaterial, else the column's material.")]
        string? plateMaterial = null,
        [Description("Fillet weld size, column to plate, mm. Default: the project standards' weldSize, else 6.")]
        double? weldSize = null,
        [Description("Optional BEARING PLATE {thickness, length?, width? (default the cap plate's size), material?, weldSize?}: "
            + "a second plate under the member, bolted to the cap plate; the bolts then pass the two plates only and may stand "
            + "outside the member's section. Unknown keys are refused.")]
        CapPlateBearingPlateDto? bearingPlate = null,
        [Description("How far, mm, the column's top end may be moved to the plate's underside (shortened or lengthened). Default 50; refused beyond.")]
        double maxFit = 50,
        [Description("How far, mm, the member's axis may pass off the column centre in plan. Default 50; refused beyond.")]
        double maxEccentricity = 50,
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
        string? commitMessage = null) =>
        ConfirmQuestion.Run(_questions, _logger, ToolName, () =>
            BoltStandardQuestion.Run(_questions, _logger, ToolName, bolts?.Size, () => SketchResult(OutputToolRunner.Run(_logger, ToolName, () =>
        {
            // This check runs before Validate, so it is the first error reported when sketch=true
            // and dryRun=false.
            if (sketch && !dryRun)
                throw new ModelEditValidationException("sketch=true is a dry-run picture of the planned joint: " +
                                                       "use it with dryRun=true (nothing is built then).");
            // Preview is passed as dryRun && preview, so preview=true on a real build is dropped
            // quietly rather than refused the way sketch is. The spec leaves here with Sketch
            // false.
            var spec = Validate(column, member, plateThickness, plateLength, plateWidth, overhang, bolts,
                                plateMaterial, weldSize, maxFit, maxEccentricity, allowExisting, dryRun && preview,
                                bearingPlate);
            // A real build without confirm=true is refused only when _questions.CanAsk is false.
            // When the client can be asked, the build goes on past this point and confirm is
            // handed to Execute unchanged.
            if (!dryRun && !confirm && !_questions.CanAsk)
                throw new ModelEditValidationException("Refused: dryRun=false needs confirm=true - the column is fitted " +
                    "(changed) and a cap plate, bolts and a weld are created. Run with dryRun=true first and check the " +
                    "plate and the bolt positions with the user.");
            // Because the sketch/dryRun case already threw, dryRun && sketch equals sketch at this
            // point. The record is copied with only Sketch changed.
            return Execute(spec with { Sketch = dryRun && sketch }, dryRun, confirm, commit,
                           commitMessage ?? "MCP: build cap plate connection");
        }))));

    /// <summary>Renders the 2D plan when requested and the client can show an image.</summary>
    private CallToolResult SketchResult(CapPlateConnectionResultDto result) =>
        ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput,
            (r, note, legend) => r with { Checks = [.. r.Checks, note], SketchLegend = legend },
            (r, warning) => r with { Warnings = [.. r.Warnings, warning] },
            ToolName, _features, _sketches, _logger);

    /// <summary>Checks the inputs; errors in MCP wording.</summary>
    internal static CapPlateConnectionSpec Validate(string? column, string? member, double plateThickness,
                                                    double? plateLength, double? plateWidth, double overhang,
                                                    CapPlateBoltsDto? bolts, string? plateMaterial,
                                                    double? weldSize, double maxFit, double maxEccentricity,
                                                    bool allowExisting, bool preview,
                                                    CapPlateBearingPlateDto? bearingPlate = null)
    {
        // This is an exclusive-or on "given". For example, column "X" with member null gives false
        // != true, so it throws; both null means the selection is used later.
        if ((column is null) != (member is null))
            throw new ModelEditValidationException(
                "Give both column and member, or omit both to use the Tekla selection (the column and the member on it).");

        // Each id is normalized through a one-element array and element [0] is taken, so a single
        // column or member string yields a single normalized GUID.
        string? columnGuid = column is null ? null : V.NormalizeGuids([column])[0];
        string? memberGuid = member is null ? null : V.NormalizeGuids([member])[0];

        // The thickness must be above 0 and at most 100 mm. The upper bounds here and below act as
        // a units guard: for example, 0.02 would pass, but 20000 (microns by mistake) is refused.
        DetailValidation.RequirePositive(plateThickness, "plateThickness");
        if (plateThickness > 100)
            throw new ModelEditValidationException(
                "plateThickness is at most 100 mm for a cap plate; check the units are mm.");
        // The collection expression is cast to IEnumerable of tuples so both optional sizes share
        // one loop. A null size is left null in the spec for Build to derive.
        foreach (var (axis, name) in (IEnumerable<(double?, string)>)[(plateLength, "plateLength"), (plateWidth, "plateWidth")])
            if (axis is { } given)
            {
                DetailValidation.RequirePositive(given, name);
                if (given > 2000)
                    throw new ModelEditValidationException($"{name} is at most 2000 mm for a cap plate; check the units are mm.");
            }
        // Zero is allowed for overhang, maxFit and maxEccentricity. For example, maxFit 0 passes
        // this check; each is then capped at 300, 500 and 500 mm.
        DetailValidation.RequireNonNegative(overhang, "overhang");
        DetailValidation.RequireNonNegative(maxFit, "maxFit");
        DetailValidation.RequireNonNegative(maxEccentricity, "maxEccentricity");
        if (overhang > 300 || maxFit > 500 || maxEccentricity > 500)
            throw new ModelEditValidationException(
                "overhang (max 300), maxFit (max 500) or maxEccentricity (max 500) is out of range; check the units are mm.");
        // A null weldSize passes through unchecked, and Execute may later fill it from the project
        // standards.
        if (weldSize is { } wm)
        {
            DetailValidation.RequirePositive(wm, "weldSize");
            if (wm > 30)
                throw new ModelEditValidationException("weldSize is at most 30 mm; check the units.");
        }

        // Plate material goes through OptionalText, and Sketch is always false here; only the tool
        // method sets it. Bolts and the bearing plate are checked by their own validators within
        // this call.
        return new CapPlateConnectionSpec(columnGuid, memberGuid, plateThickness, plateLength, plateWidth, overhang,
            V.OptionalText(plateMaterial), maxFit, maxEccentricity, ValidateBolts(bolts), weldSize, allowExisting,
            preview, Sketch: false, ValidateBearing(bearingPlate));
    }

    /// <summary>Checks the optional bearing plate; null when none was given.</summary>
    internal static CapPlateBearingSpec? ValidateBearing(CapPlateBearingPlateDto? b)
    {
        // Null means no bearing plate, so the cap plate is built alone.
        if (b is null) return null;
        // Any key outside the five listed names is refused rather than ignored.
        V.RejectUnknownKeys(b.UnknownKeys, "bearingPlate", "thickness, length, width, material, weldSize");
        DetailValidation.RequirePositive(b.Thickness, "bearingPlate.thickness");
        if (b.Thickness > 100)
            throw new ModelEditValidationException("bearingPlate.thickness is at most 100 mm; check the units are mm.");
        // These are the same rules as for the cap plate's sizes: null keeps the default, and a
        // given value must be above 0 and at most 2000 mm.
        foreach (var (v, n) in (IEnumerable<(double?, string)>)[(b.Length, "bearingPlate.length"), (b.Width, "bearingPlate.width")])
            if (v is { } given)
            {
                DetailValidation.RequirePositive(given, n);
                if (given > 2000) throw new ModelEditValidationException($"{n} is at most 2000 mm for a bearing plate; check the units are mm.");
            }
        if (b.WeldSize is { } wm)
        {
            DetailValidation.RequirePositive(wm, "bearingPlate.weldSize");
            if (wm > 30) throw new ModelEditValidationException("bearingPlate.weldSize is at most 30 mm; check the units.");
        }
        // Length and width stay nullable and the weld size stays as given; no project-standards
        // default is applied to the bearing plate in this file.
        return new CapPlateBearingSpec(b.Thickness, b.Length, b.Width, V.OptionalText(b.Material), b.WeldSize);
    }

    /// <summary>Checks the bolt pattern's counts, pitches, size, offsets and type.</summary>
    internal static CapPlateBoltPattern ValidateBolts(CapPlateBoltsDto? b)
    {
        // Unlike the other inputs, bolts has no default pattern, so a missing object is refused
        // outright.
        if (b is null)
            throw new ModelEditValidationException(
                "bolts is required: {rows, columns, pitchAlong, pitchAcross, size?, standard?, ...} (rows along the member, columns across it).");
        V.RejectUnknownKeys(b.UnknownKeys, "bolts", "rows, columns, pitchAlong, pitchAcross, size, standard, offsetAlong, offsetAcross, type, boltOptions");

        // The nested boltOptions object is checked by H.Validate here, before its tolerance is
        // resolved in Execute.
        H.Validate(b.BoltOptions, "bolts.boltOptions");
        // Rows run 1 to 10 and columns 1 to 6. For example, rows=0 or columns=7 throws, with the
        // value shown in the message.
        foreach (var (count, max, name) in new[] { (b.Rows, 10, "bolts.rows"), (b.Columns, 6, "bolts.columns") })
            if (count is < 1 || count > max)
                throw new ModelEditValidationException($"{name} must be 1 to {max} (got {count}).");
        // A pitch of 0 is allowed only with a single bolt in that direction. For example, rows=1
        // with pitchAlong=0 passes, but rows=2 with pitchAlong=0 throws.
        foreach (var (pitch, n, name) in new[] { (b.PitchAlong, b.Rows, "bolts.pitchAlong"), (b.PitchAcross, b.Columns, "bolts.pitchAcross") })
        {
            DetailValidation.RequireNonNegative(pitch, name);
            if (n > 1 && pitch <= 0)
                throw new ModelEditValidationException($"{name} must be greater than 0 with more than one bolt in that direction.");
            if (pitch > 2000) throw new ModelEditValidationException($"{name} is at most 2000 mm; check the units.");
        }
        // The size is optional; when absent it becomes 0 in the pattern, and Execute treats that
        // as "take it from the project standards".
        if (b.Size is { } bd)
        {
            DetailValidation.RequirePositive(bd, "bolts.size");
            if (bd > 64) throw new ModelEditValidationException("bolts.size is the bolt diameter in mm (16 for M16); at most 64.");
        }
        // Offsets may be negative (either side of the column centre) but must be finite and within
        // ±1000 mm.
        V.RequireFinite(b.OffsetAlong, "bolts.offsetAlong");
        V.RequireFinite(b.OffsetAcross, "bolts.offsetAcross");
        if (Math.Abs(b.OffsetAlong) > 1000 || Math.Abs(b.OffsetAcross) > 1000)
            throw new ModelEditValidationException("bolts.offsetAlong/offsetAcross are at most 1000 mm either way.");
        // The type must be one of DetailValidation.BoltTypes, and "site" is used when it is
        // omitted.
        string type = V.ParseEnum(b.Type, DetailValidation.BoltTypes, "site", "bolts.type");

        // A missing standard is stored as an empty string and resolved against the project
        // standards in Execute.
        return new CapPlateBoltPattern(b.Rows, b.Columns, b.PitchAlong, b.PitchAcross, b.Size ?? 0,
                                       V.OptionalText(b.Standard) ?? string.Empty,
                                       b.OffsetAlong, b.OffsetAcross, type, b.BoltOptions);
    }

    /// <summary>
    /// Runs inside _modelService.Execute, which supplies the model. Defaults are resolved in a
    /// fixed order: size, then standard and its catalog check, then tolerance, weld size and
    /// material. Only then does Build run with the resolved spec.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private CapPlateConnectionResultDto Execute(CapPlateConnectionSpec spec, bool dryRun, bool confirm, bool commit,
                                                string commitMessage) =>
        _modelService.Execute(ToolName, model =>
        {
            // Collects a note for each default taken from the project standards; these end up
            // ahead of Build's own checks.
            List<string> extraChecks = [];
            var profile = ProjectStandardsOperations.LoadFor(model, _librarySettings);
            var bolts = spec.Bolts;
            // A size of 0 is the "not given" value from ValidateBolts.
            if (bolts.Size <= 0)
            {
                // The negated pattern catches a missing profile, a missing BoltSize and a BoltSize
                // of 0 or less alike.
                if (profile?.BoltSize is not > 0)
                    throw new ModelEditValidationException(
                        "bolts.size is required: give it (16 for M16), or set boltSize once with obdedor_project_standards.");
                // The pattern check just above guarantees profile and BoltSize are non-null here,
                // which is what the null-forgiving operators rely on.
                bolts = bolts with { Size = profile.BoltSize!.Value };
                extraChecks.Add(Invariant($"bolts.size {bolts.Size:0.#} taken from the project standards' boltSize"));
            }
            ResolvedBoltStandard bolt;
            // If the standard cannot be resolved, the now-known size is attached to the exception,
            // and plain throw rethrows it with its stack intact.
            try { bolt = ProjectStandardsOperations.ResolveBoltStandard(model, _librarySettings, bolts.Standard, "bolts.standard"); }
            catch (BoltStandardMissingException saidWhy) { saidWhy.Size = bolts.Size; throw; }
            // The catalog check must come after the size is settled, since the size may have come
            // from the profile a few lines up.
            BoltCatalogCheck.Require(bolt.Value, bolts.Size, "bolts.standard");
            var boltOptions = ProjectStandardsOperations.WithBoltTolerance(model, _librarySettings, bolts.BoltOptions, extraChecks, "bolts.boltOptions.tolerance");
            // The project standards' weld size when the caller gave none.
            var weld = spec.WeldSize;
            // A profile weld size of 0 or less is ignored, so weld can still be null when it
            // reaches Build.
            if (weld is null && profile?.WeldSize is > 0)
            {
                weld = profile.WeldSize;
                extraChecks.Add(Invariant($"weldSize {weld:0.#} taken from the project standards' weldSize"));
            }
            string? plateMaterial = spec.PlateMaterial;
            // A profile material that is blank or whitespace is ignored; otherwise it is trimmed
            // before use and noted.
            if (plateMaterial is null && !string.IsNullOrWhiteSpace(profile?.PlateMaterial))
            {
                plateMaterial = profile!.PlateMaterial!.Trim();
                extraChecks.Add($"plateMaterial '{plateMaterial}' taken from the project standards");
            }
            // The resolved standard replaces the caller's text, which may have been empty. The
            // tolerance-adjusted options replace the given ones.
            var resolved = spec with { Bolts = bolts with { Standard = bolt.Value, BoltOptions = boltOptions }, WeldSize = weld, PlateMaterial = plateMaterial };
            var result = CapPlateConnectionOperations.Build(model, resolved, dryRun, confirm, commit, commitMessage, _logger);
            // The bolt standard's note goes first, ahead of the default notes, and all of them
            // precede Build's checks.
            if (bolt.Note is not null) extraChecks.Insert(0, bolt.Note);
            // When nothing was defaulted, Build's result is returned as is, without a copy.
            return extraChecks.Count == 0 ? result : result with { Checks = [.. extraChecks, .. result.Checks] };
        });

    /// <summary>
    /// Formats with the invariant culture so numbers in notes read the same everywhere. For
    /// example, a weld of 12.5 prints as "12.5", never "12,5".
    /// </summary>
    private static string Invariant(FormattableString text) =>
        text.ToString(CultureInfo.InvariantCulture);
}
