using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The single planning input for one splice between two members.
/// </summary>
public sealed record SpliceConnectionSpec(
    string First,
    string Second,
    double Gap,
    double MaxGap,
    double MaxFit,
    bool AllowDifferentProfiles,
    SpliceFlangeSpec Flange,
    SpliceWebSpec Web,
    string PlateMaterial,
    bool AllowExisting = false,
    bool Preview = false,
    bool Sketch = false);

/// <summary>
/// The profile name and section dimensions (H/B/tf/tw/r) of one member prepared for splicing.
/// </summary>
internal sealed record SpliceSection(
    string Profile,
    double H,
    double B,
    double Tf,
    double Tw,
    double R);

/// <summary>
/// The splice frame: both sections, the current gap, the origin and the axes E1/E2/E3.
/// <c>Orientation</c> describes how E2/E3 were identified.
/// </summary>
internal sealed record SpliceJoint(
    SpliceSection First,
    SpliceSection Second,
    double CurrentGap,
    Vec3 Origin,
    Vec3 E1,
    Vec3 E2,
    Vec3 E3,
    string Orientation);

/// <summary>A steel plate planned in the joint frame.</summary>
internal sealed class SplicePlannedPlate
{
    /// <summary>
    /// Keeps the outline as given, in the joint frame, and applies no check to thickness or corner
    /// count.
    /// </summary>
    public SplicePlannedPlate(
        string name,
        string role,
        double thickness,
        IReadOnlyList<Vec3> outline)
    {
        Name = name;
        Role = role;
        Thickness = thickness;
        Outline = outline;
    }

    public string Name { get; }

    public string Role { get; }
    public double Thickness { get; }

    // Joint frame.
    public IReadOnlyList<Vec3> Outline { get; }
}

/// <summary>
/// A planned bolt group with its line, spacings and hole positions.
/// </summary>
internal sealed class SplicePlannedBolts
{
    public string Name { get; set; } = string.Empty;

    // Which member this group belongs to.
    public string Member { get; set; } = string.Empty;
    public List<string> Plates { get; } = new();

    public List<double> SpacingX { get; } = new();
    public List<double> SpacingY { get; } = new();
    /// <summary>
    /// First, Second, Axis and the check vectors start at the zero vector, so a group whose line is
    /// never set still holds zero values rather than null.
    /// </summary>
    public Vec3 First { get; set; } = new(0, 0, 0);
    public Vec3 Second { get; set; } = new(0, 0, 0);
    public Vec3 Axis { get; set; } = new(0, 0, 0);
    public Vec3 CheckV { get; set; } = new(0, 0, 0);
    public Vec3 CheckS { get; set; } = new(0, 0, 0);
    public List<Vec3> Positions { get; } = new();
    public List<double> Along { get; } = new();
    public List<double> Across { get; } = new();

    // Expected along/across line coordinates.
    public List<(double Along, double Across)> Expected { get; } = new();
    /// <summary>
    /// Defaults to zero until planning sets it.
    /// </summary>
    public double Pack { get; set; }
    public double Size { get; set; }
    public string Standard { get; set; } = string.Empty;
    public BoltOptionsDto? Options { get; set; }
}

/// <summary>
/// A planned splice: plates, bolt groups, edge distances, and the accumulated
/// checks, warnings and problems.
/// </summary>
internal sealed class SplicePlan
{
    /// <summary>
    /// Starts with empty plate, bolt, edge and message lists; planning steps add to these lists,
    /// and Fit and Gap stay at zero until they are set.
    /// </summary>
    public SplicePlan(SpliceJoint joint)
    {
        Joint = joint;
        Plates = new List<SplicePlannedPlate>();
        Bolts = new List<SplicePlannedBolts>();
        Edges = new List<SpliceEdgeDistanceDto>();
        Checks = new List<string>();
        Warnings = new List<string>();
        Problems = new List<string>();
    }

    public SpliceJoint Joint { get; }
    public List<SplicePlannedPlate> Plates { get; }
    public List<SplicePlannedBolts> Bolts { get; }
    public List<SpliceEdgeDistanceDto> Edges { get; }

    public double Fit { get; set; }
    public double Gap { get; set; }
    public List<string> Checks { get; }
    public List<string> Warnings { get; }
    public List<string> Problems { get; }

    /// <summary>
    /// Maps a joint-frame point to model coordinates: origin plus X along E1, Y along E2, Z along
    /// E3. For example, with origin (1000,0,0), E1 (1,0,0) and E2 (0,1,0), local (10,20,0) maps to
    /// (1010,20,0).
    /// </summary>
    public Vec3 G(Vec3 local) => Joint.Origin + (Joint.E1 * local.X) + (Joint.E2 * local.Y) + (Joint.E3 * local.Z);
    /// <summary>
    /// Maps a joint-frame direction without the origin and scales it to unit length, so a zero
    /// local vector gives whatever Normalized returns for zero length.
    /// </summary>
    public Vec3 Direction(Vec3 local) => ((Joint.E1 * local.X) + (Joint.E2 * local.Y) + (Joint.E3 * local.Z)).Normalized();

    /// <summary>
    /// Converts every outline corner with G and keeps the corner order, so the model outline
    /// follows the joint-frame outline point for point.
    /// </summary>
    public IReadOnlyList<Vec3> GlobalOutline(SplicePlannedPlate plate) =>
        plate.Outline.Select(G).ToList();
}
