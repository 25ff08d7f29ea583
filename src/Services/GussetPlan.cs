using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services;

/// <summary>
/// One connection-plate (gusset) computation, in millimetres in global model coordinates.
/// </summary>
internal sealed class GussetPlan
{
    // ---------- result geometry, global model coordinates ----------

    /// <summary>Beam-line / brace intersection point, projected onto the column-gusset face.</summary>
    public Vec3 WorkPoint { get; set; }

    /// <summary>Plate reference point.</summary>
    public Vec3 Origin { get; set; }

    /// <summary>Column gusset reference point.</summary>
    public Vec3 GussetOrigin { get; set; }

    /// <summary>Brace-beam eccentricity (mm).</summary>
    public double Eccentricity { get; set; }

    /// <summary>True when the brace connects through a knife plate.</summary>
    public bool Knife { get; set; }

    /// <summary>True when the braces connect through an I-H bracket welded to this gusset.</summary>
    public bool IhBrace { get; set; }

    /// <summary>Gap (mm) between this gusset and a second gusset across the column.</summary>
    public double Gusset2Offset { get; set; }

    // ---------- discovered standards ----------

    /// <summary>The primary's face the gusset is welded to: "flange" or "web".</summary>
    public string Face { get; set; } = string.Empty;

    // ---------- the numbers a steel spec asks for ----------

    /// <summary>Knife plate width (mm).</summary>
    public double KnifeWidth { get; set; }
    /// <summary>True when the knife's gusset corner is clipped to the clearance circle.</summary>
    public bool KnifeCornerClipped { get; set; }
    /// <summary>Distance (mm) from the work point to the knife end along the brace.</summary>
    public double BraceOffset { get; set; }
    /// <summary>Gusset distance (mm) from the work point, along the brace.</summary>
    public double GussetOffset { get; set; }
    /// <summary>Brace end description.</summary>
    public string BraceEnd { get; set; } = string.Empty;
    /// <summary>Unit plate normal.</summary>
    public Vec3 Normal { get; set; }
    /// <summary>In-plane axis toward the brace (perpendicular to the column).</summary>
    public Vec3 Ex { get; set; }
    /// <summary>In-plane axis along the column (gusset length direction).</summary>
    public Vec3 Ey { get; set; }
    /// <summary>Unit vector from the work point toward the brace far end.</summary>
    public Vec3 BraceDirection { get; set; }
    /// <summary>Brace centerline direction in the plate plane.</summary>
    public Vec3 BraceNormalInPlane { get; set; }
    /// <summary>Brace angle off the column, in degrees.</summary>
    public double BraceAngleDegrees { get; set; }
    /// <summary>Which face the gusset welds to: -1 = low, +1 = high.</summary>
    public int FaceSign { get; set; }
    /// <summary>True for a round brace.</summary>
    public bool BraceRound { get; set; }
    /// <summary>Gusset half-size along the column (Ey), in mm.</summary>
    public double InPlaneHalf { get; set; }
    /// <summary>Gusset half-size along the column normal (Ex), in mm.</summary>
    public double OutOfPlaneHalf { get; set; }
    /// <summary>Coordinate on the face axis (Y for an XZ face, X for YZ).</summary>
    public double FaceY { get; set; }
    /// <summary>Welded-obstacle flange surface on the face axis - the brace clearance reference.</summary>
    public double ObstacleY { get; set; }
    /// <summary>X of the beam-flange/web toe; null if none.</summary>
    public double? EdgeX { get; set; }
    /// <summary>Slot base on the face, plate-edge station along the column (mm).</summary>
    public double FaceStation { get; set; }
    /// <summary>Bolted beam-end base on the face (mm from the plate edge along the column).</summary>
    public double EndStation { get; set; }
    /// <summary>Slot near end (mm, plate-edge station).</summary>
    public double NearEndStation { get; set; }
    /// <summary>Reference the NearEndStation was computed from; null if none.</summary>
    public double? RefNearEndStation { get; set; }

    /// <summary>Slot far end (mm from the plate edge along the column).</summary>
    public double FarEndStation { get; set; }

    /// <summary>Gusset top edge (mm from the plate edge along the column).</summary>
    public double GussetTopStation { get; set; }

    /// <summary>Where the slot cut's end meets the gusset outline (mm from the plate edge along the column).</summary>
    public double SlotEndStation { get; set; }

    /// <summary>Slot cutter length (mm).</summary>
    public double SlotLength { get; set; }

    /// <summary>Slot cutter thickness (mm).</summary>
    public double SlotThickness { get; set; }

    /// <summary>Slot cutter width along the column (mm).</summary>
    public double SlotWidth { get; set; }

    /// <summary>Column-web penetration (mm), else 0.</summary>
    public double Penetration { get; set; }
    /// <summary>Radius of the clearance arc around the work point that clips the gusset corner (mm).</summary>
    public double CornerClearance { get; set; }
    /// <summary>Minimum distance from any gusset bolt to any free edge (mm).</summary>
    public double MinEdge { get; set; }

    /// <summary>Start of the base line along the member (mm from its start).</summary>
    public double BaseFrom { get; set; }

    /// <summary>End of the base line along the member (mm from its start).</summary>
    public double BaseTo { get; set; }

    /// <summary>Start of the base line (mm from the work point).</summary>
    public double BaseFromWork { get; set; }

    /// <summary>End of the base line (mm from the work point).</summary>
    public double BaseToWork { get; set; }

    // ---------- contact, base line, bolts ----------

    /// <summary>The frame member's fit point.</summary>
    public Vec3 FitPoint { get; set; }

    /// <summary>The bolt axis direction.</summary>
    public Vec3 BoltAxis { get; set; }

    /// <summary>Knife contact line start (mm from the work point).</summary>
    public double KnifeStartStation { get; set; }

    /// <summary>Knife contact line end (mm from the work point).</summary>
    public double KnifeEndStation { get; set; }

    /// <summary>
    /// Hole size in mm, used alongside the bolt lists. Unlike the other dimensions it has no
    /// summary comment of its own.
    /// </summary>
    public double Hole { get; set; }

    /// <summary>Human summary of the base line for the given member profile.</summary>
    public string BaseWords(string profile)
    {
        // Each part of the sentence is formatted with InvariantCulture, so decimals always use a
        // point whatever the machine locale. The "0.#" pattern keeps at most one decimal, so
        // 412.36 prints as "412.4" and 300.0 prints as "300". The first number is the base-line
        // length, BaseToWork - BaseFromWork. For example, 120 to 480 gives "base 360 mm". Nothing
        // checks the order of the two ends, so a reversed pair prints a negative length.
        return string.Format(CultureInfo.InvariantCulture, "base {0:0.#} mm on the {1} face, {2:0.#} to {3:0.#} mm from the work point along the {4} ({5:0.#} to {6:0.#} from its start)", BaseToWork - BaseFromWork, Face, BaseFromWork, BaseToWork, profile, BaseFrom, BaseTo);
    }

    /// <summary>Second gusset outline as 3D points.</summary>
    public List<Vec3> GussetOutline2 { get; } = new();

    /// <summary>Each bolt as (along-face mm from the slot, along-column mm from the edge).</summary>
    public List<ValueTuple<double, double>> BoltGrid { get; } = new();

    /// <summary>All discovered bolt positions, global coordinates.</summary>
    public List<Vec3> BoltPoints { get; } = new();

    /// <summary>Bolt stations (mm).</summary>
    public List<double> BoltStations { get; } = new();

    /// <summary>Gusset outline as 2D (u, v) pairs.</summary>
    public List<ValueTuple<double, double>> Outline2D { get; } = new();

    /// <summary>Gusset outline as 3D corner points.</summary>
    public List<Vec3> GussetOutline { get; } = new();

    /// <summary>Slot-cut polygon.</summary>
    public List<Vec3> SlotCutter { get; } = new();

    /// <summary>Planned welds.</summary>
    public List<GussetWeldPlan> Welds { get; } = new();

    /// <summary>Knife plate outline as 3D points.</summary>
    public List<Vec3> KnifeOutline { get; } = new();

    /// <summary>Human summary lines.</summary>
    public List<string> Checks { get; } = new();

    /// <summary>Warnings.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>Non-empty = hard stop.</summary>
    public List<string> Problems { get; } = new();
}

/// <summary>
/// The result of a gusset edge search for one plan.
/// </summary>
internal sealed class GussetEdgeSearch
{
    /// <summary>
    /// The plan is held by reference, not copied. Changes made through Plan during the search land
    /// on the caller's GussetPlan.
    /// </summary>
    public GussetEdgeSearch(GussetPlan plan)
    {
        // Nothing checks the argument, so a null plan is stored as given.
        Plan = plan;
    }

    /// <summary>
    /// Settable after construction, so a search result can be moved to another plan.
    /// </summary>
    public GussetPlan Plan { get; set; }
    /// <summary>
    /// A null value means no edge was found. Test HasValue rather than comparing with 0, because 0
    /// mm is a valid edge position.
    /// </summary>
    public double? Edge { get; set; }
    /// <summary>
    /// These are text records filled by the search. Like Notes, the list is created here once and
    /// never replaced, so callers add to it instead of assigning a new list.
    /// </summary>
    public List<string> Found { get; } = new();
    public List<string> Notes { get; } = new();

    /// <summary>Obstacles the plate must be welded to.</summary>
    public List<GussetObstacle> WeldTo { get; } = new();
}

/// <summary>
/// An object the column gusset should miss and/or weld to. Boxes are in active-work-plane coordinates.
/// <see cref="OwnAssembly"/> says whether it belongs to the column's assembly.
/// </summary>
internal sealed record GussetObstacle(string Description, Vec3 Min, Vec3 Max)
{
    /// <summary>
    /// True when the obstacle belongs to the column's own assembly. Because this is an init-only
    /// property on a record, it takes part in record equality along with Description, Min and Max.
    /// </summary>
    public bool OwnAssembly { get; init; }

    /// <summary>
    /// An init-only identifier that defaults to 0 when not set. It also takes part in record
    /// equality, so two obstacles with the same box but different Ids are not equal.
    /// </summary>
    public int Id { get; init; }
}

/// <summary>
/// One weld run between work-plane global points <paramref name="A"/> and <paramref name="B"/>.
/// </summary>
internal sealed record GussetWeldPlan(string Name, Vec3 A, Vec3 B, string Description);

/// <summary>
/// A plate shared by several gusset plans.
/// </summary>
internal sealed class GussetSharedPlan
{
    /// <summary>
    /// The plans that share this one plate. The lists below describe the combined plate, not any
    /// single plan.
    /// </summary>
    public List<GussetPlan> Plans {
        get;
    } = new List<GussetPlan>();
    /// <summary>
    /// Outline of the combined plate, kept separate from each member plan's GussetOutline.
    /// </summary>
    public List<Vec3> Outline {
        get;
    } = new List<Vec3>();
    /// <summary>
    /// Second outline of the combined plate, the shared counterpart of GussetPlan.GussetOutline2.
    /// </summary>
    public List<Vec3> Outline2 {
        get;
    } = new List<Vec3>();
    /// <summary>
    /// Summary lines for the shared plate. They are kept apart from each plan's own Checks.
    /// </summary>
    public List<string> Checks {
        get;
    } = new List<string>();
    public List<string> Warnings {
        get;
    } = new List<string>();
    /// <summary>
    /// Same rule as GussetPlan.Problems: any entry here means a hard stop for the shared plate.
    /// </summary>
    public List<string> Problems {
        get;
    } = new List<string>();

    /// <summary>
    /// Base-line start along the member, in mm from its start, for the shared plate. The four base
    /// values carry the same meaning as the matching GussetPlan properties.
    /// </summary>
    public double BaseFrom {
        get; set;
    }

    public double BaseTo {
        get; set;
    }

    /// <summary>
    /// Base-line start in mm from the work point. It pairs with BaseToWork the same way BaseFrom
    /// pairs with BaseTo.
    /// </summary>
    public double BaseFromWork {
        get; set;
    }
    public double BaseToWork {
        get; set;
    }
}

/// <summary>
/// A member as the gusset planners see it: its section, the face point it starts at, its unit axes
/// (along, up, side) and its length, in millimetres in global model coordinates.
/// </summary>
internal sealed record GussetMember(string Profile, string ProfileType, Vec3 StartFace, Vec3 Along, Vec3 Up, Vec3 Side,
    double Length, double Depth, double Width)
{
    public double WebThickness { get; init; }
    public double FlangeThickness { get; init; }
    /// <summary>The beam's own start point, when it could be read.</summary>
    public Vec3? RefStart { get; init; }
    /// <summary>The beam's own end point, when it could be read.</summary>
    public Vec3? RefEnd { get; init; }
    public Vec3 Start => StartFace;
    public double Height => Depth;
}
