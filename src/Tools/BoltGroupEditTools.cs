/*
 * Exposes two MCP tools over existing bolt groups: one changes their properties or BoltArray
 * layout, and the other reads them back. Each public method checks its arguments inside
 * OutputToolRunner.Run, then passes the GUID list from NormalizeGuidsOrSelection to a private
 * Execute method. That method runs the matching operation through the shared TeklaModelService. On
 * the modify path, the many optional arguments are first gathered into one BoltGroupEditSpec, so
 * the operation receives a single object that describes the requested change. Neither tool keeps
 * state between calls; each relies only on the injected service and logger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;


namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// obdedor_modify_bolt_groups and obdedor_get_bolt_groups: change existing bolt groups in place, and inspect them
    /// (their positions, spacings and the parts bolted), so a wrong bolt group can be fixed or checked
    /// without writing C#. A call that changes nothing is refused.
    /// </summary>
    [McpServerToolType]
    public sealed class BoltGroupEditTools
    {
        /// <summary>
        /// All model access by both tools goes through this service, and each call runs under its
        /// own operation name.
        /// </summary>
        private readonly TeklaModelService _modelService;
        private readonly ILogger<BoltGroupEditTools> _logger;

        /// <summary>
        /// Dependencies arrive through the constructor and are kept unchanged for the life of the
        /// instance; no null check is made.
        /// </summary>
        public BoltGroupEditTools(TeklaModelService modelService, ILogger<BoltGroupEditTools> logger)
        {
            _modelService = modelService;
            _logger = logger;
        }

        /// <summary>
        /// Destructive=true because groups are changed in place, and Idempotent=true declares to
        /// clients that repeating the same call leaves the same result.
        /// </summary>
        [McpServerTool(Name = "obdedor_modify_bolt_groups", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("change bolt standard, change bolt size, edit bolt group, modify bolts, make bolts site bolts, make bolts workshop bolts, change washers, add a nut, remove washers, change 8.8XOX to 4014-8.8")]
        [Description(
            "Changes properties of EXISTING bolt groups in place (BoltArray, BoltCircle, BoltXYList), keeping each " +
            "group's GUID and ID: never delete and recreate a group to change its standard or size. Only the " +
            "properties you give change. Standard and size are checked together against the model's bolt catalog; " +
            "if any group fails, the whole call is refused. A standard change without boltSize keeps each group's size, which " +
            "must exist in the new standard. A BoltArray's LAYOUT can change too: spacingX, spacingY, the line firstPoint+secondPoint " +
            "(together) and rowsFrom (centre: Tekla CENTRES the Y rows on the line; firstPoint: the first row on it). A layout change " +
            "is read back and undone when it differs from the plan; it is refused when the group's bolt axis cannot be worked out. " +
            "BoltCircle and BoltXYList take property changes only. `holes` changes the holes; " +
            "the parts bolted are not changed here. A dryRun shows the planned positions and the pass-through check " +
            "(WARNING = a bolt misses a part). Each group is read back with before and after values. A call that changes nothing is " +
            "refused. Up to 100 groups. To see a group first use obdedor_get_bolt_groups. Details: tekla://knowledge/bolt-and-weld-tools.")]
        public BoltGroupEditResultsDto ModifyBoltGroups(
            [Description("GUIDs or IDs of the bolt groups (max 100). Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string> guids = null,
            [Description("New bolt standard from THIS model's bolt catalog, e.g. '4014-8.8' or '8.8XOX'.")] string boltStandard = null,
            [Description("New bolt diameter, mm, e.g. 20 for M20. Must exist in the (new) standard.")] double? boltSize = null,
            [Description("site or workshop.")] string boltType = null,
            [Description("Hole tolerance, mm.")] double? tolerance = null,
            [Description("How far through material Tekla searches for parts to bolt, mm.")] double? cutLength = null,
            [Description("Extra bolt length, mm.")] double? extraLength = null,
            [Description("Thread in material: true or false.")] bool? threadInMaterial = null,
            [Description("Include the bolt itself (false = holes only).")] bool? bolt = null,
            [Description("Include washer 1 (under the bolt head).")] bool? washer1 = null,
            [Description("Include washer 2 (nut side).")] bool? washer2 = null,
            [Description("Include washer 3 (nut side, under nut 1).")] bool? washer3 = null,
            [Description("Include nut 1.")] bool? nut1 = null,
            [Description("Include nut 2.")] bool? nut2 = null,
            [Description("BoltArray only: new group line start, global point {x, y, z} or grid reference {grid, z|level}. Give with secondPoint.")] LocationDto firstPoint = null,
            [Description("BoltArray only: new point along the group's X direction (square to the bolt axis). Give with firstPoint.")] LocationDto secondPoint = null,
            [Description("BoltArray only: new X spacings, mm, Tekla syntax (gaps between bolts, 'n*value' repeats), e.g. \"3*80\"; \"0\" = one column.")] string spacingX = null,
            [Description("BoltArray only: new Y spacings, mm, e.g. \"58 76\"; \"0\" = one row. Rows are centred on the line unless rowsFrom=firstPoint.")] string spacingY = null,
            [Description("With a layout change: centre (default) = the Tekla rule: rows centred on the line through the two points; firstPoint = the first row on it, the others towards positive Y. firstPoint needs firstPoint+secondPoint. Default centre.")] string rowsFrom = null,
            [Description("Optional {boltsIncluded (false = holes only), type (standard|oversized|slotted|none|tapped), slotX, slotY (slotted: extra length along X / Y, mm), rotateSlots (odd|even|parallel)}: ONE type for the group. " +
                "Omitted fields keep the Tekla default (create) or the value of the group (modify). Here only the given fields change. " +
                "A changed hole type or slot is NOT re-checked against the bolted parts. slotX/slotY/rotateSlots without a type need a group that is already slotted.")] BoltHolesDto holes = null,
            [Description("If true, only report before and after per group; nothing is modified.")] bool dryRun = false,
            [Description("Commit at the end (one undo step).")] bool commit = false,
            [Description("Commit message (with commit=true).")] string commitMessage = null)
        {
            // GUID normalisation and spec validation both run inside the runner, so their
            // exceptions are reported the same way as failures from the model operation.
            return OutputToolRunner.Run(_logger, "obdedor_modify_bolt_groups", () =>
            {
                // The modify tool allows at most 100 entries here; the read tool passes 50 or 500
                // instead.
                var normalized = ModelEditValidation.NormalizeGuidsOrSelection(guids, 100);
                // Null arguments are passed as they are, and the spec built from them determines
                // which properties the operation touches.
                BoltGroupEditSpec spec = BoltGroupEditValidation.Validate(boltStandard, boltSize, boltType, tolerance, cutLength, extraLength, threadInMaterial, bolt, washer1, washer2, washer3,
                    nut1, nut2, firstPoint, secondPoint, spacingX, spacingY, rowsFrom, holes);
                // A missing commit message is replaced with a fixed default before the operation
                // runs, so Modify always receives a non-null message, even when commit is false.
                return ExecuteModify(normalized, spec, dryRun, commit, commitMessage ?? "MCP: modify bolt groups");
            });
        }

        /// <summary>
        /// ReadOnly=true because this tool only reads groups and their bolted parts.
        /// </summary>
        [McpServerTool(Name = "obdedor_get_bolt_groups", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("read bolt group, show the bolts, bolt positions, bolt spacing, which parts are bolted, bolt group properties, list bolts of a plate, how are the bolts laid out")]
        [Description(
            "Reads existing bolt groups (BoltArray, BoltXYList, BoltCircle): GUID, id, type, standard, size, " +
            "site or workshop, tolerance, cut and extra length, boltLength (the length Tekla computed, its LENGTH report property, " +
            "rounded up to a catalog length; null with boltLengthNote when unreadable), thread in material, the bolt/nut1/nut2/washer1-3 flags, `holes` (bolts included or holes only, hole type, slot X/Y, " +
            "rotate slots), the stored line (firstPoint, " +
            "secondPoint, global), spacingX and spacingY as stored (a BoltArray's Y rows are centred on that line), every bolt position in " +
            "GLOBAL coordinates (first 300 per group; boltCount is the full count), the parts bolted " +
            "(partToBeBolted, partToBoltTo, otherPart: name, profile) and the bolt axis worked out from the bolts (boltAxis; yDirection only when the rows tell +Y). " +
            "Read-only. Up to 50 groups; compact=true answers one short row per group " +
            "(id, type unless BoltArray, 'M20 8.8XOX site', count, holes when not plain, partIds) plus each bolted part once (parts: id, profile, name; " +
            "GUIDs with partGuids=true), and takes up to 500. Use it before obdedor_modify_bolt_groups. " +
            "To count, list or select bolt groups by size, standard or tolerance over the whole model, use obdedor_find_bolt_groups instead.")]
        public BoltGroupsResultDto GetBoltGroups(
            [Description("GUIDs or IDs of the bolt groups (max 50, or 500 with compact). Omit to use the current Tekla selection; an empty list is refused.")] IReadOnlyList<string> guids = null,
            [Description("true: one short row per group (size, standard, bolt count, holes, part ids) and the parts once; no positions, line, spacings, axis or nut/washer flags. Up to 500 groups. Default false.")] bool compact = false,
            [Description("compact only: true adds each part's GUID to parts (left out by default: half the size of 500 groups).")] bool partGuids = false)
        {
            // As with modify, both the checks and the model read run inside the runner, so one
            // error path covers both.
            return OutputToolRunner.Run(_logger, "obdedor_get_bolt_groups", () =>
            {
                // partGuids affects only the compact output, so asking for it without compact is
                // rejected up front rather than silently ignored.
                if (partGuids && !compact)
                {
                    // Thrown before any GUID is resolved or the model is read.
                    throw new ArgumentException("partGuids applies to compact=true only (the full rows always carry each part's GUID).");
                }

                // The cap depends on the output form: 500 groups with compact rows, 50 otherwise.
                // For example, 120 GUIDs fit within the limit when compact=true but exceed the 50
                // limit when it is false.
                List<string> normalized = ModelEditValidation.NormalizeGuidsOrSelection(guids, compact ? 500 : 50);
                // compact and partGuids are forwarded unchanged, and the check above ensures that
                // partGuids is true only together with compact.
                return ExecuteGet(normalized, compact, partGuids);
            });
        }

        /// <summary>
        /// Marked NoInlining, so this call stays in its own frame and is never merged into the
        /// calling tool method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BoltGroupsResultDto ExecuteGet(List<string> guids, bool compact, bool partGuids)
        {
            // The read operation receives the model from the service, together with the GUID list
            // and both output switches.
            return _modelService.Execute("obdedor_get_bolt_groups", model => BoltGroupReadOperations.Get(model, guids, compact, partGuids));
        }

        /// <summary>
        /// Marked NoInlining in the same way as the read path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BoltGroupEditResultsDto ExecuteModify(List<string> guids, BoltGroupEditSpec spec, bool dryRun, bool commit, string commitMessage)
        {
            // Only the modify path passes the logger on. dryRun and commit are forwarded
            // unchanged, so Modify alone decides whether anything is written or committed.
            return _modelService.Execute("obdedor_modify_bolt_groups", model => BoltGroupEditOperations.Modify(model, guids, spec, dryRun, commit, commitMessage, _logger));
        }
    }
}
