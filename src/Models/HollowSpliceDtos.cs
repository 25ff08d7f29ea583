using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models {
    /// <summary>
    /// Bolt options arrive as JSON. Omitted nullable fields stay null, so an absent value can be
    /// told apart from zero, while PerLine defaults to 2.
    /// </summary>
    public sealed record HollowSpliceBoltsDto(
        string Lines = null,
        int PerLine = 2,
        double? Pitch = null,
        double? Gauge = null,
        double? GaugeTopBottom = null,
        double? EdgeDistance = null,
        double? Size = null,
        string Standard = null,
        string Type = null,
        BoltOptionsDto BoltOptions = null) {
        /// <summary>
        /// System.Text.Json puts every JSON property that matches no parameter here, keyed by its
        /// name, so unexpected keys stay available to the caller.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }

    /// <summary>
    /// Thickness and Length fall back to 0 when omitted, whereas Depth stays null.
    /// </summary>
    public sealed record HollowSpliceHaunchesDto(
        string At = null,
        string Placement = null,
        double Thickness = 0,
        double Length = 0,
        double? Depth = null) {
        /// <summary>
        /// Collects unmatched haunch keys the same way as for bolts.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }

    public sealed record HollowSpliceBoltDto(string Line, int Index, double Across, double Up, PointDto Point, double EdgeDistance, double TubeClearance);

    public sealed record HollowSpliceObjectDto(string Kind, string Name, string Guid, int? Id);
}
