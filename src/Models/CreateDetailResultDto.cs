/*
 * Reports the outcome of creating a detail object for JSON output, and the weld, check and contact
 * fields are optional and default to null.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Message has order -1, so it is written first in the JSON, ahead of properties at the default
/// order 0.
/// </summary>
public sealed record CreateDetailResultDto(
    EditSummaryDto Summary,
    bool Success,
    [property: System.Text.Json.Serialization.JsonPropertyOrder(-1)]
    string Message,
    string ObjectType,
    string? Guid,
    int? Id,
    IReadOnlyList<PointDto> Points,
    string? WeldPosition = null,
    IReadOnlyList<string>? Checks = null,
    string? ContactSide = null,
    double? ContactGap = null
);
