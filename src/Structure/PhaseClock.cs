using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Names the parts of a run's wall time, so the log shows where the time went.
    /// </summary>
    public sealed class PhaseClock
    {
        /// <summary>
        /// Started at construction, so the first Lap covers the time since the clock was created.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly Dictionary<string, double> _seconds;
        private readonly List<string> _order;
        /// <summary>
        /// Elapsed seconds at the previous Lap. Each Lap records only the interval since then.
        /// </summary>
        private double _last;

        public PhaseClock() : this(new Dictionary<string, double>(StringComparer.Ordinal), new List<string>()) { }
        private PhaseClock(Dictionary<string, double> seconds, List<string> order)
        { _seconds = seconds; _order = order; }

        public void Lap(string phase)
        {
            double now = _watch.Elapsed.TotalSeconds;
            // A phase lapped several times accumulates, for example two 1.2 s laps of "graph" give
            // 2.4.
            Add(phase, now - _last);
            _last = now;
        }

        public void Add(string phase, double seconds)
        {
            // Only a phase's first appearance is appended to _order, so repeats keep their
            // original position.
            if (_seconds.TryGetValue(phase, out double have)) _seconds[phase] = have + seconds;
            else { _seconds[phase] = seconds; _order.Add(phase); }
        }

        /// <summary>Phase to seconds in the order they were first recorded.</summary>
        public List<KeyValuePair<string, double>> Phases
            => _order.Select(p => new KeyValuePair<string, double>(p, Math.Round(_seconds[p], 2))).ToList();

        /// <summary>"graph 1.40 s, connections 47.20 s" -- one line per run for the log.</summary>
        public static string Text(IEnumerable<KeyValuePair<string, double>> phases)
            => string.Join(", ", phases.Select(p => p.Key + " " + p.Value.ToString("0.00", CultureInfo.InvariantCulture) + " s"));
    }
}
