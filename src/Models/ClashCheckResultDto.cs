using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of one clash check, shaped for JSON output. The trailing members default to null or
    /// zero, so callers built before they existed still compile. Clash counts come from received
    /// rows: MostClashingObjects counts every received row, including duplicates, while
    /// ClashingObjectIds is deduplicated and also covers expected overlaps. LikelyExpectedCount is
    /// informational only and is not subtracted from any other count. Objects and Clashes stay
    /// optional lists filled only on request, and Truncated reports when the clash list was cut to
    /// the configured cap, with TruncatedReason saying why.
    /// </summary>
    public sealed record ClashCheckResultDto(
        /// <summary>"ok", "nothing_to_check", or "error".</summary>
        string Status,
        /// <summary>Detection mode actually used (e.g. "combined").</summary>
        string Method,
        /// <summary>Echo of input scope.</summary>
        string Scope,
        int ObjectsChecked,
        /// <summary>Ids passed but not found in model.</summary>
        IReadOnlyList<string> NotFound,
        /// <summary>ClashCheckHandler.GetNumberOfClashes(); null if not queried.</summary>
        int? ClashesReportedByTekla,
        /// <summary>ClashCheckHandler.GetClashes() row count.</summary>
        int ClashesReceived,
        /// <summary>Rows whose SourceId and TargetId straddle inside/outside (dropped).</summary>
        int ClashesOutsideScope,
        /// <summary>Counts keyed by ClashCheckData.ClashType name (COLLISION/CLEARANCE/...).</summary>
        IReadOnlyList<ClashTypeCountDto> CountsByType,
        /// <summary>Counts keyed by SourceObjectType and TargetObjectType.</summary>
        IReadOnlyList<ClashObjectTypesCountDto> CountsByObjectTypes,
        /// <summary>Ids with the most clashes ("hot spots") — derived from undeduplicated received rows.</summary>
        IReadOnlyList<ClashObjectCountDto> MostClashingObjects,
        /// <summary>Compact object fallback table, only when <c>include_objects=true</c>.</summary>
        IReadOnlyList<ClashObjectDto> Objects,
        /// <summary>Clash rows, only when <c>include_clashes=true</c>.</summary>
        IReadOnlyList<ClashDto> Clashes,
        /// <summary>True when requested clashes exceeded the configured cap.</summary>
        bool Truncated,
        string TruncatedReason,
        ClashCheckRunDto Run,
        IReadOnlyList<string> Warnings,
        string Message,
        /// <summary>Distinct model-object ids that appear in at least one clash
        /// (Source or Target), mapped from clash points to real model parts and
        /// deduplicated. Expected overlaps (erection from base-plate bolts, bolt-
        /// package fallbacks, etc.) are INCLUDED here — this is the check's real
        /// scope. Fed to the viewer so every part tied up in a clash renders red.</summary>
        IReadOnlyList<int> ClashingObjectIds = null,
        /// <summary>Pair count for informational use — NOT actionable.</summary>
        int LikelyExpectedCount = 0,
        int ClashingObjectCount = 0,
        IReadOnlyList<ClashReasonCountDto> ExpectedByReason = null,
        IReadOnlyList<ClashDto> ExpectedSample = null,
        int? PairsNotClassified = null
);
}
