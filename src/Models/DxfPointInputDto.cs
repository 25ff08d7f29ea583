using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Raw DXF contour point input. X/Y are nullable so a missing field can be
    /// detected after deserialization; unknown keys are collected separately.
    /// </summary>
    public sealed record DxfPointInputDto(double? X = null, double? Y = null)
    {
        /// <summary>
        /// System.Text.Json puts any JSON property not matching X or Y here instead of dropping it;
        /// null when none appear.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}
