/*
 * Holds the input sizes and the computed result for a side end plate. A spec record carries plate,
 * weld and stiffener sizes. A plan object carries init-only geometry values plus mutable message
 * lists. A stiffener record derives its own rectangular outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;

namespace TeklaMcpServer.Services;

/// <summary>
/// Width, Height and StiffenerWidth are nullable, so they may be left unset, unlike the other
/// sizes.
/// </summary>
public sealed record EndPlateSidePlateSpec(
    double Thickness,
    double? Width,
    double? Height,
    double WeldSize,
    double StiffenerThickness,
    double? StiffenerWidth,
    double StiffenerWeldSize);

/// <summary>
/// A side end plate, designed explicitly instead of inherited from the beam's end.
/// </summary>
internal sealed class SidePlatePlan
{
    /// <summary>The outline of the tip plate.</summary>
    public IReadOnlyList<SidePoint> TipPlate { get; init; } = Array.Empty<SidePoint>();

    public double Seat { get; init; }

    public double TipTop { get; init; }

    public double TipBottom { get; init; }

    public double TipWidth { get; init; }

    public double TipHeight { get; init; }

    public IReadOnlyList<IReadOnlyList<SidePoint>> FlangeWelds { get; init; } =
        Array.Empty<IReadOnlyList<SidePoint>>();

    public IReadOnlyList<SideStiffener> Stiffeners { get; init; } = Array.Empty<SideStiffener>();

    public double ColumnCentreS { get; init; }

    public double BoltLength { get; init; }

    public double HeadHeight { get; init; }

    public double InsertRoom { get; init; }

    /// <summary>
    /// These lists are get-only but mutable, so messages can be added after the init-only geometry
    /// is set; each instance starts with its own empty lists.
    /// </summary>
    public List<string> Problems { get; } = new List<string>();

    public List<string> Warnings { get; } = new List<string>();

    public List<string> Checks { get; } = new List<string>();

}

/// <summary>
/// Outline builds a new four-corner array on each read, in loop order with every z at 0; WebEdge 0,
/// OuterEdge 100, Top 200, Bottom 0 gives (0,200), (100,200), (100,0), (0,0).
/// </summary>
internal sealed record SideStiffener(
    bool Near,
    double WebEdge,
    double OuterEdge,
    double Top,
    double Bottom,
    bool ReachesTipPlane)
{
    /// <summary>
    /// The stiffener's outline, web edge to outer edge and top to bottom.
    /// </summary>
    public IReadOnlyList<SidePoint> Outline => new[]
    {
        new SidePoint(WebEdge, Top, 0),
        new SidePoint(OuterEdge, Top, 0),
        new SidePoint(OuterEdge, Bottom, 0),
        new SidePoint(WebEdge, Bottom, 0),
    };
}
