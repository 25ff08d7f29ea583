/*
 * Routes one splice request to one of two builders, chosen by which parameters the caller set.
 * SpliceKind classifies the call. The end-plate kind is passed to
 * HollowSpliceConnectionTools.Build with this class's own dependencies and the end-plate defaults
 * filled in. The cover-plate kind goes through BuildCoverPlates, which wraps validation and
 * Execute in a confirm question, a bolt-standard question and a sketch step. Execute resolves each
 * plate group's bolt standard and tolerance against the open model, then hands the finished spec
 * to SpliceConnectionOperations.Build and puts the resolution notes ahead of its checks.
 */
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
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Builds a bolted splice of two members meeting end to end from basic Tekla parts: SITE-bolted
/// cover plates on I/H members in line, end plates on RHS/SHS/CHS/I/H (in line, or at an apex or
/// kink). A call gives one kind's parameters; a mix is refused. Different profiles are refused by
/// default; dry run reports and previews without changing the model (nothing is created).
/// </summary>
[McpServerToolType]
public sealed class SpliceConnectionTools
{
    /// <summary>
    /// Runs model work: Execute passes it a delegate that receives the open Model and returns the
    /// result record.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly ConnectionLibrarySettings _librarySettings;
    /// <summary>
    /// Client capabilities, sketch storage and user questions are used only when building sketches,
    /// asking questions, and by the end-plate builder, which receives them unchanged.
    /// </summary>
    private readonly ClientFeatures _features;
    private readonly SketchStore _sketches;
    /// <summary>
    /// Asks the client questions; its CanAsk decides whether confirm=true is required before a
    /// build.
    /// </summary>
    private readonly UserQuestions _questions;
    private readonly ILogger<SpliceConnectionTools> _logger;

    public SpliceConnectionTools(
        TeklaModelService modelService,
        ConnectionLibrarySettings librarySettings,
        ClientFeatures features,
        SketchStore sketches,
        UserQuestions questions,
        ILogger<SpliceConnectionTools> logger)
    {
        _modelService = modelService;
        _librarySettings = librarySettings;
        _features = features;
        _sketches = sketches;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// The MCP tool name, also the label given to every runner, question helper and model-service
    /// call here.
    /// </summary>
    public const string ToolName = "obdedor_build_splice_connection";
    /// <summary>
    /// The marker SpliceKind returns for the end-plate contract; the dispatcher only compares with
    /// it, so any other value takes the cover-plate branch.
    /// </summary>
    private const string Hollow = "hollow";

    /// <summary>
    /// SpliceKind runs first through OutputToolRunner.Run, and its string picks the branch.
    /// Defaults for each contract are filled in only here: end plates get gap 0, maxAngle 2 and
    /// plateOffset 0, and cover plates get gap 10. GetValueOrDefault turns a missing plateThickness
    /// into 0 for the hollow builder, for example on a call that gives only bolts.
    /// </summary>
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), ToolSearchTerms(
        "beam splice, column splice, bolted splice, splice two beams end to end, flange cover plates and web plates, cover plate splice, joint two collinear members, continuity splice of a long beam, column splice at a floor, inner and outer flange splice plates, butt splice with bolts, " +
        "end plate splice of hollow sections, flange splice of an RHS, bolted flange joint of two tubes, SHS splice with end plates, truss chord field splice, splice two RHS end to end with bolted end plates, CHS flange splice, tube splice with haunches, end plates welded to the tube ends bolted together, site splice of a truss chord, " +
        "apex connection of two rafters, ridge joint of a portal frame, bolted end plate splice of I beams, rafter apex with end plates")]
    [Description("Builds a bolted SPLICE of two members meeting END TO END from basic parts: SITE-bolted cover plates on I/H in line (flangePlates, webPlates) or end plates on RHS, SHS, CHS or I/H (plateThickness, bolts; an apex or kink: maxAngle, plates on the bisector); the parameters of the other kind are refused. Distances ALONG the member are from the GAP CENTRE, per side. DRY RUN BY DEFAULT: show the user the plates and bolts; building needs dryRun=false and confirm=true (or a yes). Rules, defaults, refusals: tekla://knowledge/connection-builders.")]
    public CallToolResult BuildSpliceConnection(
        [Description("I/H flange cover plates: boltRows per side from the gap centre, gauge or gaugeLines from the web centre, inner?, bothFlanges? or flange.")]
        SpliceFlangePlatesDto? flangePlates = null,
        [Description("I/H web plates: boltRows from the axis (or rowsFrom=top), boltColumns per side from the gap centre, bothSides?.")]
        SpliceWebPlatesDto? webPlates = null,
        [Description("End plate thickness, mm (e.g. 20).")]
        double? plateThickness = null,
        [Description("End plate bolt lines outside a tube or beside an I/H web: lines sides|topBottom|all, perLine, gauge between a pair, size (24 = M24).")]
        HollowSpliceBoltsDto? bolts = null,
        [Description("GUID/ID of the first member; with second, or omit both for the two selected.")]
        string? first = null,
        [Description("GUID/ID of the second member.")]
        string? second = null,
        [Description("Gap between the fitted ends, mm. Default 10 (cover), 0 (end plates).")]
        double? gap = null,
        [Description("Largest gap between the as-built ends that counts as end to end, mm.")]
        double maxGap = 100,
        [Description("How far a fitting may move each end, mm.")]
        double maxFit = 50,
        [Description("End plate size across, mm. Default: from the bolts.")]
        double? plateWidth = null,
        [Description("End plate size along its up, mm. Default: from the bolts.")]
        double? plateHeight = null,
        [Description("End plate and bolts moved along its up, mm. Default 0.")]
        double? plateOffset = null,
        [Description("End plates: square (default) or vertical (plumb plates on a sloping member).")]
        string? jointPlane = null,
        [Description("End plates: largest angle between the axes, degrees (default 2, max 60).")]
        double? maxAngle = null,
        [Description("Haunches at bottom|top|topBottom|sides|all|bolted|unbolted, placement walls|centre (CHS, I/H: centre).")]
        HollowSpliceHaunchesDto? haunches = null,
        [Description("End plate fillet weld size, mm. Default: the project standards, else 0.8 x the wall.")]
        double? weldSize = null,
        [Description("End plate part name. Default END PLATE.")]
        string? plateName = null,
        [Description("Haunch part name. Default HAUNCH.")]
        string? haunchName = null,
        [Description("Splice different profiles (cover: heights within 10 mm).")]
        bool allowDifferentProfiles = false,
        [Description("Plate material. Default: the project standards (end plates), else the first member.")]
        string? plateMaterial = null,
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
        => OutputToolRunner.Run(_logger, ToolName,
            () => SpliceKind(flangePlates, webPlates, plateThickness, bolts, plateWidth, plateHeight,
                plateOffset, jointPlane, maxAngle, haunches, weldSize, plateName, haunchName))
            == Hollow
            ? new HollowSpliceConnectionTools(_modelService, _librarySettings, _features, _sketches, _questions, _logger).Build(
                plateThickness.GetValueOrDefault(), bolts, first, second, plateWidth, plateHeight, plateOffset ?? 0,
                jointPlane, gap ?? 0, maxGap, maxFit, maxAngle ?? 2, haunches, weldSize, plateMaterial,
                plateName, haunchName, allowDifferentProfiles, allowExisting, dryRun, preview, sketch,
                commit, confirm, commitMessage)
            : BuildCoverPlates(flangePlates, webPlates, first, second, gap ?? 10, maxGap, maxFit,
                allowDifferentProfiles, plateMaterial, allowExisting, dryRun, preview, sketch, commit,
                confirm, commitMessage);

    // The two contracts, by their own parameters: cover plates are the flange/web plates with
    // their own defaults; end plates are the hollow builder's parameters with their defaults - a
    // call gives one kind's. A mix is refused rather than one contract silently defaulting for
    // the other.
    internal static string SpliceKind(
        SpliceFlangePlatesDto? flangePlates, SpliceWebPlatesDto? webPlates, double? plateThickness,
        HollowSpliceBoltsDto? bolts, double? plateWidth, double? plateHeight, double? plateOffset,
        string? jointPlane, double? maxAngle, HollowSpliceHaunchesDto? haunches, double? weldSize,
        string? plateName, string? haunchName)
    {
        // Names of every end-plate parameter the caller set, in declaration order, for the refusal
        // message. For example, plateThickness plus weldSize gives ["plateThickness", "weldSize"].
        var hollowParts = new[]
        {
            ("plateThickness", plateThickness is not null), ("bolts", bolts is not null),
            ("plateWidth", plateWidth is not null), ("plateHeight", plateHeight is not null),
            ("plateOffset", plateOffset is not null), ("jointPlane", jointPlane is not null),
            ("maxAngle", maxAngle is not null), ("haunches", haunches is not null),
            ("weldSize", weldSize is not null), ("plateName", plateName is not null),
            ("haunchName", haunchName is not null),
        }.Where(p => p.Item2).Select(p => p.Item1).ToList();
        // Either cover-plate DTO alone is enough to select the cover kind.
        bool cover = flangePlates is not null || webPlates is not null;
        // A mix is refused, not resolved in favour of one kind. With flangePlates and only
        // plateThickness, the message reads "plateThickness belongs"; with two names it reads "...
        // belong".
        if (cover && hollowParts.Count > 0)
        {
            throw new ModelEditValidationException(
                "flangePlates/webPlates build cover plates on I/H sections in line, and " +
                string.Join(", ", hollowParts) + " " + (hollowParts.Count == 1 ? "belongs" : "belong") +
                " to the end-plate splice (hollow or I/H sections, also an apex); give one kind. Nothing was built.");
        }
        // With no parameter from either group, no default kind is assumed and the call is refused.
        if (!cover && hollowParts.Count == 0)
        {
            throw new ModelEditValidationException(
                "give flangePlates and/or webPlates (cover plates on I/H sections in line) or plateThickness and bolts (end plates on RHS, SHS, CHS or I/H, in line or at an apex with maxAngle). Nothing was built.");
        }
        // Only "cover" or Hollow can come back from here.
        return cover ? "cover" : Hollow;
    }

    /// <summary>
    /// Layers from the outside in: ConfirmQuestion, then BoltStandardQuestion with the single bolt
    /// size from OneSize (null when sizes differ or none is set), then SketchResult over the
    /// runner's result. Validation and building run in the innermost delegate.
    /// </summary>
    private CallToolResult BuildCoverPlates(SpliceFlangePlatesDto? flangePlates, SpliceWebPlatesDto? webPlates,
        string? first, string? second, double gap, double maxGap, double maxFit, bool allowDifferentProfiles,
        string? plateMaterial, bool allowExisting, bool dryRun, bool preview, bool sketch, bool commit,
        bool confirm, string? commitMessage)
        => ConfirmQuestion.Run(_questions, _logger, ToolName, () =>
            BoltStandardQuestion.Run(_questions, _logger, ToolName, OneSize(flangePlates?.Size, webPlates?.Size),
            () => SketchResult(OutputToolRunner.Run(_logger, ToolName, () =>
            {
                // Checked before SpliceValidation.Validate, so a sketch request on a real build
                // fails with this message, whatever else is wrong.
                if (sketch && !dryRun)
                {
                    throw new ModelEditValidationException(
                        "sketch=true is a dry-run picture of the planned joint: use it with dryRun=true (nothing is built then).");
                }
                // preview reaches validation only on a dry run, so preview=true with dryRun=false
                // is dropped rather than refused, unlike sketch.
                var spec = SpliceValidation.Validate(first, second, gap, maxGap, maxFit, allowDifferentProfiles,
                    flangePlates, webPlates, plateMaterial, allowExisting, preview: dryRun && preview);
                // When the client can be asked, this refusal is skipped and confirm may stay
                // false.
                if (!dryRun && !confirm && !_questions.CanAsk)
                {
                    throw new ModelEditValidationException(
                        "Refused: dryRun=false needs confirm=true - both members are fitted (changed) and plates and bolts created. Run with dryRun=true first and check the plates, bolts and edge distances with the user.");
                }
                // Sketch is set only on a dry run; the default commit message is used when none is
                // given.
                return Execute(spec with { Sketch = dryRun && sketch }, dryRun, confirm, commit, commitMessage ?? "MCP: build splice connection");
            }))));

    // Same size for flange and web plates so the bolt standard is unambiguous.
    private static double? OneSize(params double?[] sizes)
    {
        // Nulls, zeros and negatives are dropped and repeats collapse. (24, 24) gives 24, (24, 20)
        // gives null, and (null, 0) gives null.
        var sized = sizes.Where(s => s is > 0).Select(s => s!.Value).Distinct().ToList();
        return sized.Count == 1 ? sized[0] : null;
    }

    /// <summary>
    /// The result's PlannedGeometry and SketchInput feed the sketch. The two callbacks copy the
    /// record: one appends a note to Checks and sets SketchLegend, the other appends a warning to
    /// Warnings.
    /// </summary>
    private CallToolResult SketchResult(SpliceConnectionResultDto result)
        => ConnectionSketchResults.Build(result, result.PlannedGeometry, result.SketchInput,
            (r, note, legend) => r with { Checks = r.Checks.Append(note).ToArray(), SketchLegend = legend },
            (r, warning) => r with { Warnings = r.Warnings.Append(warning).ToArray() },
            ToolName, _features, _sketches, _logger);

    /// <summary>
    /// Runs inside the model session. Each plate group that is present gets its bolt standard
    /// resolved and its bolt tolerance applied from the model and library settings before building.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SpliceConnectionResultDto Execute(SpliceConnectionSpec spec, bool dryRun, bool confirm, bool commit, string commitMessage)
        => _modelService.Execute(ToolName, (Model model) =>
        {
            // Collects the notes from both standard resolution and tolerance resolution, flange
            // first, then web.
            var resolutionNotes = new List<string>();
            if (spec.Flange is { } flange)
            {
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(
                    model, _librarySettings, flange.Standard, "flangePlates.standard");
                // The spec record is replaced, not mutated. WithBoltTolerance receives
                // resolutionNotes and runs inside this initializer, so any tolerance note lands
                // before the flange standard note added on the next line.
                spec = spec with { Flange = flange with { Standard = resolved.Value, BoltOptions = ProjectStandardsOperations.WithBoltTolerance(
                    model, _librarySettings, flange.BoltOptions, resolutionNotes, "flange bolts: boltOptions.tolerance") } };
                if (resolved.Note is not null) resolutionNotes.Add($"flange bolts: {resolved.Note}");
            }
            // Same resolution for the web plates, under the webPlates.standard label.
            if (spec.Web is { } web)
            {
                var resolved = ProjectStandardsOperations.ResolveBoltStandard(
                    model, _librarySettings, web.Standard, "webPlates.standard");
                spec = spec with { Web = web with { Standard = resolved.Value, BoltOptions = ProjectStandardsOperations.WithBoltTolerance(
                    model, _librarySettings, web.BoltOptions, resolutionNotes, "web bolts: boltOptions.tolerance") } };
                if (resolved.Note is not null) resolutionNotes.Add($"web bolts: {resolved.Note}");
            }
            // The builder sees only the resolved spec, never the caller's raw standard or
            // tolerance.
            var built = SpliceConnectionOperations.Build(model, spec, dryRun, confirm, commit, commitMessage, _logger);
            // With no notes, the builder's result is returned as is; otherwise the notes are
            // placed ahead of its own checks.
            return resolutionNotes.Count == 0 ? built
                : built with { Checks = resolutionNotes.Concat(built.Checks).ToList() };
        });
}
