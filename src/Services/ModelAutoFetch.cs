using System;
using System.Threading;
using Mos = Tekla.Structures.Model.ModelObjectEnumerator;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Scoped form of Tekla's <c>ModelObjectEnumerator.AutoFetch</c>.
    /// <para>
    /// This property is process-global inside the Tekla API, so a bare
    /// save/set/restore in one caller can flip the value while another caller
    /// is still reading with it. Every scope is counted by one process-wide
    /// <see cref="AutoFetchSwitch"/>, and the original value is restored when
    /// the last scope leaves.
    /// </para>
    /// </summary>
    internal static class ModelAutoFetch
    {
        /// <summary>
        /// One switch for the whole process, because AutoFetch is one global value in the Tekla
        /// API.
        /// </summary>
        private static readonly AutoFetchSwitch Switch = new AutoFetchSwitch(
            () => Mos.AutoFetch,
            v => Mos.AutoFetch = v);

        /// <summary>Enter an AutoFetch-true scope.</summary>
        internal static System.IDisposable On() => Switch.Enter(true);

        /// <summary>Enter an AutoFetch-false scope.</summary>
        internal static System.IDisposable Off() => Switch.Enter(false);
    }

    /// <summary>
    /// The arbiter itself, with the process global injected so its counting
    /// can be exercised without a Tekla installation. <c>Holders</c> is for tests.
    /// </summary>
    internal sealed class AutoFetchSwitch
    {
        private readonly System.Func<bool> _get;
        private readonly System.Action<bool> _set;

        // Every field below is guarded by _sync.
        private int _holders;
        private bool _value;
        /// <summary>
        /// Value found when the first scope opened; put back when the last scope closes.
        /// </summary>
        private bool _original;

        // The thread that last switched the value while other scopes were
        // open, and how many of the open scopes hold such a switch.
        private System.Threading.Thread _switchedBy;
        private int _switches;

        // Scopes currently open on the calling thread.
        private readonly object _sync = new object();
        /// <summary>
        /// Per-thread depth lets Enter tell whether every open scope belongs to the caller.
        /// </summary>
        private readonly System.Threading.ThreadLocal<int> _threadHolds = new System.Threading.ThreadLocal<int>(() => 0);
        internal System.TimeSpan WaitLimit { get; set; } = System.TimeSpan.FromSeconds(10);

        internal AutoFetchSwitch(System.Func<bool> get, System.Action<bool> set)
        {
            _get = get;
            _set = set;
        }

        /// <summary>Test only: scopes currently open process-wide.</summary>
        internal int Holders { get { lock (_sync) return _holders; } }

        /// <summary>
        /// Enter a scope holding <paramref name="value"/>. Concurrency rules:
        /// <list type="bullet">
        /// <item><description>no scope open: save the original, then set;</description></item>
        /// <item><description>same value as the holders, and no other thread
        /// switched it: coexist, last one out restores;</description></item>
        /// <item><description>every open scope belongs to the calling thread:
        /// switch, and restore the replaced value at this scope's exit;</description></item>
        /// <item><description>otherwise: wait, bounded, then join without
        /// switching.</description></item>
        /// </list>
        /// </summary>
        internal System.IDisposable Enter(bool value)
        {
            var thread = System.Threading.Thread.CurrentThread;
            // The deadline is fixed once, so repeated wakeups cannot stretch the total wait past
            // WaitLimit.
            var deadline = System.DateTime.UtcNow + WaitLimit;
            lock (_sync)
            {
                for (;;)
                {
                    // Re-read on every pass because another scope on this thread may not have
                    // changed it, but _holders can change while waiting.
                    int mine = _threadHolds.Value;
                    if (_holders == 0)
                    {
                        // LIFO from clear: nobody's expectation to disturb.
                        _original = _get();
                        Set(value);
                        return Join(mine, false, false);
                    }
                    // Joining is refused when another thread has switched the value, even if it
                    // matches, since that thread will set it back when its scope exits.
                    if ((_switchedBy == null || _switchedBy == thread) && _value == value)
                        return Join(mine, false, false); // identical co-holders
                    // A value-changing switch is only made when the thread's
                    // own scopes cover the whole current depth, so every
                    // holder of the value is one of this thread's.
                    if (mine > 0 && _holders == mine)
                    {
                        // The value before the switch, restored when this scope exits, so nested
                        // scopes unwind in LIFO order.
                        bool restoreTo = _value;
                        Set(value);
                        _switchedBy = thread;
                        _switches++;
                        return Join(mine, true, restoreTo);
                    }
                    var remaining = deadline - System.DateTime.UtcNow;
                    if (remaining <= System.TimeSpan.Zero)
                    {
                        // Leave the switch state untouched — the in-flight
                        // holder's scope still restores correctly.
                        return Join(mine, false, false);
                    }
                    // Wait releases _sync; PulseAll in Leave wakes this thread to check the state
                    // again.
                    System.Threading.Monitor.Wait(_sync, remaining);
                }
            }
        }

        private Scope Join(int mine, bool switched, bool restoreTo)
        {
            _holders++;
            _threadHolds.Value = mine + 1;
            return new Scope(this, switched, restoreTo);
        }

        private void Leave(Scope scope)
        {
            lock (_sync)
            {
                _holders--;
                // Clamped at zero so a Leave on a thread with no recorded hold cannot make the
                // count negative.
                _threadHolds.Value = System.Math.Max(0, _threadHolds.Value - 1);
                if (scope.Switched)
                {
                    Set(scope.RestoreTo);
                    if (--_switches <= 0)
                    {
                        _switches = 0;
                        _switchedBy = null;
                    }
                }
                // When the last scope closes, the original value wins over any scope's RestoreTo
                // and the switch state is reset.
                if (_holders <= 0)
                {
                    // Leave always ends clear, holds AND switches.
                    _holders = 0;
                    _switches = 0;
                    _switchedBy = null;
                    Set(_original);
                }
                System.Threading.Monitor.PulseAll(_sync);
            }
        }

        private void Set(bool value)
        {
            // The global is written before _value is cached, so if the setter throws, _value keeps
            // the last value actually written.
            _set(value);
            _value = value;
        }

        /// <summary>Idempotent: a second Dispose is ignored.</summary>
        private sealed class Scope : System.IDisposable
        {
            private readonly AutoFetchSwitch _owner;
            private int _disposed;

            public Scope(AutoFetchSwitch owner, bool switched, bool restoreTo)
            {
                _owner = owner;
                Switched = switched;
                RestoreTo = restoreTo;
            }

            internal bool Switched { get; }
            internal bool RestoreTo { get; }

            public void Dispose()
            {
                // Exchange makes a second or concurrent Dispose a no-op, so _holders is
                // decremented only once per scope.
                if (System.Threading.Interlocked.Exchange(ref _disposed, 1) == 0)
                    _owner.Leave(this);
            }
        }
    }
}
