using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    // "How is this component already used in THIS model?" — the instance usage a component's own
    // definition can't say: which profile pairs it's combined with and which settings values the
    // instances actually carry, read off sampled placed instances.
    public sealed record CustomComponentUsageDto(
        string LearnedUtc, string Scope, int Instances, int InstancesRead,
        IReadOnlyList<string> ProfilePairs, IReadOnlyList<int> ExampleIds, IReadOnlyList<string> SharedSettings,
        int OutlierCount, IReadOnlyList<string> Outliers);
}
