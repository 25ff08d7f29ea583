using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>The bolt pattern of one splice point.</summary>
    public sealed record HollowSpliceBoltPattern(string Lines,
                                                  int PerLine,
                                                  double? Pitch,
                                                  double? Gauge,
                                                  double? GaugeTopBottom,
                                                  double? EdgeDistance,
                                                  double Size,
                                                  string Standard,
                                                  string BoltType,
                                                  BoltOptionsDto BoltOptions);

    /// <summary>One haunch-plate specification.</summary>
    public sealed record HollowSpliceHaunchSpec(string At,
                                                 string Placement,
                                                 double Thickness,
                                                 double Length,
                                                 double? Depth,
                                                 bool PlacementGiven = true);
}
