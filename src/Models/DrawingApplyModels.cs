/*
 * Immutable records carrying the results of view operations: counts and remaining names after
 * deleting views, and each view's work area and depth before and after a change.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record DeleteModelViewsResultDto(
    bool Success,
    int Requested,
    int Deleted,
    IReadOnlyList<DeleteModelViewRowDto> Results,
    IReadOnlyList<string> RemainingViews,
    string Message);

public sealed record ViewDepthDto(
    double Up,
    double Down,
    string Covers);

/// <summary>
/// The depth fields default to null, so a row can be built without any depth comparison.
/// </summary>
public sealed record ViewWorkAreaRowDto(
    string Name,
    bool Visible,
    BoundingBoxDto Before,
    BoundingBoxDto After,
    int? PartsNotInsideBefore,
    int? PartsNotInsideAfter,
    bool Changed,
    bool? ReadBack,
    string Note,
    ViewDepthDto DepthBefore = null,
    ViewDepthDto DepthAfter = null,
    int? PartsOutsideDepthBefore = null,
    int? PartsOutsideDepthAfter = null);
