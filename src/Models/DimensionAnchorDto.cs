/*
 * Describes one end of a drawing dimension as a model part plus a position on that part. Any JSON
 * key that matches neither member is kept in UnknownKeys rather than dropped.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Both members default to null, so an empty JSON object deserializes with neither one set.
    /// </summary>
    public sealed record DimensionAnchorDto(
        [property: Description("The model part: its GUID or Tekla object ID (the number Inquire shows).")] string? Part = null,
        [property: Description("Where on the part: min | max | center (its extent along the dimension axis in the view) or start | end (the AS-BUILT end faces of a beam or column, fittings included, on its reference line).")] string? At = null)
    {
        // A key no declared member consumed lands here.
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}
