using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services;

/// <summary>
/// One remembered decision.
/// </summary>
public sealed class DecisionRecord
{
    /// <summary>
    /// Empty until it is set; nothing in this class assigns it.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// What the decision is about, one of <see cref="DecisionKinds.All"/>.
    /// </summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>Stable key inside <see cref="Kind"/>, so the same question gets the same answer next time.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>The answer given.</summary>
    public string Answer { get; set; } = string.Empty;

    public string? AnswerText { get; set; }

    /// <summary>The question as it was asked.</summary>
    public string Question { get; set; } = string.Empty;

    /// <summary>
    /// Date is derived from this value using the machine's local time zone, so the same record can
    /// show a different day on another machine.
    /// </summary>
    public DateTime DateUtc { get; set; }

    /// <summary>
    /// Ignored by the JSON serializer so only DateUtc is stored; Date is recomputed on each read.
    /// </summary>
    [JsonIgnore] public string Date => DateUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Which tool was being asked for, when known.</summary>
    public string? Tool { get; set; }

    /// <summary>Where the answer came from; "asked" unless set otherwise.</summary>
    public string Source { get; set; } = "asked";

    /// <summary>How many calls have read this record's answer.</summary>
    public int Uses { get; set; }

    /// <summary>When the answer was last read back by a call.</summary>
    public DateTime? LastUsedUtc { get; set; }

    /// <summary>Shallow copy, so callers can enumerate without aliasing.</summary>
    public DecisionRecord Clone() => (DecisionRecord)MemberwiseClone();
}

/// <summary>
/// The kinds of decision that can be remembered.
/// </summary>
public static class DecisionKinds
{
    /// <summary>Which main part a multi-part connection belongs to.</summary>
    public const string AmbiguousMain = "ambiguousMain";

    /// <summary>Hole sizes and edge distances.</summary>
    public const string BoltLines = "boltLines";

    /// <summary>Whether to apply profiles.</summary>
    public const string ApplyProfiles = "applyProfiles";

    /// <summary>A reading of a similar existing connection.</summary>
    public const string RepeatedConnection = "repeatedConnection";

    /// <summary>The execution standard.</summary>
    public const string ExecutionStandard = "executionStandard";

    /// <summary>Whose standard library applies.</summary>
    public const string Client = "client";

    /// <summary>
    /// The comparison is case-sensitive, so "BoltLines" is not rememberable. All is a static field
    /// declared after this method, but the method only reads it at call time, after static
    /// initialisation has run.
    /// </summary>
    public static bool IsRememberable(string? kind) => kind != null && All.Contains(kind, StringComparer.Ordinal);

    /// <summary>Every kind that can be remembered.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        AmbiguousMain, BoltLines, ApplyProfiles, RepeatedConnection, ExecutionStandard, Client
    ];
}
