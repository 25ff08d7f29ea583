using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// Per-drawing model-numbering pre-check for the drawing-tools: names which of the given drawings show assemblies that
/// have no number in the open model, so a pass over many drawings can skip the stale ones and say so, instead of
/// refusing the whole model.
/// </summary>
internal sealed class NumberingPrecheck
{
    /// <summary>The reason given for a drawing left out because its numbering is stale.</summary>
    public const string SkipReason = "Skipped: model numbering is out of date for this drawing: run numbering first (obdedor_run_numbering, which needs the user's yes), then repeat this call.";

    /// <summary>Drawing id to its assembly mark (null when unknown); only when <see cref="Available"/>.</summary>
    public IReadOnlyDictionary<int, string> Unnumbered { get; }

    /// <summary>True when numbering could be pre-checked per drawing; false when the scan could not run.</summary>
    public bool Available { get; }

    /// <summary>Drawings the scan did not reach (time box or unresolved handle): treated as numbered, reported by count.</summary>
    public int NotChecked { get; }

    /// <summary>The count of drawings the scan timed out on.</summary>
    public int TimedOut { get; }

    /// <summary>Why availability is off (the scan's own reason); null when available.</summary>
    public string FailureReason { get; }

    public NumberingPrecheck(IReadOnlyDictionary<int, string> unnumbered, bool available, int notChecked, string failureReason, int timedOut = 0)
    {
        Unnumbered = unnumbered;
        Available = available;
        NotChecked = notChecked;
        FailureReason = failureReason;
        TimedOut = timedOut;
    }

    /// <summary>Availability off (the scan could not run), with its reason.</summary>
    public static NumberingPrecheck NotAvailable(string reason) =>
        new NumberingPrecheck(new Dictionary<int, string>(), false, 0,
                              string.IsNullOrWhiteSpace(reason) ? "unknown reason" : reason, 0);

    /// <summary>The per-drawing skip reason for a drawing whose numbering is stale, or null when it may proceed (or when this pre-check is not per drawing).</summary>
    public string? SkipFor(ParsedDrawingHandle handle) =>
        Available && Unnumbered.ContainsKey(handle.DrawingId) ? SkipReason : null;

    /// <summary>The drawing's assembly mark when known, for naming a skipped drawing; null when not stale or unknown.</summary>
    public string? MarkOf(ParsedDrawingHandle handle) =>
        Unnumbered.TryGetValue(handle.DrawingId, out var mark) ? mark : null;

    /// <summary>True when numbering is pre-checked and every drawing is stale: the pass refuses with the per-drawing answer rather than the whole-model gate.</summary>
    public bool AllUnnumbered(IReadOnlyList<ParsedDrawingHandle> handles) =>
        Available && handles.Count > 0 && handles.All(h => Unnumbered.ContainsKey(h.DrawingId));

    /// <summary>How many of the given drawings are skipped for their stale numbering.</summary>
    public int CountSkipped(IReadOnlyList<ParsedDrawingHandle> handles) =>
        Available ? handles.Count(h => Unnumbered.ContainsKey(h.DrawingId)) : 0;

    /// <summary>The refusal for a pass in which every drawing is stale, naming a few drawings and the fix.</summary>
    public string RefusalAll(IReadOnlyList<ParsedDrawingHandle> handles, string tool, string doneWord)
    {
        // A drawing with no known mark is named by its handle; at most eight are listed, so 11
        // stale drawings read as eight names and " and 3 more".
        List<string> named = handles.Select(h => MarkOf(h) is { Length: > 0 } mark ? mark : h.Handle).Take(8).ToList();
        string more = handles.Count > named.Count ? $" and {handles.Count - named.Count} more" : string.Empty;
        return "refused: the model numbering is out of date for every given drawing (" + string.Join(", ", named) + more
            + "). Run numbering first (obdedor_run_numbering: a dry run first, then the real run, which needs the user's yes) and call " + tool
            + " again. No drawing was " + doneWord + ".";
    }

    /// <summary>The one-line note added to a pass that ran with per-drawing skips, or null when nothing was skipped.</summary>
    public string? Note(IReadOnlyList<ParsedDrawingHandle> handles)
    {
        if (!Available)
        {
            // When the scan could not run, this note is returned even if nothing was skipped, so
            // the caller always learns the per-drawing check was off.
            return "Numbering could not be pre-checked per drawing (" + FailureReason + "); the earlier behaviour applied.";
        }

        var parts = new List<string>();
        int skipped = CountSkipped(handles);
        if (skipped > 0)
        {
            parts.Add(skipped + " of " + handles.Count + " drawing(s) skipped because the model numbering is out of date for them (obdedor_run_numbering first, which needs the user's yes); the rest were handled.");
        }

        if (NotChecked > 0)
        {
            parts.Add(NotChecked + " drawing(s) were not pre-checked for numbering (time box or unresolved handle).");
        }

        return parts.Count > 0 ? string.Join(" ", parts) : null;
    }

    /// <summary>Builds this pre-check from a per-drawing scan: the given drawings named stale, with their marks, and the count not reached.</summary>
    public static NumberingPrecheck Decide(IReadOnlyList<ParsedDrawingHandle> handles, IReadOnlyDictionary<int, string> markById, IEnumerable<int> unnumberedIds,
                                           int notChecked, int timedOut = 0)
    {
        // Scan results for drawings outside this pass are dropped, so counts and skips only ever
        // refer to the given handles.
        var ids = new HashSet<int>(handles.Select(h => h.DrawingId));
        var unnumbered = new Dictionary<int, string>();
        foreach (int id in unnumberedIds)
        {
            if (!ids.Contains(id)) continue;
            // A stale drawing with no known mark is stored with a null mark; MarkOf then returns
            // null and the refusal falls back to the handle.
            unnumbered[id] = markById.TryGetValue(id, out string? mark) ? mark : null!;
        }

        // An available pre-check has no failure reason, so FailureReason is null here despite its
        // non-nullable type.
        return new NumberingPrecheck(unnumbered, true, notChecked, null!, timedOut);
    }
}
