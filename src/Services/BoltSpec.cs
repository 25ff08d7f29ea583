/*
 * Holds a complete bolt group description as one immutable value: the joined parts, two placement
 * points, spacing, lengths, included components and orientation.
 */
using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Only the last three parameters are optional; omitting them leaves ThreadInMaterial and Holes
/// null and RowsFromFirstPoint false.
/// </summary>
public sealed record BoltSpec(
    string PartToBeBolted,
    string PartToBoltTo,
    IReadOnlyList<string> OtherParts,
    LocationDto FirstPoint,
    LocationDto SecondPoint,
    string Standard,
    double Size,
    IReadOnlyList<double> SpacingX,
    IReadOnlyList<double> SpacingY,
    string BoltType,
    double Tolerance,
    double CutLength,
    double ExtraLength,
    bool Bolt,
    bool Nut1,
    bool Nut2,
    bool Washer1,
    bool Washer2,
    bool Washer3,
    PartPositionDto Position,
    VectorDto BoltDirection,
    bool? ThreadInMaterial = null,
    bool RowsFromFirstPoint = false,
    BoltHoleSettings? Holes = null);
