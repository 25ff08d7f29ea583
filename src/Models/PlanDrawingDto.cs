using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// A drawing the plan dealt with, as reported in a <see cref="PlanResultDto"/>'s <c>Drawing</c> slot.
/// </summary>
public sealed record PlanDrawingDto(
    string Handle,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mark,
    bool OpenedByPlan,
    string Ending,
    string Kept,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error = null);
