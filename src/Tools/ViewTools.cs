/*
 * Lists the model's views through a single read-only tool. GetViews hands ExecuteGetViews to
 * OutputToolRunner.Run under the tool name. ExecuteGetViews then runs
 * ViewWorkAreaOperations.ListViews through the model service's Execute, which supplies the model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Exposes a model's views - which parts each one shows, and its work area.
/// </summary>
[McpServerToolType]
public sealed class ViewTools
{
    private readonly TeklaModelService _modelService;
    private readonly ILogger<ViewTools> _logger;

    public ViewTools(TeklaModelService modelService, ILogger<ViewTools> logger)
    {
        _modelService = modelService;
        _logger = logger;
    }

    [McpServerTool(Name = "obdedor_get_views", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists the model views (open and saved; visible = open in Tekla). For each OPEN view: its work area (global mm box), its view depth and partsNotInside, the parts not shown whole: Tekla draws nothing outside a view work area or beyond a 3D view depth, so a view can show only part of a complete model. partsOutsideDepth counts the parts beyond the depth (for a plan, elevation or section its slice, on purpose). Fix it with obdedor_fit_work_area.")]
    public IReadOnlyList<ViewDto> GetViews()
    {
        return OutputToolRunner.Run(_logger, "obdedor_get_views", ExecuteGetViews);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IReadOnlyList<ViewDto> ExecuteGetViews()
    {
        // ListViews is passed as a method group, so it receives the model that Execute provides;
        // the name given here matches the one passed to OutputToolRunner.Run.
        return _modelService.Execute("obdedor_get_views", ViewWorkAreaOperations.ListViews);
    }
}
