using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Records how long each startup step took so a slow launch can be traced to its
    /// cause instead of being guessed at. Add a step with
    /// <see cref="Mark"/> wherever the server (or the bridged plugin) finishes another
    /// chunk of its own initialisation; <see cref="Describe"/> turns the marks into the
    /// same <c>[startup]</c> breakdown line on both sides of the bridge.
    /// </summary>
    public static class StartupTimings
    {
        // Started when the process's runtime initialisation completes, so the first
        // step is measured the same way as every step that follows it.
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Each entry holds the time since the previous mark, not since the clock started, so the
        /// entries sum to the time covered by the marks.
        /// </summary>
        private static readonly List<(string Step, double Milliseconds)> Marks = new List<(string, double)>();

        /// <summary>
        /// Clock time of the latest mark; it starts at zero so the first step counts from when the
        /// clock started.
        /// </summary>
        private static double _last;

        // The window before the process's Main() finally ran: the assemblies being loaded
        // and a plugin's type constructor being JIT-compiled, none of which any step of
        // the code below gets to see. -1 when it could not be read, which Describe() then
        // leaves out rather than reporting as though it were zero.
        private static readonly double BeforeMain = ReadBeforeMain();

        /// <summary>Records that a startup step has completed, for the next call's elapsed time.</summary>
        public static void Mark(string step)
        {
            // Mark and Describe both lock the list, so a step marked on another thread cannot
            // change it while it is being read.
            lock (Marks)
            {
                double now = Clock.Elapsed.TotalMilliseconds;
                Marks.Add((step, now - _last));
                _last = now;
            }
        }

        /// <summary>
        /// Total time first, then where it went, e.g.
        /// <c>runtime 1,474 ms, resolver 1 ms, server starting 0 ms; ready 1,618 ms ...</c>.
        /// </summary>
        public static string Describe()
        {
            lock (Marks)
            {
                var inv = CultureInfo.InvariantCulture;
                var parts = new List<string>();
                if (BeforeMain >= 0)
                {
                    parts.Add("runtime " + BeforeMain.ToString("0", inv) + " ms");
                }

                parts.AddRange(Marks.Select(m => m.Step + " " + m.Milliseconds.ToString("0", inv) + " ms"));

                // BeforeMain is clamped to zero here, so an unreadable start time (-1) does not
                // make the total smaller than the clock.
                double total = Clock.Elapsed.TotalMilliseconds + Math.Max(0, BeforeMain);
                // "N0" puts group separators in the total, e.g. 1618.4 becomes "1,618", while the
                // steps use "0" and show "1618".
                return string.Join(", ", parts) + "; ready " + total.ToString("N0", inv) + " ms after the process started";
            }
        }

        private static double ReadBeforeMain()
        {
            try
            {
                using (Process self = Process.GetCurrentProcess())
                {
                    // The start time is local, so it is compared with DateTime.Now; a negative
                    // difference from clock skew is clamped to zero.
                    return Math.Max(0, (DateTime.Now - self.StartTime).TotalMilliseconds);
                }
            }
            catch (Exception)
            {
                // Reading the process start time can throw, so -1 marks it as unknown.
                return -1;
            }
        }
    }
}
