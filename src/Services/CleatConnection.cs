/*
 * These types hold a cleat connection between two members before anything is written to the model.
 * CleatSpec carries the user's inputs, and CleatMember carries what is read from each member.
 * CleatPlan gathers both along with a local frame, the problems, checks and warnings found, the
 * planned cleats and the bolt points. Geometry turns the plan into plates and bolts. Each cleat
 * gives two plates, one per leg, both as thick as the angle, and all bolt points form one group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>The inputs the user gave for a cleat connection.</summary>
internal sealed record CleatSpec(string Profile, AngleSize Angle, string Sides, int Bolts, double Pitch, double EndDistance,
    double? Gauge, double BoltSize, string Standard, double? WeldSize, string Material, string? Primary = null,
    string? Secondary = null, bool AllowExisting = false, bool Preview = false, bool Sketch = false);

/// <summary>
/// Start with the Along, Up and Side vectors places the member, and the remaining doubles give its
/// section sizes.
/// </summary>
internal sealed record CleatMember(string Guid, int Id, string Profile, string Material, string Class, Vec3 Start, Vec3 Along, Vec3 Up, Vec3 Side,
    double Length, double Height, double Width, double FlangeThickness, double WebThickness, double RootRadius, string? Piece = null);

/// <summary>One cleat of a plan: its corners, its legs and the parts written for it.</summary>
internal sealed class PlannedCleat
{
    public int Sign { get; init; }
    public string Word { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public Vec3 Start { get; init; }
    public Vec3 End { get; init; }
    /// <summary>
    /// Lists default to empty arrays, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<Vec3> Corners { get; init; } = Array.Empty<Vec3>();
    /// <summary>
    /// Geometry builds one plate from these leg points and one from WebLegMid.
    /// </summary>
    public IReadOnlyList<Vec3> FlangeLegMid { get; init; } = Array.Empty<Vec3>();
    public IReadOnlyList<Vec3> WebLegMid { get; init; } = Array.Empty<Vec3>();
    public IReadOnlyList<Vec3> NotchMid { get; init; } = Array.Empty<Vec3>();
    public double RotationOffset { get; init; }
    public Vec3 Heel { get; init; }
    public double NotchThickness { get; init; }
    /// <summary>
    /// These are the only settable members and stay null until set after the plan is built.
    /// </summary>
    public string? Guid { get; set; }
    public string? WeldGuid { get; set; }
    public string? NotchGuid { get; set; }
}

/// <summary>Everything decided for one pair of members, before anything is written.</summary>
internal sealed class CleatPlan
{
    public CleatMember Primary { get; init; }
    public CleatMember Secondary { get; init; }
    public CleatSpec Spec { get; init; }
    public Vec3 Origin { get; set; }
    public Vec3 X { get; set; }
    public Vec3 Y { get; set; }
    public Vec3 Z { get; set; }
    public bool FrameReady { get; set; }
    /// <summary>
    /// These lists are get-only, so callers append to them instead of replacing them.
    /// </summary>
    public List<string> Problems { get; } = new();
    public List<string> Checks { get; } = new();
    public List<string> Warnings { get; } = new();
    public string Situation { get; set; } = string.Empty;
    public double SlopeDegrees { get; set; }
    public string SecondaryEnd { get; set; }
    public List<PlannedCleat> Cleats { get; } = new();
    /// <summary>
    /// When this stays empty, Geometry returns no bolt group; otherwise one group holds every
    /// point, sized by Spec.BoltSize.
    /// </summary>
    public List<Vec3> BoltPoints { get; } = new();
    public string BoltsDescription { get; set; } = string.Empty;
    public double CleatLength { get; set; }
    public double Gauge { get; set; }
    public double Hole { get; set; }
    public double Pack { get; set; }
    public double WeldSize { get; set; }
    public string? BoltGuid { get; set; }

    /// <summary>What the plan puts on the model: the cleats' plates, and their bolts.</summary>
    public PlannedConnectionGeometry Geometry() => new(
        (from c in Cleats
        from m in new[]
        {
            PlannedGeometryBuilder.Plate($"cleat {c.Word} (leg on the flange)", c.FlangeLegMid, Spec.Angle.Thickness),
            PlannedGeometryBuilder.Plate($"cleat {c.Word} (leg on the web)", c.WebLegMid, Spec.Angle.Thickness),
        }
        select m).ToList(),
        BoltPoints.Count == 0 ? Array.Empty<PlannedBoltGroup>()
            : new[] { new PlannedBoltGroup("cleat bolts", BoltPoints.Select(p => p.ToPoint()).ToList(), Spec.BoltSize) });
}
