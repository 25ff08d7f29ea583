/*
 * Describes one graphic item in a batch drawing request; every parameter defaults to null, so any
 * omitted argument is null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record DrawingGraphicItemDto(
        string Shape = null,
        IReadOnlyList<DrawingPointDto> Points = null,
        string Color = null,
        string LineType = null,
        string Fill = null,
        string Symbol = null,
        double? TextHeightPaperMm = null,
        double? AngleDeg = null) : IBatchItem
    {
        /// <summary>
        /// During System.Text.Json deserialization, JSON properties that match no member are
        /// gathered here instead of being dropped.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }
}
