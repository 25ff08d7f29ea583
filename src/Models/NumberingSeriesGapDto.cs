using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>Gaps in one StartNumber series; empty MissingNumbers means clean.</summary>
    public sealed record NumberingSeriesGapDto(
        string Kind,
        string? Prefix,
        int StartNumber,
        int LowestUsed,
        int HighestUsed,
        int Objects,
        int Missing,
        IReadOnlyList<int> MissingNumbers);
}
