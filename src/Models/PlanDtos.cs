using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One step's outcome inside a <c>tekla_model_apply_plan</c> result.
    /// <see cref="Ids"/> lists the extracted id(s) as a dedicated array and
    /// is omitted (null) when there are none. <see cref="Result"/> is the
    /// parsed host payload itself, embedded unquoted; <see cref="Truncated"/>
    /// flags whether it was capped. Null members and zero/false counters
    /// are left out when serialized.
    /// </summary>
    public sealed record PlanStepResultDto(
        string Id,
        string Tool,
        string Status,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string> Ids = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        int IdCount = 0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string> Warnings = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string> DependsOn = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string> ArgumentAliases = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        long Ms = 0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        JsonNode Result = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        bool Truncated = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        WriteVerificationDto Verification = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string Covered = null);

    /// <summary>
    /// Per-status counts of a plan's steps.
    /// </summary>
    public sealed record PlanSummaryDto(
        int Steps,
        int Ok,
        int DryRun,
        int SchemaOnly,
        int Refused,
        int Failed,
        int Skipped,
        int NotRun);

    /// <summary>
    /// Outcome of a single <c>rollbackToken</c> invocation.
    /// </summary>
    public sealed record PlanRollbackDto(
        IReadOnlyList<string> Deleted,
        IReadOnlyList<string> NotDeleted,
        string Message);
}
