using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch;

/// <summary>
/// What <see cref="ConnectionSketch"/> draws a planned connection from, besides its planned geometry: the
/// members around the joint, the joint's frame, the title and, per layout, bolt hints, cut-outs, notes and
/// the section point. Built by each connection workflow through ConnectionSketchInputs.
/// </summary>
public sealed record ConnectionSketchInput(IReadOnlyList<ConnectionSketchMember> Members, ConnectionSketchFrame? Frame, string Title)
{
    /// <summary>The view layout (endPlate, finPlate, gusset, ...); "auto" or null lets the sketch choose.</summary>
    public string? Layout { get; set; }
    public string? Caption { get; set; }
    public IReadOnlyList<ConnectionSketchBoltHint>? BoltHints { get; set; }
    public IReadOnlyList<ConnectionSketchCutout>? Cutouts { get; set; }
    public IReadOnlyList<string>? Notes { get; set; }
    /// <summary>Where the section across the secondary member is cut, and the direction it looks along.</summary>
    public PointDto? SectionPoint { get; set; }
    public PointDto? SectionToward { get; set; }
}

/// <summary>A member drawn around the joint: its axis (Start to End, world mm), up direction and section.</summary>
public sealed class ConnectionSketchMember
{
    public string? Id { get; set; }
    public string? Guid { get; set; }
    public string? Role { get; set; }
    public string? Profile { get; set; }
    public PointDto Start { get; set; } = new PointDto(0, 0, 0);
    public PointDto End { get; set; } = new PointDto(0, 0, 0);
    public PointDto Up { get; set; } = new PointDto(0, 0, 1);
    public double Height { get; set; }
    public double Width { get; set; }
    public double? FlangeThickness { get; set; }
    public double? WebThickness { get; set; }
    /// <summary>The wall of a hollow section; without it the flange or web thickness stands in.</summary>
    public double? Wall { get; set; }
    /// <summary>I, RHS or CHS.</summary>
    public string? Shape { get; set; }
}

/// <summary>The joint's frame: its origin and the along, up and side directions (world).</summary>
public sealed class ConnectionSketchFrame
{
    public PointDto Origin { get; set; } = new PointDto(0, 0, 0);
    public PointDto Along { get; set; } = new PointDto(1, 0, 0);
    public PointDto Up { get; set; } = new PointDto(0, 0, 1);
    public PointDto Side { get; set; } = new PointDto(0, 1, 0);
}

/// <summary>Where a bolt group's bolts run: along the unit Axis from From to To (mm) about each bolt position.</summary>
public sealed class ConnectionSketchBoltHint
{
    public string Group { get; set; } = string.Empty;
    public PointDto Axis { get; set; } = new PointDto(0, 0, 1);
    public double From { get; set; }
    public double To { get; set; }
}

/// <summary>A cut drawn dashed: its mid-plane outline (world mm) and thickness; SizeText replaces the measured size.</summary>
public sealed record ConnectionSketchCutout(string Name, IReadOnlyList<PointDto> Outline, double Thickness)
{
    public string? SizeText { get; init; }
}
