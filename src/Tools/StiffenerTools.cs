/*
 * Validates a request for web stiffeners on one member and hands it to the stiffener operations
 * inside the model service. AddStiffeners runs Validate and then Execute inside
 * OutputToolRunner.Run. Validate works without a model: it checks each station's shape, the
 * station count after expansion, the numeric ranges, the enum values with their defaults and the
 * part name, then returns a StiffenerSpec holding the raw station list. Execute passes that spec,
 * with dryRun, commit and the message kept outside it, to StiffenerOperations.AddStiffeners.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Transverse web stiffeners on an I-section member: contour plates between the flanges on
/// either or both sides of the web. Each station is a location (projected onto the centre line)
/// or the mid-planes of another member's flanges where that member's end meets this one.
/// See tekla://knowledge/bolt-and-weld-tools.
/// </summary>
[McpServerToolType]
public sealed class StiffenerTools
{
    /// <summary>
    /// Runs model work: Execute gives it a delegate that receives the open model.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly ILogger<StiffenerTools> _logger;

    public StiffenerTools(TeklaModelService modelService, ILogger<StiffenerTools> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    /// <summary>
    /// The MCP tool name, also the label for the runner and the model-service call.
    /// </summary>
    public const string ToolName = "obdedor_add_stiffeners";

    /// <summary>
    /// preview reaches the spec only on a dry run, so preview with dryRun=false is ignored. The
    /// default commit message is filled in here.
    /// </summary>
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), ToolSearchTerms(
        "web stiffener, transverse stiffener, column stiffener opposite the beam flanges, bearing stiffener under a point load, intermediate stiffener, stiffener plates between the flanges, stiffen the column at a moment connection, stiffener at a grid line, stiffener plate both sides of the web, full depth stiffener, snipe corner for the root radius")]
    [Description("Adds TRANSVERSE WEB STIFFENERS to an I/H-section beam or column: contour plates between the flanges, either side of the web, at stations along the member, sized from the member as built (flange inner face to flange inner face, web to edgeClearance short of the flange tip, web-side corners clipped 45 degrees by clip, mid-plane AT the station). A station is a location (projected onto the member) or opposite another member's flange(s) where that member's END meets this one. sides: both (default), left or right of the web looking from the member's start to its end with up upward. weldSize > 0 adds fillet shop welds (weldMode edges: polygon welds along the web and flange edges; plain: one weld, Tekla picks the face). REFUSED: a non-I profile, a station within thickness of another or of the member's ends, a clip over a third of the outstand, a plate or bolt group already there (allowExisting; a member there is only a WARNING: fit it first). dryRun defaults to TRUE: every plate's mid-thickness outline, facePlanes and plannedGeometry (preview=true draws them). Any failure deletes what the call created. Up to 20 stations (40 plates). Details: tekla://knowledge/bolt-and-weld-tools.")]
    public AddStiffenersResultDto AddStiffeners(
        [Description("GUID or Tekla ID of the beam or column to stiffen (an I/H section).")]
        string member,
        [Description("1-20 stations, each EXACTLY ONE of: {location: {x, y, z} | {grid: \"A/1\", z|level} | {frame: {part, from, along, up, side}}} (a point on or near the member, projected onto its centre line) or {opposite: {member: <guid|id>, flanges: top|bottom|both}} (stiffeners in line with that member's flange mid-planes where its end meets this member). Unknown keys are refused.")]
        IReadOnlyList<StiffenerStationDto> at,
        [Description("Plate thickness, mm (3-60). The profile is PL<thickness>.")]
        double thickness,
        [Description("Plate material. Default: the member's material.")]
        string? material = null,
        [Description("Part name. Default STIFFENER.")]
        string? name = null,
        [Description("Tekla class. Default: the member's class.")]
        string? partClass = null,
        [Description("both (default) | left | right: which side(s) of the web, looking along the member from its start to its end with up upward.")]
        string? sides = null,
        [Description("45-degree clip at the two web-side corners, mm. Default root radius + 5 (5 when the catalog gives no radius); 0 for none. Max a third of the outstand.")]
        double? clip = null,
        [Description("How far the plate stops short of the flange tip, mm. Default 5.")]
        double edgeClearance = 5,
        [Description("Fillet weld size, mm, both sides; 0 (default) = no welds.")]
        double weldSize = 0,
        [Description("edges (default): polygon welds along the web edge and both flange edges; plain: one plain weld per plate, face chosen by Tekla.")]
        string? weldMode = null,
        [Description("How far a location may lie outside the member's section (0 for a point on or inside it), and how far the opposite member's end may be from this member, mm. Default 50, max 1000.")]
        double tolerance = 50,
        [Description("Build even when an existing plate or bolt group sits where a stiffener goes. Default false: refused. A member in that space is a warning either way.")]
        bool allowExisting = false,
        [Description("Validate and report every plate that would be created; nothing is modified. Default TRUE.")]
        bool dryRun = true,
        [Description("Only with dryRun=true: draw the planned plates (orange) as temporary graphics in the model views. Returns previewGraphicIds; remove them with obdedor_visualize_objects action=clear (graphicIds). Default false.")]
        bool preview = false,
        [Description("Commit at the end (one undo step).")]
        bool commit = false,
        [Description("Commit message (with commit=true).")]
        string? commitMessage = null)
        => OutputToolRunner.Run(_logger, ToolName, () =>
        {
            var spec = Validate(member, at, thickness, material, name, partClass, sides, clip, edgeClearance, weldSize, weldMode, tolerance, allowExisting, preview: dryRun && preview);
            return Execute(spec, dryRun, commit, commitMessage ?? "MCP: add stiffeners");
        });

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so only one problem is reported
    /// per call. Nothing here touches the model: member IDs are checked for form, not existence.
    /// </summary>
    internal static StiffenerSpec Validate(
        string member, IReadOnlyList<StiffenerStationDto> at, double thickness, string? material, string? name,
        string? partClass, string? sides, double? clip, double edgeClearance, double weldSize, string? weldMode,
        double tolerance, bool allowExisting, bool preview)
    {
        // The member reference must be non-blank; it is normalised as a one-item list and the
        // single result taken.
        var target = ModelEditValidation.NormalizeGuids([ModelEditValidation.RequireText(member, "member")])[0];
        // This limit counts raw entries; the check after the loop limits the count after an
        // opposite entry expands.
        if (at is null || at.Count == 0 || at.Count > 20)
        {
            throw new ModelEditValidationException(
                "at needs 1 to 20 stations, each {location} or {opposite}.");
        }
        // Planned stations: a location counts 1, and an opposite entry counts 1, or 2 with
        // flanges=both.
        int stationCount = 0;
        for (int i = 0; i < at.Count; i++)
        {
            // A null entry is refused, with its index in the message.
            var station = at[i] ?? throw new ModelEditValidationException($"at[{i}] is null.");
            ModelEditValidation.RejectUnknownKeys(station.UnknownKeys, $"at[{i}]", "location, opposite");
            // Comparing the two null tests refuses both the case where both are set and the case
            // where neither is set.
            if ((station.Location is null) == (station.Opposite is null))
            {
                throw new ModelEditValidationException(
                    $"at[{i}]: give exactly one of location or opposite.");
            }
            if (station.Location is not null)
            {
                // A location is checked only for syntax here and counts once; continue skips the
                // opposite checks.
                GridSyntax.ValidateLocation(station.Location, $"at[{i}].location");
                stationCount++;
                continue;
            }
            // Opposite is non-null here, because the exclusive check above leaves only that case.
            var o = station.Opposite!;
            ModelEditValidation.RejectUnknownKeys(o.UnknownKeys, $"at[{i}].opposite", "member, flanges");
            string otherRef = ModelEditValidation.RequireText(o.Member, $"at[{i}].opposite.member");
            // Only the form of the reference is checked; whether that member exists is not known
            // at this point.
            if (!ModelEditValidation.IsWellFormedIdentifier(otherRef))
            {
                throw new ModelEditValidationException(
                    $"at[{i}].opposite.member '{otherRef}' is neither a well-formed GUID nor a Tekla object ID.");
            }
            // A missing flanges value defaults to "both". The parsed value is compared
            // case-insensitively.
            string flanges = ModelEditValidation.ParseEnum(o.Flanges, StiffenerPlanner.Flanges, "both", $"at[{i}].opposite.flanges");
            // For example, 12 entries of which 10 are opposite with both give 2 + 20 = 22
            // stations. That is refused below even though at.Count is 12.
            stationCount += string.Equals(flanges, "both", System.StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        }
        if (stationCount > 20)
        {
            throw new ModelEditValidationException(
                $"at expands to {stationCount} stations (an opposite entry with flanges=both is two); at most 20 per call.");
        }
        // Thickness must be finite and from 3 to 60 mm inclusive. The message formats the value
        // invariantly with one decimal at most, so 2.5 shows as "2.5" and 70 as "70".
        ModelEditValidation.RequireFinite(thickness, "thickness");
        if (thickness < 3 || thickness > 60)
        {
            throw new ModelEditValidationException(
                $"thickness must be between 3 and 60 mm (got {thickness.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}).");
        }
        // A null clip stays null in the spec. A given clip is only checked to be finite and
        // non-negative here, with no upper bound.
        if (clip is not null)
        {
            ModelEditValidation.RequireFinite(clip.Value, "clip");
            DetailValidation.RequireNonNegative(clip.Value, "clip");
        }
        ModelEditValidation.RequireFinite(edgeClearance, "edgeClearance");
        DetailValidation.RequireNonNegative(edgeClearance, "edgeClearance");
        // edgeClearance must lie from 0 to 100 mm.
        if (edgeClearance > 100)
        {
            throw new ModelEditValidationException("edgeClearance must be at most 100 mm.");
        }
        ModelEditValidation.RequireFinite(weldSize, "weldSize");
        DetailValidation.RequireNonNegative(weldSize, "weldSize");
        // weldSize must lie from 0 to 30 mm; 0 is accepted.
        if (weldSize > 30)
        {
            throw new ModelEditValidationException("weldSize must be at most 30 mm.");
        }
        ModelEditValidation.RequireFinite(tolerance, "tolerance");
        DetailValidation.RequireNonNegative(tolerance, "tolerance");
        // tolerance must lie from 0 to 1000 mm.
        if (tolerance > 1000)
        {
            throw new ModelEditValidationException("tolerance must be at most 1000 mm.");
        }
        // Missing values default to "both" for sides and "edges" for weldMode, each from the
        // planner's allowed list.
        string side = ModelEditValidation.ParseEnum(sides, StiffenerPlanner.Sides, "both", "sides");
        string weld = ModelEditValidation.ParseEnum(weldMode, StiffenerPlanner.WeldModes, "edges", "weldMode");
        // STIFFENER is used when OptionalText gives null. The length and control-character check
        // applies to the name after that default.
        string plateName = ModelEditValidation.OptionalText(name) ?? "STIFFENER";
        if (plateName.Length > 80 || plateName.Any(char.IsControl))
        {
            throw new ModelEditValidationException("name must be at most 80 characters without control characters.");
        }
        // material and partClass pass through OptionalText and may stay null in the spec. The
        // stations go in as given, not expanded.
        return new StiffenerSpec(target, at, thickness,
            ModelEditValidation.OptionalText(material), plateName,
            ModelEditValidation.OptionalText(partClass),
            side, clip, edgeClearance, weldSize, weld, tolerance, allowExisting, preview);
    }

    /// <summary>
    /// The spec, dry-run flag, commit flag, message and logger go to
    /// StiffenerOperations.AddStiffeners inside the model service; its result is returned
    /// unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private AddStiffenersResultDto Execute(StiffenerSpec spec, bool dryRun, bool commit, string commitMessage)
        => _modelService.Execute(ToolName, model =>
            StiffenerOperations.AddStiffeners(model, spec, dryRun, commit, commitMessage, _logger));
}
