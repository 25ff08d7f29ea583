using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One drafted tool call. The tool does not execute this; it is handed
    /// back to the calling agent to run.
    /// </summary>
    public sealed record BuildDraftDto(
        string Tool,
        IReadOnlyDictionary<string, object> Arguments,
        string Note,
        IReadOnlyList<string> CheckFirst,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Id = null);

    /// <summary>
    /// One recommended tool call, in the order the calling agent should run
    /// them.
    /// </summary>
    public sealed record RebuildPlanStepDto(
        string Id,
        string Tool,
        IReadOnlyDictionary<string, object> Args);

    /// <summary>
    /// The handoff for a rebuild plan: drafted steps, what was not rebuilt,
    /// what to check first, and optionally the ordered plan steps and a hint.
    /// </summary>
    public sealed record RebuildPlanDto(
        string Status,
        string Summary,
        IReadOnlyList<BuildDraftDto> Steps,
        IReadOnlyList<string> NotRebuilt,
        IReadOnlyList<string> CheckFirst,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<RebuildPlanStepDto> PlanSteps = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Hint = null);

    /// <summary>
    /// Pooled assembly suggestions keyed by match, connection role and
    /// profile.
    /// </summary>
    public sealed record AssemblySuggestionDto(
        string Match,
        string Role,
        string Profile,
        IReadOnlyList<AssemblyPattern> Patterns);
}
