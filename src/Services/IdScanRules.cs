using System.Globalization;
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services;

/// <summary>
/// The rules the id-scan path is decided by, held apart from the Tekla reads that follow them, so each can be
/// worked out by function in a test.
/// </summary>
/// <remarks>
/// <c>TEKLA_MCP_ID_SCANS</c> set to <c>off</c>, <c>false</c>, <c>no</c> or <c>0</c> turns the id-keyed reads off.
/// </remarks>
internal static class IdScanRules
{
    /// <summary>Set to off to send every read back through the whole-model walk.</summary>
    public const string Variable = "TEKLA_MCP_ID_SCANS";

    /// <summary>The number of walked ids a sample checks against the listing.</summary>
    public const int SampleSize = 16;

    /// <summary>
    /// The most parts an audit reads by snapshot; above it, and within the caller's cap, it reads by id.
    /// </summary>
    public const int AuditSnapshotParts = 200_000;

    /// <summary>
    /// Whether the id-keyed reads are on, read from <see cref="Setting"/> each time it is asked.
    /// </summary>
    public static bool Enabled => IsOn(Setting());

    public static bool IsOn(string text)
    {
        var value = (text ?? string.Empty).Trim();
        // Anything not in the list turns the reads on, including empty, unset or misspelt values;
        // only off, false, no and 0 turn them off.
        return !(value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0" ||
            value.Equals("off", StringComparison.OrdinalIgnoreCase) || value.Equals("no", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// -1 disproves the order — the listing's size is not the enumerator's, the sample is longer than the listing,
    /// or a walked id differs from the listed one at its position; 0 means no walked id was known, and proves
    /// nothing either way; 1 means at least one sampled id was confirmed and none disagreed.
    /// </summary>
    public static int SampleVerdict(IReadOnlyList<int> listed, int enumeratorSize, IReadOnlyList<int?> walked)
    {
        // The sizes are checked before the loop, so walked[i] can never index past the end of the
        // listing.
        if (listed.Count != enumeratorSize || walked.Count > listed.Count) return -1;
        var confirmed = 0;
        for (var i = 0; i < walked.Count; i++)
        {
            // A walked position with no id is skipped without counting for or against; if all are
            // unknown the result is 0.
            if (walked[i] is not { } id) continue;
            if (id != listed[i]) return -1;
            confirmed++;
        }
        return confirmed > 0 ? 1 : 0;
    }

    /// <summary>
    /// A fallback walk's result, made deterministic: the positive ids in ascending order. A repeated id is one
    /// part read twice; taken once.
    /// </summary>
    public static int[] Normalize(IEnumerable<int> ids)
    {
        var list = new List<int>();
        foreach (var id in ids)
        {
            if (id > 0) list.Add(id);
        }

        // Sorting first makes duplicates sit next to each other, so one pass that keeps only
        // changes removes them: {5, 3, 5, -1} gives [3, 5].
        list.Sort();
        var kept = 0;
        for (var i = 0; i < list.Count; i++)
        {
            // Writing back into the same list is safe because kept never moves ahead of i.
            if (i == 0 || list[i] != list[i - 1]) list[kept++] = list[i];
        }

        var sorted = new int[kept];
        list.CopyTo(0, sorted, 0, kept);
        return sorted;
    }

    /// <summary>
    /// The id-keyed reads take the ids as text, written in the invariant culture.
    /// </summary>
    public static List<string> AsTargets(IReadOnlyList<int> ids)
    {
        var list = new List<string>(ids.Count);
        for (var i = 0; i < ids.Count; i++) list.Add(ids[i].ToString(CultureInfo.InvariantCulture));
        return list;
    }

    /// <summary>
    /// One read of the model, by how large it is: past <paramref name="maxParts"/> it is refused; within it,
    /// <c>byId</c> past <see cref="AuditSnapshotParts"/> and <c>snapshot</c> otherwise.
    /// </summary>
    public static string AuditRead(int partCount, int maxParts) =>
        partCount > maxParts ? "refuse" : partCount > AuditSnapshotParts ? "byId" : "snapshot";

    /// <summary>
    /// A note for objects of a page that could not be read or are not of the kind asked for, phrased for the caller.
    /// Null when nothing was left out.
    /// </summary>
    public static string DroppedNote(int dropped) => dropped <= 0 ? null : string.Format(
        CultureInfo.InvariantCulture, "{0} object(s) of this page could not be read from Tekla or are not of the kind asked for, and are left out.", dropped);

    /// <summary>Where the switch is read from; replaced by the tests.</summary>
    internal static Func<string> Setting { get; set; } = () => EnvVars.Get(Variable);
}
