using System;
using System.Collections.Generic;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A remembered reading of the active model's grid system.
    /// </summary>
    public sealed record GridSpec(
        PointDto Origin,
        string CoordinateX,
        string CoordinateY,
        string CoordinateZ,
        string LabelX,
        string LabelY,
        string LabelZ,
        IReadOnlyList<GridLineDto> PlannedLines,
        double? RotationDegrees = null);

    public static class GridIndexCache
    {
        // Refuse a reading older than this even if the write stamp has not moved.
        public static readonly TimeSpan KeepFor = TimeSpan.FromSeconds(60);

        private static readonly object Sync = new object();
        /// <summary>
        /// Only one reading is held, so storing for another model replaces it.
        /// </summary>
        private static (string ModelKey, DateTime At, long Writes, object Value)? _entry;

        /// <summary>
        /// The model's own write count plus the grid change count; any change to
        /// either invalidates a remembered reading.
        /// </summary>
        public static long Stamp
        {
            get { return StructureGraphCache.OwnWrites + ModelChangeWatcher.GridChanges; }
        }

        public static bool TryGet<T>(string key, out T value, DateTime? now = null) where T : class
        {
            lock (Sync)
            {
                // A hit needs the same model key ignoring case, a stored value of type T, an age
                // strictly under KeepFor and an unchanged Stamp. Stored at 10:00:00, a read at
                // 10:00:59 can hit, but one at 10:01:00 misses.
                if (_entry is var e && e.HasValue
                    && string.Equals(e.Value.ModelKey, key, StringComparison.OrdinalIgnoreCase)
                    && e.Value.Value is T typed
                    && (now ?? DateTime.UtcNow) - e.Value.At < KeepFor
                    && e.Value.Writes == Stamp)
                {
                    value = typed;
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Callers pass the Stamp read before parsing, so a stamp that moved meanwhile drops the
        /// value.
        /// </summary>
        public static void Store(string key, object value, long writesAtStart, DateTime? now = null)
        {
            lock (Sync)
            {
                // A race loses rather than lands: a read that parsed the grid
                // before a change bumped the stamp must not be remembered as current.
                if (writesAtStart == Stamp)
                    _entry = (key, now ?? DateTime.UtcNow, writesAtStart, value);
            }
        }

        public static void Clear()
        {
            lock (Sync) { _entry = null; }
        }
    }
}
