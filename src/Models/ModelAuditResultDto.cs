/*
 * Holds a model audit's outcome as a record: its scope, per-check results, finding total, elapsed
 * time, truncation state, skipped checks, warnings and message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record ModelAuditResultDto(
    ModelAuditScopeDto Scope,
    ModelAuditChecksDto Checks,
    int TotalFindings,
    long ElapsedMs,
    bool Truncated,
    string TruncatedCheck,
    IReadOnlyList<string> SkippedChecks,
    IReadOnlyList<string> Warnings,
    string Message)
{
    public bool Complete { get; init; }
    /// <summary>
    /// Reads as 1 unless an object initializer sets it.
    /// </summary>
    public int Call { get; init; } = 1;
    /// <summary>
    /// While null, Continue and StartedOver are left out of the serialized JSON, so they appear
    /// only once set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Continue { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StartedOver { get; init; }
}
