using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Per-GUID outcome of a bolt group modification.
/// </summary>
public sealed record BoltGroupEditResultDto(
    string Guid,
    bool Success,
    string Message,
    string? Type,
    IReadOnlyList<FieldChangeDto> Changes,
    IReadOnlyList<string>? Checks = null,
    IReadOnlyList<PointDto>? BoltPositions = null,
    string? PositionsSource = null)
{
    /// <summary>
    /// Timestamp; omitted from serialized output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Now { get; init; }
}
