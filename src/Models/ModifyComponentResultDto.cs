using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of tekla_modify_component_attributes. Mirrors the other
    /// tekla_modify_* tools: a structured result with a Summary, the
    /// attribute changes and the component parts before and after the edit.
    /// </summary>
    public sealed record ModifyComponentResultDto(
        EditSummaryDto Summary,
        string Guid,
        string Name,
        int Number,
        string Status,
        IReadOnlyList<ComponentAttributeChangeDto> Changes,
        IReadOnlyList<ComponentPartDto> PartsBefore,
        IReadOnlyList<ComponentPartDto> PartsAfter,
        IReadOnlyList<string> PartChanges)
    {
        /// <summary>
        /// Number of non-part sub-objects before the edit; omitted from JSON
        /// when not set.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? OtherObjectsBefore { get; init; }

        /// <summary>Same as OtherObjectsBefore, after the edit.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? OtherObjectsAfter { get; init; }

        /// <summary>
        /// Which read-back path confirmed the edit; omitted from JSON when
        /// not set.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ReadBack { get; init; }
    }
}
