/*
 * Holds the mutable state of a single clash-check report. It carries the request, clock and
 * warnings list, plus counters, statuses and collections that start empty and are filled in as the
 * check runs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

internal sealed class ClashReportInput
{
    public ClashReportInput(ClashCheckRequest request, Stopwatch clock, List<string> warnings)
    {
        Request = request;

        Clock = clock;

        // Stored by reference, so warnings added here also appear in the caller's list.
        Warnings = warnings;

        // Defaults are "completed" and "tekla" until something assigns other values.
        Status = "completed";

        Method = "tekla";

        NotFound = new List<string>();

        Records = new List<ClashRecord>();

        ScopeIds = new HashSet<int>();

        Objects = new Dictionary<int, ModelObject>();

        TruncatedReasons = new List<string>();

        // Starts as an empty string rather than null, matching its non-nullable type.
        Options = string.Empty;
    }

    public List<string> Warnings { get; }

    public ClashCheckRequest Request { get; }

    public Stopwatch Clock { get; }

    public string Status { get; set; }

    public string Method { get; set; }

    public int ObjectsChecked { get; set; }

    public List<string> NotFound { get; }

    /// <summary>
    /// Null means no total has been recorded, which is different from a reported total of zero.
    /// </summary>
    public int? ReportedByTekla { get; set; }

    public int Received { get; set; }

    public List<ClashRecord> Records { get; }

    public double SecondsToStart { get; set; }

    public double? SecondsToDone { get; set; }

    public int Late { get; set; }

    /// <summary>
    /// Nullable bools leave a third state for outcomes that were never determined.
    /// </summary>
    public bool? StopAccepted { get; set; }

    public bool? SelectionRestored { get; set; }

    public string Options { get; set; }

    public string? MessageDetail { get; set; }

    public HashSet<int> ScopeIds { get; }

    /// <summary>
    /// Keyed by integer object id.
    /// </summary>
    public Dictionary<int, ModelObject> Objects { get; }

    public string? NotStartedReason { get; set; }

    public int CallbackFailures { get; set; }

    public int PairCalls { get; set; }

    public int PairsUnmeasured { get; set; }

    public List<string> TruncatedReasons { get; }
}
