using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Identifies the two opposite flanges of a host member that a
    /// stiffener plate may bear against. Keys not mapped to a property
    /// are kept in <see cref="UnknownKeys"/>.
    /// </summary>
    public sealed record OppositeFlangesDto(
        string Member = null,
        string Flanges = null)
    {
        /// <summary>
        /// System.Text.Json fills this with every JSON key that matches no property and writes them
        /// back out on serialization, so unrecognized input survives a round trip.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }
}
