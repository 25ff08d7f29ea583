/*
 * Defines the JSON result of a custom component import. ImportCustomComponentResultDto holds the
 * fields that every result has as positional parameters and extra details as init-only properties.
 * Each entry in InstancesChanged is an ImportedInstanceChangeDto. In both records, the extra
 * details are left out of the serialized output while they are null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The positional parameters carry no ignore attribute, so a null Before, InpInModel or
    /// InpCopiedTo is still written under default serializer options.
    /// </summary>
    public sealed record ImportCustomComponentResultDto(
        bool Success,
        bool DryRun,
        string File,
        string Name,
        string ImportedAs,
        bool Existed,
        CustomCatalogItemDto? Before,
        IReadOnlyList<CustomCatalogItemDto> Arrived,
        string? InpInModel,
        string? InpCopiedTo,
        string Message)
    {
        /// <summary>
        /// These properties are set with an object initializer or a with expression. Any left
        /// unassigned stay null and drop out of the JSON.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Renamed { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? RenamedParts { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? LeftAlone { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? RenamedFile { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CustomCatalogItemDto? ExistingAfter { get; init; }

        /// <summary>
        /// Only null is dropped, so ExistingUnchanged = false is written as false, while an unset
        /// value disappears.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ExistingUnchanged { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PlacedInstances { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? InstancesCompared { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? InstancesRegenerated { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ImportedInstanceChangeDto>? InstancesChanged { get; init; }
    }

    /// <summary>
    /// ChildrenBefore and ChildrenAfter are positional, so they are written even when null. Changes
    /// is a non-nullable list.
    /// </summary>
    public sealed record ImportedInstanceChangeDto(
        int Id,
        int? ChildrenBefore,
        int? ChildrenAfter,
        IReadOnlyList<string> Changes)
    {
        /// <summary>
        /// A value of 0 is still written, because the condition omits only null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? RecreatedChildren { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? RecreatedKinds { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? AddedChildren { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? RemovedChildren { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<int>? OldChildIds { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<int>? NewChildIds { get; init; }
    }
}
