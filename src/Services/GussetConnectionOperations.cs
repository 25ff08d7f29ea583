/*
 * Holds the texts every result states (the confirmation refusal, the confirmation kind and the
 * simplifications) and the result builders shared by all builds. It also holds the two mutable
 * records that planning and building fill in: Joint for one brace and its primary, and
 * CrossingBuild for a crossing. The builders read whatever the Joint holds at that moment, so
 * GUIDs not yet set appear as null in a dry run or a refusal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services;

// A gusset joining a brace to an I/H primary: a hollow-section brace is fitted and slotted over
// one gusset on one face of the primary (a flange face or the web between the flanges), or bolted
// to it through a knife plate; an I/H brace gets a knife plate bolted between two gussets. Also
// one gusset shared by several braces at a node, and two braces crossing with lap plates.
// The geometry is the planners'; the simplifications are stated in every result.
public static partial class GussetConnectionOperations
{
    public const string ConfirmRefusal =
        "Refused: dryRun=false needs confirm=true - the brace is fitted and slotted (changed) and a gusset, welds and (knife plate) bolts are created. Run with dryRun=true first and check the work point, the gusset outline and the brace end with the user.";

    public const string ConfirmKind = "buildGusset";

    /// <summary>
    /// Used by ReadPlates when it widens the search box.
    /// </summary>
    private const double EdgeSearchMargin = 500; // mm around the plate's reach, for the obstacle search

    private const string Simplifications =
        "Simplifications: ONE gusset on ONE face of an I/H primary (a flange face, or the web between the flanges) for ONE hollow-section brace lying in the plane through both axes (within 1 degree; the gusset may be up to maxEccentricity off the primary's axis); the gusset is a flat plate with its base on the welded face (root radius, flange taper and a sloped flange ignored), clipped square to the primary's axis at gussetEdge; the brace end is cut square to its axis; the slot is a straight, square-ended cut through both walls the plate plane crosses; the gusset-to-primary weld is one plain shop fillet (Tekla chooses the face) and the brace welds are single-sided fillet polygon welds along the slot edges, of the same size; no end cap, no stiffener, no check of the weld, bolt or plate strength.";

    private const string KnifeSimplifications =
        " Knife plate: as wide as the brace's outside, on the brace axis, lap-bolted to ONE gusset face (single shear, the brace axis gusset/2 + knife/2 off the gusset); the bolts are one line on the brace axis; the edge distances are checked against 1.2 x the hole only.";

    private const string IhSimplifications =
        "Simplifications: an I/H brace with its web in the plane through both axes; its end fitted square, both flanges slotted and the web cut away over the knife plate's insertion (one straight cut in the web plane, the knife plate thickness + slotClearance thick); a flat knife plate replacing the web there, fillet welded to the flanges' outer faces (4 single-sided polygon welds) and bolted in double shear between TWO equal gussets on ONE face of an I/H primary, each welded by one plain shop fillet (Tekla chooses the face) to the primary and to a plate of the primary's assembly it ends at; the gusset outline is the knife plate's band carried square down to the face, clipped square to the primary's axis; no stiffener, no check of the weld, bolt or plate strength; the edge distances are checked against 1.2 x the hole only.";

    /// <summary>
    /// The plate parts are listed only when the plan has a gusset outline. The work point,
    /// eccentricity, normal and angle are given only when the plan has a brace end.
    /// </summary>
    private static GussetConnectionResultDto Result(
        Joint j, GussetConnectionSpec spec,
        EditSummaryDto summary, bool success, bool rolledBack, string message,
        PlannedConnectionGeometry? plannedGeometry = null, IReadOnlyList<int>? previewGraphicIds = null)
    {
        var p = j.Plan;
        var hasGusset = p is { GussetOutline.Count: > 0 };
        var parts = new List<PlannedConnectionPartDto>();
        if (hasGusset)
        {
            parts.Add(new PlannedConnectionPartDto("gusset", j.Profile, j.Material,
                [.. p!.GussetOutline.Select(v => v.ToPoint())], j.GussetGuid,
                PlateFacePlanes.Describe(p.GussetOutline, spec.GussetThickness)));
            if (p.IhBrace && p.GussetOutline2.Count > 0)
                parts.Add(new PlannedConnectionPartDto("second gusset", j.Profile, j.Material,
                    [.. p.GussetOutline2.Select(v => v.ToPoint())], j.Gusset2Guid,
                    PlateFacePlanes.Describe(p.GussetOutline2, spec.GussetThickness)));
            if (spec.KnifePlate is { } knife && p!.KnifeOutline.Count > 0)
                parts.Add(new PlannedConnectionPartDto("knife plate", j.KnifeProfile, j.Material,
                    [.. p.KnifeOutline.Select(v => v.ToPoint())], j.KnifeGuid,
                    PlateFacePlanes.Describe(p.KnifeOutline, knife.Thickness)));
        }
        var slot = SlotDto(j);
        var knifeDto = KnifeDto(j, spec);
        var planned = p is { BraceEnd.Length: > 0 };
        return new GussetConnectionResultDto(summary, success, j.Primary.Guid, j.Primary.Profile, j.Face,
            j.Brace.Guid, j.Brace.Profile, p?.BraceEnd ?? string.Empty, planned ? p!.WorkPoint.ToPoint() : null,
            planned ? Math.Round(p!.Eccentricity, 1) : null, planned ? p!.Normal.ToVector() : null, planned ? p!.BraceAngleDegrees : null,
            Parts: parts, Slot: slot, Welds: j.Welds, FittingGuid: j.FittingGuid, Assemblies: j.Assemblies,
            Checks: j.Checks, Warnings: j.Warnings, Problems: j.Problems,
            RolledBack: rolledBack, Message: message, PlannedGeometry: plannedGeometry,
            PreviewGraphicIds: previewGraphicIds,
            GussetOn: p is { Face.Length: > 0 } ? p.Face : null,
            GussetOffset: planned ? Math.Round(p!.GussetOffset, 1) : null,
            GussetEdge: p?.EdgeX, KnifePlate: knifeDto);
    }

    private static GussetSlotDto? SlotDto(Joint j)
    {
        var p = j.Plan;
        // No slot is reported without a gusset outline or with a slot length of 0 or less. Its two
        // points lie on the brace axis at the end and slot-end stations.
        if (p is null || p.GussetOutline.Count <= 0 || p.SlotLength <= 0) return null;
        return new GussetSlotDto(0, Math.Round(p.SlotLength, 1),
            (p.Origin + p.BraceDirection * p.EndStation).ToPoint(),
            (p.Origin + p.BraceDirection * p.SlotEndStation).ToPoint(),
            Math.Round(p.SlotThickness, 2), Math.Round(p.SlotWidth, 1), Math.Round(p.Penetration, 1),
            j.SlotGuid);
    }

    private static GussetKnifePlateResultDto? KnifeDto(Joint j, GussetConnectionSpec spec)
    {
        var p = j.Plan;
        if (p is null || p.GussetOutline.Count <= 0 || spec.KnifePlate is not { } knife || p.KnifeOutline.Count <= 0) return null;
        // Falls back to twice the in-plane half width when the plan gives no knife plate width.
        var width = p.KnifeWidth > 0 ? p.KnifeWidth : 2 * p.InPlaneHalf;
        // The length is the end station minus the start station: 60 and 360 give 300. The offset
        // is the distance between the brace and gusset offsets, whichever side each is on.
        return new GussetKnifePlateResultDto(j.KnifeProfile, Math.Round(width, 1),
            Math.Round(p.KnifeEndStation - p.KnifeStartStation, 1), Math.Round(Math.Abs(p.BraceOffset - p.GussetOffset), 1),
            Math.Round(p.KnifeStartStation, 1), Math.Round(p.KnifeEndStation, 1), Math.Round(p.Penetration, 1),
            knife.BoltSize, knife.BoltStandard, knife.BoltType,
            [.. p.BoltStations.Select(s => Math.Round(s, 1))], [.. p.BoltPoints.Select(v => v.ToPoint())],
            Math.Round(p.Hole, 1), j.KnifeGuid, j.BoltGroupGuid);
    }
    /// <summary>
    /// Joins the parts, each formatted in the invariant culture, so 12.5 always prints as "12.5",
    /// never "12,5".
    /// </summary>
    private static string Invariant(params FormattableString[] parts)
        => string.Concat(parts.Select(p => p.ToString(CultureInfo.InvariantCulture)));

    // A brace crossing: the continuous brace, its fitted halves and what the build made of them.
    private sealed class CrossingBuild
    {
        public CrossingBuild(MemberFrame continuous, List<MemberFrame> halves, GussetCrossingPlan plan)
        {
            Continuous = continuous;
            Halves = halves;
            Plan = plan;
        }

        public MemberFrame Continuous { get; }
        public List<MemberFrame> Halves { get; }
        public GussetCrossingPlan Plan { get; }
        public string Profile { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        /// <summary>
        /// Keyed by the half's 0-based index.
        /// </summary>
        public Dictionary<int, string> FittingGuids { get; } = new();
        /// <summary>
        /// Keyed by lap plate name. CrossingResult uses the same key to find each plate's GUID.
        /// </summary>
        public Dictionary<string, string> PlateGuids { get; } = new();
        public List<GussetWeldDto> Welds { get; } = new();
        public List<string> Assemblies { get; } = new();
        public List<string> Checks { get; } = new();
        public List<string> Warnings { get; } = new();
        public List<string> Problems { get; } = new();
    }

    // One brace to its primary: the plan and what the build made of it.
    private sealed class Joint
    {
        public Joint(MemberFrame primary, MemberFrame brace)
        {
            Primary = primary;
            Brace = brace;
        }

        public MemberFrame Primary { get; }
        public MemberFrame Brace { get; }
        /// <summary>
        /// Null until PlanJoint, AssignPlan or an edge search assigns a plan.
        /// </summary>
        public GussetPlan Plan { get; set; } = null!;
        public string Profile { get; set; } = string.Empty;
        public string KnifeProfile { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Face { get; set; } = string.Empty;
        public string? GussetGuid { get; set; }
        public string? Gusset2Guid { get; set; }
        /// <summary>
        /// Plates of the primary's assembly that the gussets end at and are welded to, each with
        /// its GUID or, if none was read, its ID as text.
        /// </summary>
        public List<(int Id, string Guid, string Description)> WeldTo { get; } = new();
        /// <summary>
        /// Set when a face plate was found. The gussets then stand on this plate and are welded to
        /// it instead of the primary.
        /// </summary>
        public (int PlateId, string Guid, string Description)? FacePlate { get; set; }
        public string? KnifeGuid { get; set; }
        public string? BoltGroupGuid { get; set; }
        public string? FittingGuid { get; set; }
        public string? SlotGuid { get; set; }
        public List<GussetWeldDto> Welds { get; } = new();
        /// <summary>
        /// The count subtracted from the planned objects when the polygon welds were replaced by
        /// one plain weld.
        /// </summary>
        public int MergedObjects { get; set; }
        public List<string> Assemblies { get; } = new();
        /// <summary>
        /// The site check's note about a member in the way, kept only while it is a problem. Build
        /// compares it with the single remaining problem before retrying.
        /// </summary>
        public string? MemberProblem { get; set; }
        /// <summary>
        /// Each member in the way with its measured box, or null, for ClearOfMembers to plan
        /// around.
        /// </summary>
        public List<(string Description, OrientedBox? Box)> MembersInTheWay { get; } = new();
        public List<string> Checks { get; } = new();
        public List<string> Warnings { get; } = new();
        public List<string> Problems { get; } = new();
    }
}
