using System;

namespace TeklaMcpServer.Models;

/// <summary>One segment of a drawing dimension, from a start point to an
/// end point.</summary>
public sealed record DrawingDimensionSegmentDto(
    int? Id,
    string Type,
    DrawingSpacePointDto Start,
    DrawingSpacePointDto End,
    double? UpX,
    double? UpY,
    double? DistanceModelMm,
    double? ComputedValueMm);
