using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models {
    /// <summary>
    /// DTO for the <c>location</c> oneOf on <c>add_nonref_part</c>.
    /// Cross-arm exclusivity (an arm names exactly one of Grid /
    /// Level / Frame) is validated at the application layer.
    /// Unrecognised keys are collected in <see cref="UnknownKeys"/>.
    /// </summary>
    public sealed record LocationDto(
        double? X = null,
        double? Y = null,
        double? Z = null,
        string? Grid = null,
        string? Level = null,
        double? Dx = null,
        double? Dy = null,
        double? Dz = null,
        MemberLocationDto? Frame = null) {
        /// <summary>
        /// JSON keys that match no constructor parameter land here instead of being dropped
        /// silently; null when the payload had none, so callers can reject typos.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// Referential location arm. The <c>Part</c> identifies the base
    /// member; <c>From</c> names the picking face; <c>Along</c> measures
    /// along the centerline; <c>Up</c> and <c>Side</c> are optional offsets.
    /// </summary>
    public sealed record MemberLocationDto(
        string? Part = null,
        string? From = null,
        double? Along = null,
        double? Up = null,
        double? Side = null) {
        /// <summary>
        /// Catches unrecognised keys inside the frame arm the same way; stays null when every key
        /// matched Part, From, Along, Up or Side.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}
