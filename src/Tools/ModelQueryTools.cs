/*
 * Exposes four read-focused Model Context Protocol tools over an open Tekla model: an object
 * filter, a quantity takeoff, a selection summary and a bulk property read. Each public tool
 * method runs its work through OutputToolRunner.Run with the logger and tool name. Inside that, it
 * builds or normalizes the arguments, clamping counts and validating criteria, before any model
 * access. It then calls a matching private Run method, which hands a lambda to
 * _modelService.Execute under the same tool name. That lambda delegates to ModelQueryOperations,
 * logs a one-line summary of the resulting DTO and returns it unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Query tools for the model (filter, quantity takeoff, selection summary,
/// bulk properties). They never modify the model; the filter can only change
/// the selection in the model view.
/// </summary>
[McpServerToolType]
public sealed class ModelQueryTools
{
    /// <summary>
    /// Shared by every operator parameter of both the filter and the takeoff tool, so the two tools
    /// describe their operators the same way.
    /// </summary>
    const string OperatorDescription = "equals (default), contains, startsWith or notEquals; case-insensitive.";

    /// <summary>
    /// Appended to FilterToolDescription, so the parts-only rule reaches the client inside the
    /// filter tool's own description.
    /// </summary>
    const string PartsOnlyNote = "Property criteria apply to parts only (BEAM, POLYBEAM, CONTOUR_PLATE, PLATE, PART); combining them " +
        "with ASSEMBLY, BOLT_GROUP, WELD or a rebar type is refused. To find bolt groups by size, standard, " +
        "tolerance or site/workshop use obdedor_find_bolt_groups.";

    /// <summary>
    /// The same constant names the tool attribute, the OutputToolRunner call and the
    /// _modelService.Execute call, so renaming the tool here keeps all three in step.
    /// </summary>
    const string FilterToolName = "obdedor_filter_objects";

    /// <summary>
    /// Built by concatenating constants at compile time, which is why PartsOnlyNote can be joined
    /// with + and still be used inside an attribute.
    /// </summary>
    const string FilterToolDescription = "Finds model objects matching an objectType and/or AND-ed part property criteria (name, profile, " +
        "material, partClass, finish, each with its own operator). Every candidate is re-checked, so matching is exact and " +
        "case-insensitive. For OR-groups, numeric operators, UDAs or report attributes use obdedor_advanced_filter. Scans the whole " +
        "model, any size (totalMatched); later pages reuse that scan. The list is paged (maxResults per page, ordered by object ID); " +
        "truncated=true means more matched: call again with offset=nextOffset. " + PartsOnlyNote;

    /// <summary>
    /// Passed to the ToolSearchTerms attribute on FilterObjects as extra phrases a client can match
    /// the tool by.
    /// </summary>
    const string TermsFindAllPartsMatchingCriteria = "find all parts matching criteria, search the model by material grade profile class or name, " +
        "which objects are made of a given steel grade, list every column or beam of a type";

    const string DescriptionObjectTypeSpecificFilterObjects = "BEAM, POLYBEAM, CONTOUR_PLATE, PLATE, PART, ASSEMBLY, BOLT_GROUP, WELD, " +
        "SINGLE_REBAR, REBAR_GROUP or REBAR_MESH. Omit for any type.";

    const string DescriptionName = "Part name to match.";

    const string DescriptionProfileFilterObjects = "Part profile to match, e.g. HEA200.";

    const string MaterialDescription = "Part material to match, e.g. S355.";

    const string DescriptionPartClassFilterObjects = "Part class to match.";

    const string DescriptionFinishFilterObjects = "Part finish to match.";

    /// <summary>
    /// Only describes selectInModel to the client; the selection itself is passed straight through
    /// to ModelQueryOperations.FilterObjects.
    /// </summary>
    const string DescriptionSelectInModel = "If true, selects EVERY match in the model view (not only the returned page; selectedCount " +
        "says how many), up to 100,000 matches, above which it is refused.";

    /// <summary>
    /// The stated 1-1000 range is the one ClampInt applies to maxResults in FilterObjects.
    /// </summary>
    const string DescriptionMaxResultsPage = "Maximum object summaries per page (totalMatched still counts all), 1-1000.";

    /// <summary>
    /// The offset is clamped to zero or more before use, so a negative value behaves like 0.
    /// </summary>
    const string DescriptionOffsetListInIdOrder = "Objects to skip, in ID order: pass the previous nextOffset.";

    /// <summary>
    /// Structured logging template; its placeholders are filled by position with TotalMatched,
    /// ObjectsScanned, Truncated and the count of returned objects.
    /// </summary>
    const string LogFilterCompleted = "obdedor_filter_objects -> {Matched} matched / {Scanned} scanned (truncated={Truncated}), {Returned} returned.";

    const string GetQuantityTakeoffToolName = "obdedor_get_quantity_takeoff";

    const string GetQuantityTakeoffToolDescription = "Totals part quantities (count, WEIGHT, LENGTH, AREA, VOLUME) grouped by part " +
        "attributes (groupBy, default profile + material). scope: 'selected' (default: only the parts selected in Tekla, NOT the model; " +
        "for the model's total weight use 'all'; scopeNotice in the result states what was totalled), 'all', or 'filter' (the criteria " +
        "params, as in obdedor_filter_objects; part objectTypes only). Units are whatever Tekla's report properties return for the open " +
        "model, as in its own reports, not a fixed kg/mm. Groups come largest count first, capped at maxGroups (totalGroups gives the " +
        "full count). A part whose value could not be read counts with 0 (partsWithMissingProperties). groupBy assemblyPosition / " +
        "partPosition groups by position mark (ASSEMBLY_POS / PART_POS), which is only right after numbering: notes say when numbering " +
        "is not up to date or parts have no mark yet (run obdedor_run_numbering first). Reads every matching part, any model size " +
        "(truncated only if the scan stopped).";

    const string TermsHowMuchSteelIsInTheModel = "how much steel is in the model, total tonnage, total weight, bill of quantities, " +
        "material takeoff, how many parts, summarise quantities by profile or material, weight summary";

    const string DescriptionScopeGetQuantityTakeoff = "selected (default), all or filter.";

    const string DescriptionGroupByGetQuantityTakeoff = "One or more of: profile, material, class, name, finish, assemblyPosition " +
        "(ASSEMBLY_POS), partPosition (PART_POS). Default [profile, material]. Position marks need numbering to be up to date.";

    const string DescriptionScopeGetQuantityTakeoffObjectType = "scope=filter only: BEAM, POLYBEAM, CONTOUR_PLATE, PLATE or PART.";

    const string DescriptionScopeGetQuantityTakeoffName = "scope=filter only: part name.";

    const string DescriptionScopeGetQuantityTakeoffProfile = "scope=filter only: part profile.";

    const string DescriptionScopeGetQuantityTakeoffMaterial = "scope=filter only: part material.";

    const string DescriptionScopeGetQuantityTakeoffPart = "scope=filter only: part class.";

    const string DescriptionScopeGetQuantityTakeoffFinish = "scope=filter only: part finish.";

    /// <summary>
    /// Matches the 1-5000 clamp applied to maxGroups before the takeoff runs.
    /// </summary>
    const string DescriptionMaxGroups = "Maximum groups to return, 1-5000.";

    /// <summary>
    /// Placeholders are filled by position: scope, returned groups, total groups, total part count,
    /// scanned objects and the truncated flag.
    /// </summary>
    const string LogQuantityTakeoffCompleted = "obdedor_get_quantity_takeoff({Scope}) -> {Groups}/{TotalGroups} group(s), {Total} part(s) / " +
        "{Scanned} scanned (truncated={Truncated}).";

    const string GetSelectionSummaryToolName = "obdedor_get_selection_summary";

    const string GetSelectionSummaryToolDescription = "Summarizes the objects currently selected in the Tekla model view: total count, " +
        "count by object type, total part WEIGHT (units as reported by Tekla for the open model), and a sample of the first objects " +
        "(up to sampleSize). Counts the whole selection; truncated says when 60 s ran out before every weight was read.";

    /// <summary>
    /// The 1-200 range is enforced by ClampInt in GetSelectionSummary, not only stated here.
    /// </summary>
    const string DescriptionMaxLimitResult = "Maximum number of object summaries to include in the sample. Clamped to 1-200.";

    const string LogSelectionSummaryCompleted = "obdedor_get_selection_summary -> {Total} selected across {Types} type(s), weight={Weight}.";

    const string GetPropertiesBulkToolName = "obdedor_get_properties_bulk";

    const string DescriptionGetPropertiesBulkTool = "Reads the given report properties for many objects (by GUID) in one call \u2014 a " +
        "compact table, one row per object, plus a notFound list for GUIDs that did not resolve to a model object. Number (WEIGHT, " +
        "LENGTH), integer and text properties (PROFILE, NAME, PART_POS, ASSEMBLY_POS) are all read: numbers come back as numbers, text " +
        "as strings. A name an object did not return (not a report property of that type, misspelt, or empty) is listed in that row's " +
        "unread, never silently dropped. For a bolt group, TOLERANCE/BOLT_TOLERANCE, BOLT_SIZE/DIAMETER/SIZE, BOLT_STANDARD/STANDARD, " +
        "BOLT_TYPE and NUMBER_OF_BOLTS/BOLT_COUNT that the report does not return are read from the group's own settings and named in " +
        "that row's apiFields (to count or select bolt groups by them, use obdedor_find_bolt_groups). Faster than calling " +
        "obdedor_get_object_properties once per object: each object's properties are read with batched round trips (numbers first, then " +
        "integers and text only for what is still missing), and this avoids one MCP tool call per object. Duplicate GUIDs are " +
        "collapsed first; maximum 1,000 distinct GUIDs per call.";

    /// <summary>
    /// The 1,000 limit here matches the cap passed to ModelEditValidation.NormalizeGuids in
    /// GetPropertiesBulk.
    /// </summary>
    const string DescriptionGuids = "GUIDs of the objects to read, as returned by other obdedor_* tools. Maximum 1,000 distinct GUIDs; " +
        "duplicates are collapsed before that cap is applied.";

    const string DescriptionDefaultReportProperties = "Report property names to read for every object, e.g. WEIGHT, VOLUME, AREA, " +
        "LENGTH, HEIGHT, WIDTH, COG_X, COG_Y, COG_Z, PROFILE, NAME, PART_POS, ASSEMBLY_POS. Defaults to WEIGHT, LENGTH, AREA, VOLUME.";

    const string LogPropertiesBulkCompleted = "obdedor_get_properties_bulk -> {Found} found, {NotFound} not found.";

    /// <summary>
    /// Set once in the constructor and used by every Run method to reach the open model.
    /// </summary>
    TeklaModelService _modelService;

    /// <summary>
    /// Used both by OutputToolRunner.Run and for the completion log line of each tool.
    /// </summary>
    ILogger<ModelQueryTools> _logger;

    /// <summary>
    /// Both dependencies come from the caller; nothing here checks them for null.
    /// </summary>
    public ModelQueryTools(TeklaModelService modelService, ILogger<ModelQueryTools> logger)
    {
        _modelService = modelService;

        _logger = logger;
    }

    /// <summary>
    /// ReadOnly is false because selectInModel can change the model view's selection, even though
    /// no model object is altered.
    /// </summary>
    [McpServerTool(Name = FilterToolName, ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false), Description(FilterToolDescription)]
    [ToolSearchTerms(TermsFindAllPartsMatchingCriteria)]
    public FilterResultDto FilterObjects(
        [Description(DescriptionObjectTypeSpecificFilterObjects)]
           string? objectType = null,
        [Description(DescriptionName)]
           string? name         = null,
        [Description(OperatorDescription)]
           string? nameOperator = "equals",
        [Description(DescriptionProfileFilterObjects)]
           string? profile = null,
        [Description(OperatorDescription)]
           string? profileOperator = "equals",
        [Description(MaterialDescription)]
           string? material = null,
        [Description(OperatorDescription)]
           string? materialOperator = "equals",
        [Description(DescriptionPartClassFilterObjects)]
           string? partClass = null,
        [Description(OperatorDescription)]
           string? classOperator = "equals",
        [Description(DescriptionFinishFilterObjects)]
           string? finish = null,
        [Description(OperatorDescription)]
           string? finishOperator = "equals",
        [Description(DescriptionSelectInModel)]
           bool selectInModel = false,
        [Description(DescriptionMaxResultsPage)]
           int maxResults = 200,
        [Description(DescriptionOffsetListInIdOrder)]
           int offset = 0)
    {
        // Everything runs inside OutputToolRunner.Run, including argument validation, so a refused
        // argument passes through the same runner as a model failure.
        return OutputToolRunner.Run(_logger, FilterToolName, () => 
        {
            // The criteria object is built from all eleven arguments even when most are null; each
            // operator defaults to "equals" when the caller omits it.
            var criteria = ModelQueryOperations.BuildCriteria(
                 objectType,
                 name,
                 nameOperator,
                 profile,
                 profileOperator,
                 material,
                 materialOperator,
                 partClass,
                 classOperator,
                 finish,
                 finishOperator);

           // Checked before any model access, so an objectType that cannot be combined with the
           // given property criteria never reaches _modelService.
           ModelQueryOperations.ValidateFilterObjectType(criteria);

           // For example, maxResults 0 becomes 1 and 5000 becomes 1000.
           var clampedMax = ModelQueryOperations.ClampInt(maxResults, 1, 1000);
           
           // Offset is clamped to 0..int.MaxValue, so -5 becomes 0 while any non-negative value
           // passes unchanged.
           return RunFilterObjects(criteria, selectInModel, clampedMax, ModelQueryOperations.ClampInt(offset, 0, int.MaxValue));
        });
    }

    /// <summary>
    /// Kept as a separate, non-inlined method so the model work sits apart from the argument
    /// handling in FilterObjects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    FilterResultDto RunFilterObjects(
           ModelQueryOperations.PartCriteria criteria,
           bool selectInModel,
           int maxResults,
           int offset) =>
        _modelService.Execute(FilterToolName, (Model model) =>
        {
            // All scanning, matching, paging and optional selection happen in
            // ModelQueryOperations.FilterObjects; this method only wraps and logs it.
            var result = ModelQueryOperations.FilterObjects(
                          model,
                          criteria,
                          selectInModel,
                          maxResults,
                          offset);

            // Logs the full match count next to the page size, so a truncated page shows up as
            // Returned being smaller than Matched.
            _logger.LogInformation(LogFilterCompleted, result.TotalMatched, result.ObjectsScanned, result.Truncated, result.Objects.Count);

            return result;
        });

    /// <summary>
    /// Marked ReadOnly, unlike the filter tool, because the takeoff only reads part values and
    /// never touches the selection.
    /// </summary>
    [McpServerTool(Name = GetQuantityTakeoffToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(GetQuantityTakeoffToolDescription)]
    [ToolSearchTerms(TermsHowMuchSteelIsInTheModel)]
    public QuantityTakeoffDto GetQuantityTakeoff(
        [Description(DescriptionScopeGetQuantityTakeoff)]
           string scope = "selected",
        [Description(DescriptionGroupByGetQuantityTakeoff)]
           IReadOnlyList<string>? groupBy    = null,
        [Description(DescriptionScopeGetQuantityTakeoffObjectType)]
           string? objectType   = null,
        [Description(DescriptionScopeGetQuantityTakeoffName)]
           string? name         = null,
        [Description(OperatorDescription)]
           string? nameOperator = "equals",
        [Description(DescriptionScopeGetQuantityTakeoffProfile)]
           string? profile   = null,
        [Description(OperatorDescription)]
           string? profileOperator = "equals",
        [Description(DescriptionScopeGetQuantityTakeoffMaterial)]
           string? material = null,
        [Description(OperatorDescription)]
           string? materialOperator = "equals",
        [Description(DescriptionScopeGetQuantityTakeoffPart)]
           string? partClass = null,
        [Description(OperatorDescription)]
           string? classOperator = "equals",
        [Description(DescriptionScopeGetQuantityTakeoffFinish)]
           string? finish   = null,
        [Description(OperatorDescription)]
           string? finishOperator = "equals",
        [Description(DescriptionMaxGroups)]
           int maxGroups = 500)
    {
        return OutputToolRunner.Run(_logger, GetQuantityTakeoffToolName, () => 
        {
            // Criteria are built for every scope, but only the filter scope validates them.
            var criteria = ModelQueryOperations.BuildCriteria(objectType,
                                                              name,
                                                              nameOperator,
                                                              profile,
                                                              profileOperator,
                                                              material,
                                                              materialOperator,
                                                              partClass,
                                                              classOperator,
                                                              finish,
                                                              finishOperator);

            // The scope test trims and ignores case, so " Filter " counts as filter; a null scope
            // becomes empty here and skips validation.
            if (string.Equals((scope ?? string.Empty).Trim(), "filter", StringComparison.OrdinalIgnoreCase))
            {
                // Only the filter scope is restricted to part object types; selected and all never
                // check the criteria.
                ModelQueryOperations.ValidateTakeoffObjectType(criteria);
            }

            // For example, maxGroups 10000 becomes 5000 and -1 becomes 1.
            var clampedMax = ModelQueryOperations.ClampInt(maxGroups, 1, 5000);

            // Only a null scope is replaced, with "selected"; any other value is passed as given,
            // untrimmed, and groupBy stays null when omitted.
            return RunGetQuantityTakeoff(
                scope ?? "selected",
                criteria,
                groupBy,
                clampedMax);
            
        });
    }

    /// <summary>
    /// Same pattern as RunFilterObjects: the model work runs inside _modelService.Execute under the
    /// tool's name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    QuantityTakeoffDto RunGetQuantityTakeoff(
        string scope,
        ModelQueryOperations.PartCriteria criteria,
        IReadOnlyList<string>? groupBy,
        int maxGroups) =>
        _modelService.Execute(GetQuantityTakeoffToolName, (Model model) =>
        {
            // Grouping, totalling and capping to maxGroups are all done by
            // ModelQueryOperations.GetQuantityTakeoff.
            var result = ModelQueryOperations.GetQuantityTakeoff(model, scope, criteria, groupBy, maxGroups);

            // Groups.Count against TotalGroups shows in the log whether the maxGroups cap cut the
            // list.
            _logger.LogInformation(
                LogQuantityTakeoffCompleted,
                scope,
                result.Groups.Count,
                result.TotalGroups,
                result.TotalCount,
                result.ObjectsScanned,
                result.Truncated);

            return result;
        });

    [McpServerTool(Name = GetSelectionSummaryToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(GetSelectionSummaryToolDescription)]
    public SelectionSummaryDto GetSelectionSummary(
        [Description(DescriptionMaxLimitResult)]
           int sampleSize = 20)
    {
        // The only argument is clamped before the model is touched; for example, 500 becomes 200
        // and 0 becomes 1.
        return OutputToolRunner.Run(_logger, GetSelectionSummaryToolName, () =>
        {
            return RunGetSelectionSummary(
                ModelQueryOperations.ClampInt(sampleSize, 1, 200));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    SelectionSummaryDto RunGetSelectionSummary(int sampleSize) =>
        _modelService.Execute(GetSelectionSummaryToolName, (Model model) =>
        {
            // Reads the current model selection through ModelQueryOperations; sampleSize only
            // limits the sample, not the counts.
            var result = ModelQueryOperations.GetSelectionSummary(model, sampleSize);

            // CountsByType.Count is logged as the number of distinct object types in the
            // selection.
            _logger.LogInformation(LogSelectionSummaryCompleted, result.TotalCount, result.CountsByType.Count, result.TotalWeight);

            return result;
        });

    /// <summary>
    /// Marked ReadOnly and Idempotent, since repeated calls with the same GUIDs only read
    /// properties.
    /// </summary>
    [McpServerTool(Name = GetPropertiesBulkToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(DescriptionGetPropertiesBulkTool)]
    public BulkPropertiesResultDto GetPropertiesBulk(
        [Description(DescriptionGuids)]
           IReadOnlyList<string> guids,
        [Description(DescriptionDefaultReportProperties)]
           IReadOnlyList<string>? reportProperties = null)
    {
        return OutputToolRunner.Run(_logger, GetPropertiesBulkToolName, () => 
        {
            // GUIDs are normalized and capped at 1000 before the model service runs, and only this
            // normalized list reaches the model.
            var distinctGuids = ModelEditValidation.NormalizeGuids(
                guids,
                1000);
            
            // reportProperties is passed on as given, including null; no default list is applied
            // here.
            return RunGetPropertiesBulk(distinctGuids, reportProperties);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    BulkPropertiesResultDto RunGetPropertiesBulk(IReadOnlyList<string> guids, IReadOnlyList<string>? reportProperties) =>
        _modelService.Execute(GetPropertiesBulkToolName, (Model model) =>
        {
            // ModelQueryOperations.GetPropertiesBulk resolves each GUID and fills Rows and
            // NotFound.
            var result = ModelQueryOperations.GetPropertiesBulk(model, guids, reportProperties);

            // Logs how many GUIDs resolved to rows and how many did not.
            _logger.LogInformation(LogPropertiesBulkCompleted, result.Rows.Count, result.NotFound.Count);

            return result;
        });
}
