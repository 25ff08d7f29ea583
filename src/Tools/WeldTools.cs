/*
 * Exposes two MCP tools over existing welds, one that reads them and one that changes them. Each
 * tool body runs inside OutputToolRunner.Run and checks its input first: GetWelds normalizes its
 * ids with a limit of 50, and ModifyWelds turns its rows into WeldEditSpec values. Only then does
 * a private NoInlining method call _modelService.Execute, whose lambda hands the model to
 * WeldReadOperations.Get or WeldEditOperations.Modify. ModifyWelds passes dryRun (true when
 * omitted), commit and a commit message, which is given a fixed default text when it is null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>Reading and changing existing welds.</summary>
[McpServerToolType]
public sealed class WeldTools
{
    /// <summary>
    /// The only route to the model; both Execute wrappers go through it.
    /// </summary>
    private readonly TeklaModelService _modelService;
    private readonly Microsoft.Extensions.Logging.ILogger<WeldTools> _logger;

    /// <summary>
    /// Both dependencies come from the caller and are only stored.
    /// </summary>
    public WeldTools(
        TeklaModelService modelService,
        Microsoft.Extensions.Logging.ILogger<WeldTools> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    /// <summary>The welds of parts and welds, read-only.</summary>
    [McpServerTool(Name = "obdedor_get_welds",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [ToolSearchTerms(
        "list welds, weld sizes, weld schedule, which welds does this part have, check weld "
        + "size, shop or site weld, weld type, weld symbol, polygon weld points, weld all "
        + "round, weld number, weld numbering prefix")]
    [Description(
        "Reads existing welds (Weld and PolygonWeld): GUID, id, kind, the main and secondary "
        + "part (name, profile), shopWeld, sizeAbove/sizeBelow, typeAbove/typeBelow (Tekla "
        + "WeldTypeEnum names), angleAbove/angleBelow, aroundWeld, contourAbove/contourBelow, "
        + "finishAbove/finishBelow, preparation, referenceText, weldNumber and its prefix, the "
        + "position and direction of a Weld, and the points of a PolygonWeld in GLOBAL "
        + "coordinates. Give parts and/or welds: a part contributes every weld attached to it, "
        + "a weld itself; each weld is listed once. With describeSpan=true each Weld also says "
        + "which face of the main part its built span lies on, its direction and length (costs "
        + "a solid read per weld, so use it for a few welds). Read-only. Up to 50 objects and "
        + "300 welds (more is refused, never truncated). Use it before obdedor_modify_welds.")]
    public WeldsResultDto GetWelds(
        [Description("GUIDs or IDs of parts or welds (max 50). Omit to use the current Tekla "
            + "selection; an empty list is refused.")]
        IReadOnlyList<string>? guids = null,
        [Description("If true, also describe where each Weld's built span lies on the main "
            + "part (a solid read per weld).")]
        bool describeSpan = false,
        [Description("If true, list every weld field, also those at Tekla's default (the "
            + "empty below side, angles 0, NONE contour, finish and preparation, empty "
            + "referenceText, aroundWeld false). Default false leaves them out.")]
        bool full = false) =>
        OutputToolRunner.Run(_logger, "obdedor_get_welds", () =>
        {
            // Passes 50 as the limit to the shared normalizer. This happens before Execute, so
            // rejected ids never reach the model service.
            var normalized = ModelEditValidation.NormalizeGuidsOrSelection(guids, 50);
            // describeSpan and full go through unchanged and are read only by
            // WeldReadOperations.Get.
            return ExecuteGet(normalized, describeSpan, full);
        });

    /// <summary>Changes existing welds in place, dry run by default.</summary>
    [McpServerTool(Name = "obdedor_modify_welds",
        ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
    [ToolSearchTerms(
        "change weld size, change weld type, make weld a site weld, make weld a shop weld, "
        + "edit weld, modify welds, weld reference text, change fillet size, weld angle, "
        + "weld all round, change weld position, weld on the other face")]
    [Description(
        "Changes properties of EXISTING welds (Weld and PolygonWeld) in place, keeping each "
        + "weld's GUID and ID: never delete and recreate a weld to change its size or type. One "
        + "row per weld in welds: guid plus any of sizeAbove, sizeBelow (mm), typeAbove, "
        + "typeBelow (fillet, square_butt, bevel_butt, v_butt, u_butt, j_butt, plug, slot, "
        + "spot, seam, edge, none, partial_penetration_bevel_fillet, "
        + "partial_penetration_square_fillet, or the WELD_TYPE_ member name), shopWeld (false "
        + "= site), referenceText, angleAbove, angleBelow (degrees), aroundWeld (true = all "
        + "round), position (PLUS_X ... MINUS_Z; a plain Weld only, refused on a PolygonWeld); "
        + "only the fields given change. Changing shopWeld can change assembly membership: the "
        + "result reports the secondary's assembly main part before and after. Each weld is "
        + "read back with before and after values. A row that changes nothing is refused. Up "
        + "to 50 welds. dryRun defaults to TRUE: it lists current and intended values per "
        + "field. Read the welds first with obdedor_get_welds. Details: "
        + "tekla://knowledge/bolt-and-weld-tools.")]
    public WeldEditResultsDto ModifyWelds(
        [Description(
            "Welds to change, 1-50 rows: {guid, sizeAbove?, sizeBelow?, typeAbove?, typeBelow?, "
            + "shopWeld?, referenceText?, angleAbove?, angleBelow?, aroundWeld?, position?}. "
            + "Unknown keys are refused; a row must change something.")]
        IReadOnlyList<WeldEditInputDto> welds,
        [Description("If true (the default), only report current and intended values; nothing "
            + "is modified. Pass false to apply.")]
        bool dryRun = true,
        [Description("Commit at the end (one undo step).")] bool commit = false,
        [Description("Commit message (with commit=true).")] string? commitMessage = null) =>
        OutputToolRunner.Run(_logger, "obdedor_modify_welds", () =>
        {
            // All rows are validated into specs before any model call, so one invalid row stops
            // the whole call before Execute is reached.
            var specs = WeldEditValidation.Validate(welds);
            // A null commitMessage becomes "MCP: modify welds". The message is passed even when
            // commit is false; the operation decides whether it is used.
            return ExecuteModify(specs, dryRun, commit, commitMessage ?? "MCP: modify welds");
        });

    /// <summary>
    /// NoInlining keeps the Execute call in a frame of its own, apart from the tool method. The
    /// read passes no logger, unlike ExecuteModify.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private WeldsResultDto ExecuteGet(List<string> guids, bool describeSpan, bool full) =>
        _modelService.Execute<WeldsResultDto>("obdedor_get_welds",
            model => WeldReadOperations.Get(model, guids, describeSpan, full));

    /// <summary>
    /// dryRun keeps its default of true from ModifyWelds, so a call that omits it reaches Modify
    /// with dryRun set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private WeldEditResultsDto ExecuteModify(
        List<WeldEditSpec> specs, bool dryRun, bool commit, string commitMessage) =>
        _modelService.Execute<WeldEditResultsDto>("obdedor_modify_welds",
            model => WeldEditOperations.Modify(model, specs, dryRun, commit, commitMessage, _logger));
}
