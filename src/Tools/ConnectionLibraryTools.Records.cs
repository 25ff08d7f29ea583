/*
 * Declares private records that the partial ConnectionLibraryTools class uses for joint search
 * results, cached search state and connection library save details.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

public sealed partial class ConnectionLibraryTools
{
    private sealed partial record BulkPlan;

    /// <summary>
    /// NotSplices, NotGussets and InPlaneTaken default to zero, so a result can be built from the
    /// four lists and JointsFound alone.
    /// </summary>
    private sealed record FoundJoints(
        System.Collections.Generic.IReadOnlyList<FoundJointDto> Joints,
        System.Collections.Generic.IReadOnlyList<BulkSkippedJointDto> NotAJoint,
        System.Collections.Generic.IReadOnlyList<AmbiguousJointDto> Ambiguous,
        System.Collections.Generic.IReadOnlyList<IgnoredObjectDto> Ignored,
        int JointsFound,
        int NotSplices = 0,
        int NotGussets = 0,
        int InPlaneTaken = 0);

    /// <summary>
    /// Wraps a FoundJoints result with a search cache entry and a reuse flag; Measuring defaults to
    /// null.
    /// </summary>
    private sealed record JointSearch(
        FoundJoints Found,
        ApplySearchCache.Entry Kept,
        bool Reused,
        string Miss,
        string Refusal,
        JointMeasuringDto Measuring = null);

    private sealed record SavePlan(ConnectionLibraryEntry Entry, bool Replaced, string LibraryPath,
        string ProfileNote, long Bytes, System.DateTime WrittenUtc);

    /// <summary>
    /// BaseRevision is nullable, so a target can be given with only a scope.
    /// </summary>
    private sealed record SaveTarget(string Scope, int? BaseRevision);
}
