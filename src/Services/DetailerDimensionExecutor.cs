using System.Collections.Generic;
using Tekla.Structures.Drawing;

namespace TeklaMcpServer.Services;

/// <summary>
/// One anchor of a validated dimension request: its index, the part and the
/// place on that part.
/// </summary>
public sealed record ValidatedAnchor(int Index, string Part, string At);

/// <summary>
/// A validated Detailer dimension request.
/// </summary>
public sealed record ValidatedDimensionRequest(
    IReadOnlyList<ValidatedAnchor> Anchors,
    IReadOnlyList<ValidatedDrawingPoint> Points,
    int? ViewId,
    string Axis,
    string Side,
    double DistancePaperMm,
    string Settings,
    string DimensionType,
    string Arrowhead,
    string Kind = "straight",
    IReadOnlyList<ValidatedDrawingPoint>? ArcPoints = null,
    IReadOnlyList<(double X, double Y)>? Directions = null,
    string? CurvedType = null,
    string? CurvedMeasure = null,
    string? AngleFormat = null);

/// <summary>
/// One planned dimension point with its source.
/// </summary>
public sealed record PlannedDimensionPoint(string Source, double X, double Y, double Z);
