/*
 * Answers two read-only geometry questions about members: the frame of one or several beams or
 * columns, and where the centre or reference lines of 2 to 12 members meet. GetMemberFrame checks
 * the guid/guids pair, the optional towards part, the points and the bolt groups, then picks the
 * single-member or multi-member executor. GetMemberWorkPoints checks the member list, the line
 * choice and the tolerance. Each executor calls its service inside modelService.Execute.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class DetailTools
    {
        [McpServerTool(Name = "obdedor_get_member_frame", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("beam axis and profile dimensions, where is the end of this beam, column flange face position, member local coordinates, flange thickness web thickness of a member, place a plate relative to a beam")]
        [Description("Reads the own frame of a beam or column (of a polybeam: one END piece) as Tekla built it: start and end face centres (after fittings and cuts), length, axes as global unit vectors (along: start to end; up: the profile height direction, along the web of an I-section, upwards unless the member is vertical; side = along x up), profile dimensions and, for an I/H section, face offsets (flanges, web, flange edges); endCuts says whether each end is square, angled or coped. USE THIS instead of a bounding box: every tool that takes a location accepts a point in this frame, {frame: {part, from: start|end, along, up, side}}; e.g. 16 mm beyond the end of a beam is {frame: {part, from: end, along: -16, up: 0, side: 0}}. Pass towards = the supporting part to be told which end meets it; do not guess. To CHECK a build against a drawing, pass points and/or boltGroups: they come back in this frame (bolts in rows by up), so the numbers of the drawing compare directly. guids: several members, one row each in frames. Global mm. Read-only.")]
        public object GetMemberFrame(
            [Description("GUID or Tekla ID of the beam or column.")] string? guid = null,
            [Description("Several members instead of guid (max 50).")] IReadOnlyList<string>? guids = null,
            [Description("Optional GUID or Tekla ID of another part (e.g. the column): nearEnd says which end of this member is at it. A polybeam needs it, or start or end: its frame is that end piece.")] string? towards = null,
            [Description("Optional locations (max 50) to express in this frame: {x, y, z}, {grid, z | level} or {frame: ...}; returned in inFrame.")] IReadOnlyList<LocationDto>? points = null,
            [Description("Optional bolt group GUIDs or Tekla IDs (max 10, 200 bolts in all); each bolt is returned in this frame, in rows by up.")] IReadOnlyList<string>? boltGroups = null)
        {
            // Run<object> is used because the two branches return different types: a single frame
            // or a list of frames.
            return Run<object>("obdedor_get_member_frame", () =>
            {
                // PairProblem judges guid against guids. A non-null text is the refusal message.
                var pair = PartRows.PairProblem(guid, guids, "member");
                if (pair != null) throw new ModelEditValidationException(pair);
                // Allows up to 50 members. many stays null when guid is used instead.
                var many = guids is null ? null : PartRows.Normalize(guids, 50);
                // When EndWord recognizes the value, its result is used. Otherwise the value is
                // normalized as a single GUID.
                var partGuid = towards is null ? null
                    : PolyBeamPieces.EndWord(towards) ?? ModelEditValidation.NormalizeGuids([towards], 1)[0];
                // Points and bolt groups are expressed in one member's frame, so they are refused
                // when there is more than one member. guids with a single entry still allows them.
                if (many is not null && many.Count > 1 && ((points?.Count ?? 0) > 0 || (boltGroups?.Count ?? 0) > 0))
                    throw new ModelEditValidationException("points and boltGroups apply to one member: give guid, or guids with one entry.");
                // The count is checked before the loop validates each location.
                if (points?.Count > 50)
                    throw new ModelEditValidationException($"points has {points.Count} entries; at most 50.");
                // Each location is validated under its own name, such as points[3], so a refusal
                // points at the bad entry.
                for (var i = 0; i < (points?.Count ?? 0); i++)
                    GridSyntax.ValidateLocation(points![i], $"points[{i}]");
                // Empty lists become null, so the services see either null or a non-empty list.
                // Bolt groups are capped at 10.
                var normBolts = boltGroups is { Count: > 0 } ? ModelEditValidation.NormalizeGuids(boltGroups, 10) : null;
                var pts = points is { Count: > 0 } ? points : null;
                // guid is normalized only on this branch. The multi-member branch passes the list
                // already normalized above.
                return many is null
                    ? ExecuteGetMemberFrame(ModelEditValidation.NormalizeGuids([guid], 1)[0], partGuid, pts, normBolts)
                    : ExecuteGetMemberFrames(many, partGuid, pts, normBolts);
            });
        }

        /// <summary>
        /// Read-only and idempotent: the tool only measures lines and reports their meeting points.
        /// </summary>
        [McpServerTool(Name = "obdedor_get_member_work_points", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("work point of bracing, do the brace centre lines meet, truss node eccentricity, where do member axes intersect, centre line intersection of members, gusset plate work point, setting-out point of a node, system lines meet")]
        [Description("Finds where members' CENTRE lines (or reference lines) meet - the work points bracing, trusses and gussets are set out from - and how far off each member is. For every pair: the angle between them, the eccentricity (shortest distance between the two lines; 0 = they intersect), the work point (midpoint of that shortest gap), where it lies along each member (station from the member's start), which end of each member is nearer, and how far the work point lies beyond that member's end as built (after cuts and fittings). With 3 or more members: the one point closest to all the lines (node) and each member's offset from it; members further than tolerance are named. Beams, columns and polybeams (a polybeam uses its segment nearest the others). Use this instead of intersecting coordinates by hand. Global mm. Read-only.")]
        public WorkPointsResultDto GetMemberWorkPoints(
            [Description("GUIDs or IDs of 2 to 12 different members (one given twice counts once). Omit to use the current Tekla selection; an empty list is refused. Only the beams, columns and polybeams in the selection are used.")] IReadOnlyList<string>? members = null,
            [Description("center (default): each member's centre line; reference: its reference line (the line it was modelled on).")] string line = "center",
            [Description("Offsets and eccentricities above this, mm, are reported as not meeting. Default 5.")] double tolerance = 5)
        {
            return Run("obdedor_get_member_work_points", () =>
            {
                // Checked before normalizing, because an empty list must not fall back to an
                // unrelated selection.
                if (members != null && members.Count == 0)
                    throw new ModelEditValidationException("members was given as an empty list. Omit it entirely to use the members selected in Tekla; an empty list is refused so a query that matched nothing is never answered from an unrelated selection.");
                // Allows at most 12 members. An omitted list falls back to the Tekla selection.
                var normalized = ModelEditValidation.NormalizeGuidsOrSelection(members, 12);
                // The pattern is false for null, so only a real list that is too short is refused
                // here. One selected member gives "give 2 to 12 members; 1 given".
                if (normalized is { Count: < 2 })
                    throw new ModelEditValidationException($"give 2 to 12 members; {normalized!.Count} given.");
                // Only center and reference are accepted, and center is used when the parameter is
                // omitted.
                var side = ModelEditValidation.ParseEnum(line, new[] { "center", "reference" }, "center", nameof(line));
                ModelEditValidation.RequireFinite(tolerance, nameof(tolerance));
                // Unlike the connected-parts tolerance, zero is refused here; the upper bound is
                // 1000 mm.
                if (tolerance <= 0 || tolerance > 1000)
                    throw new ModelEditValidationException("tolerance must be more than 0 and at most 1000 mm.");
                // The null-forgiving operator relies on the size check above having passed.
                return ExecuteGetMemberWorkPoints(normalized!, side, tolerance);
            });
        }

        /// <summary>
        /// NoInlining keeps each Execute method separate; the JIT compiles it only on its first
        /// call inside Run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private MemberFrameResultDto ExecuteGetMemberFrame(string guid, string? towards,
            IReadOnlyList<LocationDto>? points, List<string>? boltGroups) =>
            modelService.Execute("obdedor_get_member_frame", model => MemberFrameOperations.GetFrame(model, guid, towards, points, boltGroups));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private MemberFrameListDto ExecuteGetMemberFrames(List<string> guids, string? towards,
            IReadOnlyList<LocationDto>? points, List<string>? boltGroups) =>
            modelService.Execute("obdedor_get_member_frame", model => MemberFrameOperations.GetFrames(model, guids, towards, points, boltGroups));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private WorkPointsResultDto ExecuteGetMemberWorkPoints(List<string> members, string line,
            double tolerance) =>
            modelService.Execute("obdedor_get_member_work_points", model => MemberWorkPointOperations.Find(model, members, line, tolerance));
    }
}
