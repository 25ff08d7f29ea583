/*
 * Records that carry the results of a bolt group query and are serialized with System.Text.Json.
 * Optional members are left out of the output when they are null. The compact form renames
 * BoltCount to "count" and BoltLength to "length" in JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Groups, Compact and Parts are each dropped from JSON when null, so a result can hold full
    /// groups, compact groups, or both; Count, NotBoltGroups and Message are always written.
    /// </summary>
    public sealed record BoltGroupsResultDto(
        int Count,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<BoltGroupInfoDto> Groups,
        IReadOnlyList<string> NotBoltGroups,
        string Message)
    {
        /// <summary>
        /// Set through init rather than the constructor, so it stays null and unwritten unless
        /// given in an object initializer or a with expression.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<BoltGroupCompactDto>? Compact { get; init; }

        /// <summary>
        /// Like Compact, this is written only when it has been assigned.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<BoltedPartBriefDto>? Parts { get; init; }
    }

    // Brief form of BoltGroupInfoDto.
    public sealed record BoltGroupCompactDto(
        int Id,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Type,
        string? Bolt,
        [property: JsonPropertyName("count")] int?    BoltCount,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Holes,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Tolerance,
        [property: JsonPropertyName("length")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? BoltLength,
        IReadOnlyList<int> PartIds,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Problem);

    /// <summary>
    /// Guid and Name are left out of JSON when null, but Profile is written even when it is null.
    /// </summary>
    public sealed record BoltedPartBriefDto(
        int Id,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Guid,
        string? Profile,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name);
}
