// Typed result records for the steel-splice bolt summaries, the web-plate summary and the bolt edge distances.
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    // the web-plate geometry: plate size, bolt rows and columns, bolt size and standard;
    // unrecognised keys are kept in UnknownKeys
    public sealed record SpliceWebPlatesDto(
        double? Thickness = null,
        double? Length = null,
        double? Height = null,
        IReadOnlyList<double> BoltRows = null,
        string RowsFrom = null,
        IReadOnlyList<double> BoltColumns = null,
        IReadOnlyList<double> BoltColumnsSecond = null,
        double? Size = null,
        string Standard = null,
        BoltOptionsDto BoltOptions = null,
        bool? BothSides = null)
    {
        /// <summary>
        /// System.Text.Json routes every JSON property that matches no record member into this
        /// dictionary on read and writes its entries back as top-level properties on write, so
        /// round-tripping keeps them. It needs a settable property, hence init; it stays null when
        /// nothing was unmatched, so callers must null-check before enumerating.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }

    // one bolt group of a splice
    public sealed record SpliceBoltGroupDto(
        string Name,
        string Member,
        IReadOnlyList<string> Through,
        int Bolts,
        double Size,
        string Standard,
        IReadOnlyList<double> Along,
        IReadOnlyList<double> Across,
        string Guid);

    // one bolt's edge distance
    public sealed record SpliceEdgeDistanceDto(
        string Group,
        string Edge,
        double Distance,
        double Minimum,
        bool Ok);
}
