/*
 * Exposes the read-only bolt catalog tool. The MCP entry point turns the caller's filters into a
 * BoltCatalogQuery, then reads the catalog from the open model through the shared model service.
 * OutputToolRunner.Run wraps both steps, so an exception from validation is handled the same way
 * as one from the model read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;


namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// <c>obdedor_get_bolt_catalog</c>: read-only view of the bolt materials in the open model.
    /// </summary>
    [McpServerToolType]
    public sealed class BoltCatalogTools
    {
        /// <summary>
        /// Every catalog read goes through this service; this class never opens the model itself.
        /// </summary>
        private readonly TeklaModelService _modelService;
        private readonly ILogger<BoltCatalogTools> _logger;

        /// <summary>
        /// Both dependencies arrive through the constructor and are kept unchanged for the life of
        /// the instance; neither is null-checked here.
        /// </summary>
        public BoltCatalogTools(TeklaModelService modelService, ILogger<BoltCatalogTools> logger)
        {
            _modelService = modelService;
            _logger = logger;
        }

        /// <summary>
        /// These flags tell MCP clients that the tool only reads, changes nothing, gives the same
        /// answer for the same model and reaches no outside system.
        /// </summary>
        [McpServerTool(Name = "obdedor_get_bolt_catalog", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("which bolt standards exist, bolt catalog, bolt sizes and lengths, list bolt standards, what bolt grades are there, is M24 available in 7990, longest bolt length, anchor rod lengths, stud catalog")]
        [Description(
            "Lists the open model's bolt catalog: every bolt standard (Tekla's 'grade', e.g. 7990, " +
            "4014, EN14399-4) with its sizes (diameter mm), BOLT or STUD, and the catalog lengths per " +
            "size. allStandards always names every standard in the catalog. Filters: standard (exact " +
            "name, case-insensitive; when none is exact, every standard containing it), size (diameter " +
            "mm, within 0.1), type bolt | stud | all (default all). Lengths are listed when standard or " +
            "size is given (else only count, min and max per size; includeLengths overrides). At most maxRows " +
            "size rows (default 200); truncated=true says more matched. The bolt standard given to " +
            "obdedor_project_standards, obdedor_create_bolt_group, obdedor_modify_bolt_groups and the connection " +
            "builders must be one of these names, with a size it has; a bolt longer than the longest " +
            "catalog length cannot be built at that length. Read-only.")]
        public BoltCatalogResultDto GetBoltCatalog(
            [Description("Bolt standard to show: an exact name (case-insensitive), or part of one when no name is exact. Omit for every standard.")] string standard = null,
            [Description("Bolt diameter, mm (e.g. 20 for M20). Omit for every size.")] double? size = null,
            [Description("bolt | stud | all (default all).")] string type = null,
            [Description("List every catalog length per size. Default: true when standard or size is given, else false (count, min and max only).")] bool? includeLengths = null,
            [Description("Maximum size rows to return, 1-2000. Default 200.")] int maxRows = 200)
        {
            // Validation runs inside the runner's delegate, so a rejected filter is reported
            // through the same path as a failure in the model read.
            return OutputToolRunner.Run(_logger, "obdedor_get_bolt_catalog", () =>
            {
                // The arguments are checked before the model is touched, and the resulting query
                // carries everything the catalog read needs.
                BoltCatalogQuery query = BoltCatalogView.Validate(standard, size, type, includeLengths, maxRows);
                return ExecuteGet(query);
            });
        }

        /// <summary>
        /// Marked NoInlining, so this call stays in its own frame and is never merged into the tool
        /// method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BoltCatalogResultDto ExecuteGet(BoltCatalogQuery query)
        {
            // The operation name given to Execute matches the tool name, and the model passed to
            // the lambda is whatever the service supplies for this call.
            return _modelService.Execute("obdedor_get_bolt_catalog", model => BoltCatalogOperations.Get(model, query));
        }
    }
}
