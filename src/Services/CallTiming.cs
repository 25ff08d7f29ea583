using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace TeklaMcpServer.Services;

/// <summary>
/// Splits one call's elapsed wall time into time waiting for the shared Tekla gate (other calls on
/// this connection) and time running under it, so a diagnostic log can say WHICH one it was instead
/// of a single figure that answers neither.
/// </summary>
/// <remarks>
/// A call may open the gate several times, so the two sums are what matter, not one execute's pair.
/// </remarks>
public sealed class CallTiming
{
    /// <summary>
    /// AsyncLocal carries the timing along one call's async flow, so concurrent calls each see
    /// their own timing.
    /// </summary>
    private static readonly AsyncLocal<CallTiming?> CurrentTiming = new();

    private long _waitTicks;
    private long _heldTicks;
    private int _executes;
    private int _depth;

    /// <summary>The current timing - null when no call is being timed.</summary>
    public static CallTiming? Current => CurrentTiming.Value;

    /// <summary>Starts timing and makes this the current timing for the rest of the asynchronous
    /// call.</summary>
    public static CallTiming Begin()
    {
        CallTiming timing = new();
        CurrentTiming.Value = timing;
        return timing;
    }

    /// <summary>Time spent waiting for the gate, in milliseconds.</summary>
    public double WaitMs => ToMs(Interlocked.Read(ref _waitTicks));

    /// <summary>Time spent inside outermost executes, in milliseconds - a nested execute's body is
    /// inside its outer one.</summary>
    public double HeldMs => ToMs(Interlocked.Read(ref _heldTicks));

    /// <summary>How many executes this call made, nested ones included.</summary>
    public int Executes => _executes;
    /// <summary>Called by <see cref="TeklaGate"/> with the time it spent waiting.</summary>
    internal void AddWait(long ticks) => Interlocked.Add(ref _waitTicks, ticks);

    /// <summary>Runs <paramref name="body"/> under the gate, counting the time it held the gate when
    /// a call is being timed, and logging the wait and the run time at debug level.</summary>
    /// <remarks>The release is in a finally, so a body that throws is still counted. The wait is
    /// timed from before entering the gate.</remarks>
    public static T Execute<T>(TeklaGate gate, string operation, ILogger logger, Func<T> body)
    {
        CallTiming? timing = Current;
        // Read before entering the gate, so the wait includes time blocked in Enter.
        long waitStart = Stopwatch.GetTimestamp();
        using (gate.Enter(ParallelCalls.CurrentCallMayShare))
        {
            long bodyStart = Stopwatch.GetTimestamp();
            bool outermost = false;
            if (timing != null)
            {
                // Depth is raised only for a timed call, so nested executes on the same call add
                // no held time twice.
                outermost = timing._depth++ == 0;
            }
            try
            {
                return body();
            }
            finally
            {
                long bodyEnd = Stopwatch.GetTimestamp();
                if (timing != null)
                {
                    timing._depth--;
                    if (outermost)
                    {
                        // Only the outermost execute adds held time, because a nested body already
                        // falls inside its outer one's span.
                        Interlocked.Add(ref timing._heldTicks, bodyEnd - bodyStart);
                    }
                    // Every execute, nested or not, is counted. The depth and count fields are not
                    // interlocked; they assume a call's executes do not run at once.
                    timing._executes++;
                }
                // The log line gives this execute's own wait and run times, including nested ones,
                // unlike the per-call sums.
                if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug("{Operation}: waited {Wait} ms for the Tekla gate, ran {Held} ms.",
                    operation,
                    ToMs(bodyStart - waitStart).ToString("0.0", CultureInfo.InvariantCulture),
                    ToMs(bodyEnd - bodyStart).ToString("0.0", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Stopwatch ticks convert through Frequency, not TimeSpan ticks: at 10,000,000 per second,
    /// 25,000 ticks is 2.5 ms.
    /// </summary>
    private static double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
