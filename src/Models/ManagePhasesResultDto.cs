/*
 * Defines the JSON result of a phase action: a record holding the summary, outcome and phase list,
 * plus optional move details that callers set through init properties and that are left out of the
 * output while null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of a phase action. The optional move fields are omitted from JSON when null.
    /// </summary>
    public sealed record ManagePhasesResultDto(
        EditSummaryDto Summary,
        string Action,
        bool Success,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PhaseDto Before,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PhaseDto After,
        IReadOnlyList<PhaseDto> Phases)
    {
        /// <summary>
        /// The count is a nullable int, so an unset value is omitted from the JSON rather than
        /// written as zero.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ObjectsInPhase { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Moved { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MovedFromPhase { get; init; }

        /// <summary>
        /// Only null is skipped; an empty list is still written to the JSON as an empty array.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string> MovedPartIds { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, List<string>> MovedOtherIds { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BulkBatchDto Batch { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string> NotMoved { get; init; }
    }
}
