/*
 * Tracks plan history results for the current async flow through a chain of Collector objects held
 * in an AsyncLocal. Begin makes a new collector current and links it to the one it shadows, and
 * Dispose puts that earlier one back. AddDeleted and SetChanges write only to the current
 * collector and do nothing when none is active. NoteRunRecorded marks every collector in the
 * chain.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    public static class HistoryCapture
    {
        public sealed class Collector : System.IDisposable
        {
            /// <summary>
            /// Guards the three lists. The getters copy them under this lock, so callers get
            /// snapshots that later Add or SetChanges calls never alter.
            /// </summary>
            private readonly object _sync = new object();
            private readonly List<PlanHistoryDeleted> _deleted = new List<PlanHistoryDeleted>();
            private readonly List<string> _notes = new List<string>();
            private List<PlanHistoryChange> _changes;

            internal Collector(Collector previous) => Previous = previous;
            internal Collector Previous { get; }

            // Null when no change set has been recorded for this context.
            public IReadOnlyList<PlanHistoryChange> Changes
            {
                get { lock (_sync) return _changes?.ToList(); }
            }

            internal void SetChanges(IEnumerable<PlanHistoryChange> changes)
            {
                // Replaces any earlier set rather than appending to it. Copying with ToList keeps
                // later changes to the source sequence out.
                lock (_sync) _changes = changes.ToList();
            }

            public bool RunRecorded { get; internal set; }

            public IReadOnlyList<PlanHistoryDeleted> Deleted
            {
                get { lock (_sync) return _deleted.ToList(); }
            }

            public IReadOnlyList<string> Notes
            {
                get { lock (_sync) return _notes.ToList(); }
            }

            internal void Add(IEnumerable<PlanHistoryDeleted> deleted, IEnumerable<string> notes)
            {
                lock (_sync)
                {
                    _deleted.AddRange(deleted);
                    _notes.AddRange(notes);
                }
            }

            // Restores the collector this one shadowed, but only while this one is still current.
            public void Dispose()
            {
                if (ReferenceEquals(Current.Value, this)) Current.Value = Previous;
            }
        }

        /// <summary>
        /// Each async flow sees its own value. A collector begun inside an awaited child flow does
        /// not become current in the caller.
        /// </summary>
        private static readonly AsyncLocal<Collector> Current = new AsyncLocal<Collector>();

        // True only while a collector begun by Begin() has not been disposed.
        public static bool Active => Current.Value != null;

        public static Collector Begin()
        {
            Collector c = new Collector(Current.Value);
            Current.Value = c;
            return c;
        }

        public static void AddDeleted(IEnumerable<PlanHistoryDeleted> deleted, IEnumerable<string> notes)
        {
            Collector c = Current.Value;
            if (c != null) c.Add(deleted, notes);
        }

        public static void SetChanges(IEnumerable<PlanHistoryChange> changes)
        {
            Collector c = Current.Value;
            if (c != null) c.SetChanges(changes);
        }

        public static void NoteRunRecorded()
        {
            // Walks Previous, so with outer A and inner B current, both A and B end up with
            // RunRecorded true.
            for (Collector c = Current.Value; c != null; c = c.Previous) c.RunRecorded = true;
        }
    }
}
