/*
 * Gathers clash results from two callbacks into a capped list guarded by one lock: one callback
 * fires per detected clash, the other when the check reports its total. OnDetected counts every
 * clash but keeps only the first _maxKept records. OnDone stores the reported total and elapsed
 * time, then sets the done signal. Whichever callback sees the received count reach the reported
 * total sets the all-received signal, so arrival order does not matter. Close stops further
 * intake, counts any later callback as late, and returns a copy of the collected state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TeklaMcpServer.Services;

internal sealed class ClashCollector
{
    /// <summary>
    /// Cap on stored records, not on counting: with maxKept 100 and 250 clashes, Received is 250
    /// and Kept holds 100.
    /// </summary>
    private readonly int _maxKept;
    private readonly Stopwatch _clock;
    private readonly object _lock = new();
    private readonly List<RawClash> _kept;
    private readonly ManualResetEventSlim _done = new(false);
    private readonly ManualResetEventSlim _allIn = new(false);
    private int _received;
    private int _late;
    private int _failures;
    /// <summary>
    /// Stays null until OnDone runs, which lets OnDetected tell whether a total is known yet.
    /// </summary>
    private int? _reportedTotal;
    private double? _doneSeconds;
    /// <summary>
    /// Once Close sets this, both callbacks only increment _late.
    /// </summary>
    private bool _closed;

    public ClashCollector(int maxKept, Stopwatch clock)
    { _maxKept = maxKept; _clock = clock; _kept = new List<RawClash>(); }

    // The ClashCheckData identifiers are non-public fields, resolved once by reflection.
    private static readonly System.Reflection.FieldInfo? Identifier1Field =
        typeof(Tekla.Structures.Model.ClashCheckData).GetField("_Identifier1",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.FieldInfo? Identifier2Field =
        typeof(Tekla.Structures.Model.ClashCheckData).GetField("_Identifier2",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// When this is false, From stores zero ids and keeps the raw data object instead.
    /// </summary>
    public static bool IdentifierFieldsFound => Identifier1Field is not null && Identifier2Field is not null;
    public WaitHandle DoneHandle => _done.WaitHandle;
    public ManualResetEventSlim AllReceivedHandle => _allIn;

    public void OnDetected(Tekla.Structures.Model.ClashCheckData clashData)
    {
        try
        {
            if (clashData is null) return;
            var rec = From(clashData);
            lock (_lock)
            {
                if (_closed) { _late++; return; }
                _received++;
                if (_kept.Count < _maxKept) _kept.Add(rec);
                // Example: if OnDone reported 3 before the third clash arrived, the third call
                // sets the signal.
                if (_reportedTotal is int t && _received >= t) _allIn.Set();
            }
        }
        catch
        {
            // Nothing escapes a Tekla event handler.
            lock (_lock) { _failures++; }
        }
    }

    public void OnDone(int numbersOfClashes)
    {
        try
        {
            lock (_lock)
            {
                if (_closed) { _late++; return; }
                _reportedTotal = numbersOfClashes;
                _doneSeconds = _clock.Elapsed.TotalSeconds;
                // Covers clashes that all arrived before the total; a total of 0 sets the signal
                // at once.
                if (_received >= numbersOfClashes) _allIn.Set();
            }
            // Set outside the lock and even when fewer clashes than the total have arrived, so
            // done and all-received are separate conditions.
            _done.Set();
        }
        catch
        {
            lock (_lock) { _failures++; }
        }
    }

    public Snapshot Close()
    {
        lock (_lock)
        {
            _closed = true;
            // ToList gives the caller its own list, independent of _kept.
            return new Snapshot(_kept.ToList(), _received, _reportedTotal, _late, _doneSeconds, _failures);
        }
    }

    internal sealed record Snapshot(List<RawClash> Kept, int Received, int? ReportedTotal, int Late,
        double? DoneSeconds, int CallbackFailures);

    private static RawClash From(Tekla.Structures.Model.ClashCheckData d)
    {
        int type = (int)d.Type;
        double overlap = d.Overlap;
        var id1 = Identifier1Field?.GetValue(d) as Tekla.Structures.Identifier;
        if (id1 is not null)
            if (Identifier2Field?.GetValue(d) is Tekla.Structures.Identifier id2)
                return new RawClash(type, overlap, id1.ID, id1.GUID, id2.ID, id2.GUID, null);
        // Fallback when either identifier cannot be read: ids are 0 and Guid.Empty, and the
        // original data object is attached.
        return new RawClash(type, overlap, 0, Guid.Empty, 0, Guid.Empty, d);
    }
}
