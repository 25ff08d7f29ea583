using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>Per-object outcome of set_phase.</summary>
    public sealed record SetPhaseObjectResultDto(
        string Guid, bool Success,
        string Message, string ModelObjectType,
        int? PhaseBefore, int? PhaseAfter)
    {
        /// <summary>
        /// Written only when set; a null Id drops the "Id" key from the JSON entirely rather than
        /// emitting "Id": null, so readers must treat the key as optional.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Id { get; init; }
    }

    /// <summary>
    /// Results may hold fewer rows than Summary counts.
    /// </summary>
    public sealed record SetPhaseResultDto(
        EditSummaryDto Summary,
        IReadOnlyList<SetPhaseObjectResultDto> Results)
    {
        /// <summary>
        /// Omitted when null, so an absent key means no count was set, not zero rows; a set value
        /// of 0 is still written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? RowsNotListed { get; init; }

        /// <summary>
        /// Batch appears only on bulk runs that assign it; single-call output carries no Batch key.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BulkBatchDto? Batch { get; init; }
    }

    /// <summary>One phase. <c>Number</c> is the Tekla int.</summary>
    public sealed record PhaseDto(int Number, string? Name, string? Comment, bool IsCurrent);

    /// <summary>
    /// <see cref="Phases"/> lists the model's phases. <see cref="Lots"/> is attached only when lots were
    /// requested and is omitted from the output otherwise.
    /// </summary>
    public sealed record PhaseListResultDto(IReadOnlyList<PhaseDto> Phases)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public LotListDto? Lots { get; init; }
    }

    /// <summary>One lot. <see cref="Number"/> is the Tekla int; <see cref="Assemblies"/> + <see cref="WeightKg"/>
    /// are the assembly count and summed weight for this lot.</summary>
    public sealed record LotRowDto(int Number, string? Name, int Assemblies, double WeightKg);
}
