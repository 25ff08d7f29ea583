/*
 * Creates bolt groups between parts, in a single form built from the flat parameters or a batch
 * form built from the boltGroups JSON array with shared defaults. Both forms first pack the flat
 * parameters into one BoltGroupItemDto: the single form turns it into a BoltSpec, and the batch
 * builder receives it alongside the JSON. The bolt-standard question wraps the whole call. For a
 * batch it gets the bolt size common to the items, and for the single form it gets boltSize. A
 * single group goes through ExecuteBolts and a batch through ExecuteBoltBatch, and each result
 * comes back as one JSON text block.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class DetailTools
    {
        /// <summary>
        /// The flat parameters match BoltGroupItemDto field for field. That way they can stand as
        /// the single group or be handed to the batch builder.
        /// </summary>
        [McpServerTool(Name = "obdedor_create_bolt_group", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [ToolSearchTerms("add bolts between two parts, bolt plates together, bolt group, bolt pattern, M20 bolts, bolted connection, holes")]
        [Description("Creates a rectangular bolt group (Tekla BoltArray) joining existing parts: bolts run from firstPoint towards secondPoint (the group X direction, which must cross the bolt axis) by spacingX and across (Y) by spacingY, in Tekla spacing syntax (gaps between bolts, n*value repeats: 3*80 = 4 bolts). Tekla CENTRES the Y rows on that line unless rowsFrom=firstPoint. Single form: both parts, both points, boltSize, spacingX and spacingY required. A WARNING in the result means a bolt misses a part: move the points. MANY groups: boltGroups. For a bolted END PLATE from a beam into a column flange or web (even from basic parts) use obdedor_build_end_plate_connection. Details: tekla://knowledge/bolt-and-weld-tools.")]
        public CallToolResult CreateBoltGroup(
            [Description("GUID of the part being bolted (the end plate).")] string? partToBeBolted = null,
            [Description("GUID of the part it is bolted to (the column flange).")] string? partToBoltTo = null,
            [Description("Group origin: {x, y, z} (global), {grid: A/1, z | level} or {frame: {part, from: start|end, along, up, side}} (obdedor_get_member_frame), with optional dx/dy/dz. More grid forms: tekla://knowledge/modelling-tools.")] LocationDto? firstPoint = null,
            [Description("A point along the group X direction, same forms as firstPoint.")] LocationDto? secondPoint = null,
            [Description("Bolt diameter, mm (20 for M20).")] double? boltSize = null,
            [Description("Spacings along X, mm (3*80, 100 100; 0 = one bolt).")] string? spacingX = null,
            [Description("Spacings across (Y), mm: 120 = two rows, 58 76 = three, 0 = one; Y = boltDirection x X.")] string? spacingY = null,
            [Description("From the bolt catalog of THIS model, with its grade (4017-8.8, not 4017). Omitted: the project standards, else the user is asked or the call refused (never guessed).")] string? boltStandard = null,
            [Description("GUIDs of further parts the bolts pass through, max 20.")] IReadOnlyList<string>? otherParts = null,
            [Description("Bolt axis {x, y, z} through the parts. Default {0, 0, 1}.")] VectorDto? boltDirection = null,
            [Description("Where the rows start: centre (default, the Tekla rule) or firstPoint (the first row on the line, the others towards positive Y; needs positionPlane MIDDLE, no plane or rotation offset).")] string? rowsFrom = null,
            [Description("site (default) or workshop.")] string? boltType = null,
            [Description("Hole tolerance, mm (hole = bolt plus tolerance). Default: the project standards, else 2.")] double? tolerance = null,
            [Description("Search depth through material for parts to bolt, mm.")] double cutLength = 100,
            [Description("Extra bolt length, mm.")] double extraLength = 0,
            [Description("Include the bolt (false = holes only).")] bool bolt = true,
            [Description("Include nut 1.")] bool nut1 = true,
            [Description("Include nut 2.")] bool nut2 = false,
            [Description("Include washer 1 (head side).")] bool washer1 = false,
            [Description("Include washer 2 (nut side).")] bool washer2 = false,
            [Description("Include washer 3 (nut side, under nut 1).")] bool washer3 = true,
            [Description("MIDDLE (default), LEFT or RIGHT of the bolt line.")] string? positionPlane = null,
            [Description("Plane offset, mm.")] double planeOffset = 0,
            [Description("FRONT (default), TOP, BACK or BELOW.")] string? positionRotation = null,
            [Description("Rotation offset, degrees.")] double rotationOffset = 0,
            [Description("MIDDLE (default), FRONT or BEHIND.")] string? positionDepth = null,
            [Description("Depth offset, mm.")] double depthOffset = 0,
            [Description("Optional {boltsIncluded (false = holes only), type (standard|oversized|slotted|none|tapped), slotX, slotY (slotted: extra length along X / Y, mm), rotateSlots (odd|even|parallel)}: ONE type for the group. Omitted fields keep the Tekla default (create) or the value of the group (modify).")] BoltHolesDto? holes = null,
            [Description("Batch form instead of the single-group parameters: max 100 items with the same fields (as the single form requires); a failed item is reported, the rest created, one commit.")] JsonElement? boltGroups = null,
            [Description("Batch only: values every item inherits unless it sets its own (not the parts or points).")] JsonElement? defaults = null,
            [Description("Batch only: the full check text per item (default: one line, warnings in full).")] bool verbose = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null)
        {
            // The bolt size is worked out before Run, so the question about a missing standard can
            // carry a size. For a batch, CommonBoltSizeFromJson reads it from the items and
            // defaults; for the single form, boltSize is passed as given.
            return BoltStandardQuestion.Run(questions, logger, "obdedor_create_bolt_group", boltGroups.HasValue ? DetailSpecs.CommonBoltSizeFromJson(boltGroups, defaults) : boltSize, () => Run("obdedor_create_bolt_group", () =>
            {
                // Built even for a batch, because BuildBoltGroupsFromJson takes it as an argument.
                var pick = new BoltGroupItemDto(partToBeBolted, partToBoltTo, firstPoint, secondPoint,
                    boltSize, spacingX, spacingY, boltStandard, otherParts, boltDirection, rowsFrom, boltType,
                    tolerance, cutLength, extraLength, bolt, nut1, nut2, washer1, washer2, washer3,
                    positionPlane, planeOffset, positionRotation, rotationOffset, positionDepth, depthOffset,
                    holes);
                // A batch is chosen by the presence of boltGroups alone. Any flat parameters given
                // alongside it go to the batch builder inside pick.
                if (boltGroups.HasValue)
                {
                    // Parses and validates every item together with the defaults. The item count
                    // feeds the default commit message: three items give "MCP: create 3 bolt
                    // group(s)".
                    var specs = DetailSpecs.BuildBoltGroupsFromJson(boltGroups, defaults, pick);
                    // A batch makes every valid group under one commit, and verbose sets how much
                    // check text each item reports.
                    return Json(ExecuteBoltBatch(specs, verbose, dryRun, commit,
                        commitMessage ?? $"MCP: create {specs.Count} bolt group(s)"));
                }
                // On the single form, defaults or verbose would have no effect, so either one is
                // refused with a message that names boltGroups.
                RefuseBatchOnlyParameters(defaults.HasValue, verbose, "boltGroups");
                // BuildBolt validates the flat fields. ExecuteBolts then resolves the bolt
                // standard and hole tolerance from the project standards before the group is
                // created.
                return Json(ExecuteBolts(DetailSpecs.BuildBolt(pick),
                    dryRun, commit, commitMessage ?? "MCP: create bolt group"));
            }));
        }
    }
}
