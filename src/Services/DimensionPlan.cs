using System.Collections.Generic;

namespace TeklaMcpServer.Services;

/// <summary>
/// Planned points and up direction for one effective dimension.
/// </summary>
public sealed record DimensionPlan(
    IReadOnlyList<PlannedDimensionPoint> Points,
    double UpX,
    double UpY,
    int Merged,
    double UpSpreadMm);
