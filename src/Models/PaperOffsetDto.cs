/*
 * Holds an optional shift on the drawing sheet in paper millimetres, with unrecognized JSON keys
 * collected in UnknownKeys.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Each axis is nullable, so a missing Dx or Dy can be told apart from an explicit zero.
    /// </summary>
    public sealed record PaperOffsetDto(
        [property: Description("Right (+) / left (-), paper mm.")] double? Dx = null,
        [property: Description("Up (+) / down (-), paper mm.")] double? Dy = null)
    {
        // A key no declared member consumed lands here.
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}
