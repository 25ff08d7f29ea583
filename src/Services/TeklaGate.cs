using System;
using System.Diagnostics;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>
/// The one gate every tool call passes to reach Tekla. A call that may change the model holds it alone; with
/// <see cref="ParallelCalls"/> in <c>reads</c> mode, read-only calls hold it together. The holder is the
/// call's async flow, not a thread, so a plan that holds the gate across awaits (<see cref="HoldForFlow"/>)
/// re-enters it in each of its steps, and a nested Run inside a Run never waits for itself.
/// </summary>
public sealed class TeklaGate
{
    private readonly object _sync = new();
    private int _readers;
    private bool _writer;

    /// <summary>How deep the current flow is inside the gate; 0 when it does not hold it.</summary>
    private readonly AsyncLocal<int> _depth = new();

    /// <summary>True while the current call (its async flow) holds the gate.</summary>
    public bool IsHeldByCurrentThread => _depth.Value > 0;

    /// <summary>Enters the gate, shared with other read-only holders when <paramref name="shared"/>, else
    /// alone. The time spent waiting is added to the current call's <see cref="CallTiming"/>.</summary>
    public IDisposable Enter(bool shared)
    {
        if (_depth.Value > 0)
        {
            _depth.Value++;
            return new Release(this, null);
        }
        long start = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            while (_writer || (!shared && _readers > 0))
            {
                System.Threading.Monitor.Wait(_sync);
            }
            if (shared) _readers++;
            else _writer = true;
        }
        CallTiming.Current?.AddWait(Stopwatch.GetTimestamp() - start);
        _depth.Value = 1;
        return new Release(this, shared);
    }

    /// <summary>Enters the gate as the current call was declared: shared when it may share the Tekla thread.</summary>
    public IDisposable EnterForCurrentCall() => Enter(ParallelCalls.CurrentCallMayShare);

    /// <summary>Holds the gate for a whole flow (a plan and all its steps), shared when
    /// <paramref name="shared"/>; the steps' own entries re-enter it.</summary>
    public IDisposable HoldForFlow(bool shared) => Enter(shared);

    /// <summary>Runs <paramref name="body"/> inside the gate.</summary>
    public T Run<T>(Func<T> body)
    {
        using (EnterForCurrentCall())
        {
            return body();
        }
    }

    private void Leave(bool? shared)
    {
        _depth.Value--;
        if (shared is null) return;
        lock (_sync)
        {
            if (shared.Value) _readers--;
            else _writer = false;
            System.Threading.Monitor.PulseAll(_sync);
        }
    }

    private sealed class Release : IDisposable
    {
        private readonly TeklaGate _gate;
        private readonly bool? _shared;
        private int _done;

        public Release(TeklaGate gate, bool? shared)
        {
            _gate = gate;
            _shared = shared;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) _gate.Leave(_shared);
        }
    }
}
