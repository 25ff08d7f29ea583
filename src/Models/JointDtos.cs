/*
 * Records that carry joint data as JSON: a pair of named parts with optional attribute overrides,
 * and a tally of counts whose optional figures are left out of the output when unset.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record JointPairDto(string Primary, string Secondary)
    {
        [JsonPropertyName("attributes")]
        public IReadOnlyList<AttributeOverrideDto> Attributes { get; init; }

        /// <summary>
        /// Any JSON properties besides the ones bound to Primary, Secondary and Attributes land
        /// here on deserialization instead of being discarded.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }

    public sealed record JointCountsDto(
        int Joints,
        int FilteredOut,
        int ThroughPlates,
        int Ambiguous,
        int Unjoined,
        int IgnoredObjects,
        int ExistingComponentsUnread,
        int AlreadyConnected,
        bool? ThroughPlatesComplete = null,
        IReadOnlyList<ProfilePairCountDto> ByProfilePair = null,
        int? ProfilePairs = null,
        int? Apart = null,
        int? RestingOn = null
    )
    {
        /// <summary>
        /// Redeclaring each optional positional parameter as a property lets the JsonIgnore
        /// attribute apply; a null value, which is the constructor default, drops that key from
        /// serialized output.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ThroughPlatesComplete { get; init; } = ThroughPlatesComplete;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ProfilePairCountDto> ByProfilePair { get; init; } = ByProfilePair;

        /// <summary>
        /// Serialized only when populated.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ProfilePairs { get; init; } = ProfilePairs;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Apart { get; init; } = Apart;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? RestingOn { get; init; } = RestingOn;
    }
}
