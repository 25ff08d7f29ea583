using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One stiffener station of add_stiffeners: EXACTLY ONE of a location (projected onto the member) or the
    /// member whose flanges the stiffeners line up with.
    /// </summary>
    public sealed record StiffenerStationDto(
        LocationDto Location = null,
        OppositeFlangesDto Opposite = null)
    {
        /// <summary>
        /// Every JSON key that matches no property, so the tool can refuse it by name.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }
}
