#pragma warning disable CS1591
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Response DTO for hanger-fin creation.
/// </summary>
public sealed record HangerFinSummaryDto(
    double AngleDegrees,
    double? PlanAngleDegrees,
    double LandingAlong,
    double LandingAcross,
    string HangerEnd,
    IReadOnlyList<double> BoltsFromTop,
    double TabEnd,
    double CapBottom,
    double CapTop,
    double FinTop,
    double FitDistance,
    double TabClearance,
    double FinFootAcross,
    bool FinWeldBothSides);
