using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Turns a part's state before a run into the record a plan undo puts back: only the fields and points
    /// that actually changed, so the undo restores exactly those. A part whose change this cannot express
    /// yields no change.
    /// </summary>
    public static class ScriptChangeDiff
    {
        /// <summary>
        /// Same tool name the script record uses, so the plan undo treats these changes alike.
        /// </summary>
        public const string Tool = "obdedor_run_script";

        /// <summary>How far each marked point of a part may move and still read as unchanged, so rounding in the Model's millimetres does not leave a part that was not edited reading as changed.</summary>
        public const double PointTolerance = 0.01;

        public static List<TeklaMcpServer.Models.PlanHistoryChange> Changes(string guid, ScriptObjectState before, ScriptObjectState after)
        {
            var changes = new List<TeklaMcpServer.Models.PlanHistoryChange>();

            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Sorted by key so the same difference always yields the same record; only the
            // before-values are kept, which is what an undo writes back.
            foreach (var kv in (before.Fields ?? new Dictionary<string, string>()).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                string to;
                // A field missing after the run counts as changed and is put back.
                if (after.Fields == null || !after.Fields.TryGetValue(kv.Key, out to) || !PlanUndoPlanner.Same(kv.Value, to))
                    fields[kv.Key] = kv.Value;
            }
            if (fields.Count > 0)
                changes.Add(new TeklaMcpServer.Models.PlanHistoryChange { Tool = Tool, Object = guid, Kind = "fields", Fields = fields });

            var pointsBefore = before.Points;
            // A part recorded with no points never yields a points change.
            if (pointsBefore != null && pointsBefore.Count > 0 && !SamePoints(pointsBefore, after.Points))
                changes.Add(new TeklaMcpServer.Models.PlanHistoryChange { Tool = Tool, Object = guid, Kind = "points", PartType = before.Type, PointsBefore = pointsBefore, PointsAfter = after.Points });

            return changes;
        }

        internal static bool SamePoints(IReadOnlyList<double[]> a, IReadOnlyList<double[]> b)
        {
            if (b == null || a.Count != b.Count)
                return false;
            for (var i = 0; i < a.Count; i++)
            {
                // A point with fewer than three coordinates never reads as the same.
                if (a[i].Length < 3 || b[i].Length < 3)
                    return false;
                for (var k = 0; k < 3; k++)
                    if (Math.Abs(a[i][k] - b[i][k]) > PointTolerance)
                        return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The records runs leave behind, held for a bounded time and a bounded number, keyed by an id the run
    /// reports back.
    /// </summary>
    public static class ScriptChangeRecords
    {
        /// <summary>Two hours.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

        public const int MaxKept = 20;

        private static readonly object Sync = new object();

        private static readonly List<(string Id, DateTime Utc, ScriptChangeRecord Record)> Kept =
            new List<(string, DateTime, ScriptChangeRecord)>();

        public static string Keep(ScriptChangeRecord record)
        {
            // Twelve hex digits of a new GUID, prefixed so the id reads as a script record.
            var id = "script-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            lock (Sync)
            {
                // Records over two hours old go first, then the oldest beyond twenty, since
                // entries are appended in time order.
                Kept.RemoveAll(k => DateTime.UtcNow - k.Utc > MaxAge);
                Kept.Add((id, DateTime.UtcNow, record));
                while (Kept.Count > MaxKept)
                    Kept.RemoveAt(0);
            }
            return id;
        }

        public static ScriptChangeRecord Get(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            lock (Sync)
                return Kept.FirstOrDefault(k => string.Equals(k.Id, id, StringComparison.Ordinal)).Record;
        }
    }
}
