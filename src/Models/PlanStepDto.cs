/*
 * Immutable plan step with an id, a tool name and optional JSON arguments.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record PlanStepDto(
        string Id,
        string Tool,
        JsonElement? Args)
    {
        /// <summary>
        /// During deserialization, JSON properties that match no other member are collected here
        /// rather than dropped.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }
}
