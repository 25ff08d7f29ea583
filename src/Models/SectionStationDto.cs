using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// An along-member reference for a plan/detailing operation,
    /// given either by an end (From) or by a distance (Along).
    /// Unrecognised keys are collected in UnknownKeys.
    /// </summary>
    public sealed record SectionStationDto(string? From = null, double? Along = null)
    {
        /// <summary>
        /// JsonExtensionData collects every key that does not match From or Along, so a misspelled
        /// key ends up here rather than failing deserialization. The dictionary stays null when no
        /// such keys are present.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}
