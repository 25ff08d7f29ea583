using System;
using System.Collections.Generic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure {

    public static partial class StructureNarrator {
    }

    /// <summary>
    /// Per-model role cache. An entry is only served while it is younger than KeepFor and both the
    /// structure-change count and the own-write count still match those recorded when it was made;
    /// any mismatch reads as absent.
    /// </summary>
    public static class StructureRoleCache {
        public const string FromStructure = "structure";
        public const string FromDirection = "direction";
        public static readonly System.TimeSpan KeepFor = System.TimeSpan.FromMinutes(10);
        static readonly object Sync = new object();
        /// <summary>
        /// Keyed by normalised model path, case-insensitive. Tuple: creation time, structure-change
        /// stamp, own-write stamp, member id to role.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string,
            (System.DateTime, long, long, System.Collections.Generic.Dictionary<int, string>)> ByModel =
            new System.Collections.Generic.Dictionary<string,
                (System.DateTime, long, long, System.Collections.Generic.Dictionary<int, string>)>(
                System.StringComparer.OrdinalIgnoreCase);

        public static void Remember(string model, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> roles,
            System.DateTime? now = null, long? stampAtStart = null) {
            // An empty or whitespace model name maps to the empty key and is ignored.
            var path = Key(model);
            if (path.Length == 0) return;
            var ts = now ?? System.DateTime.UtcNow;
            lock (Sync) {
                // A structure read told us these; a remembered read may not clear them.
                long stampNow = ModelChangeWatcher.StructureChanges;
                long writesNow = StructureGraphCache.OwnWrites;
                // The read this came from began under a different story: these
                // flags belong to nobody. Discard rather than pin to the newer
                // story. The count, not the clock: modal dialogs park the
                // message pump for as long as a user needs.
                if (stampAtStart.HasValue && stampAtStart.Value != stampNow) return;
                // A stale, expired or missing slot is replaced by a fresh one, so roles from
                // different model states never mix; a matching slot is merged into, keeping its
                // original time, so merging does not extend its lifetime.
                if (!ByModel.TryGetValue(path, out var slot) || ts - slot.Item1 > KeepFor ||
                    slot.Item2 != stampNow || slot.Item3 != writesNow)
                    slot = (ts, stampNow, writesNow, new System.Collections.Generic.Dictionary<int, string>());
                // Blank roles are skipped; a later role for the same id overwrites the earlier
                // one.
                foreach (var kv in roles)
                    if (!string.IsNullOrWhiteSpace(kv.Value)) slot.Item4[kv.Key] = kv.Value;
                ByModel[path] = slot;
            }
        }

        /// <summary>
        /// Returns null when the slot is expired, stale or lacks the id.
        /// </summary>
        public static string Find(string model, int id, System.DateTime? now = null) {
            var path = Key(model);
            lock (Sync) {
                return ByModel.TryGetValue(path, out var slot) &&
                    (now ?? System.DateTime.UtcNow) - slot.Item1 <= KeepFor &&
                    slot.Item2 == ModelChangeWatcher.StructureChanges &&
                    slot.Item3 == StructureGraphCache.OwnWrites &&
                    slot.Item4.TryGetValue(id, out var body) ? body : null;
            }
        }

        /// <summary>
        /// Returns a copy so callers can't mutate the cached map outside the lock; null (not empty)
        /// when nothing valid is cached.
        /// </summary>
        public static System.Collections.Generic.Dictionary<int, string> Snapshot(string model, System.DateTime? now = null) {
            var path = Key(model);
            lock (Sync) {
                if (ByModel.TryGetValue(path, out var slot) &&
                    (now ?? System.DateTime.UtcNow) - slot.Item1 <= KeepFor &&
                    slot.Item2 == ModelChangeWatcher.StructureChanges &&
                    slot.Item3 == StructureGraphCache.OwnWrites && slot.Item4.Count > 0)
                    return new System.Collections.Generic.Dictionary<int, string>(slot.Item4);
            }
            return null;
        }

        /// <summary>Any roles inferred for this model (emptiness signal for reports).</summary>
        public static bool Has(string model, System.DateTime? now = null) {
            var path = Key(model);
            lock (Sync) {
                return ByModel.TryGetValue(path, out var slot) &&
                    (now ?? System.DateTime.UtcNow) - slot.Item1 <= KeepFor &&
                    slot.Item2 == ModelChangeWatcher.StructureChanges &&
                    slot.Item3 == StructureGraphCache.OwnWrites && slot.Item4.Count > 0;
            }
        }

        public static void Clear() { lock (Sync) ByModel.Clear(); }

        static string Key(string model) {
            var p = (model ?? string.Empty).Trim();
            // Strips a trailing ".db1" so the model file and its folder share one key, e.g.
            // "C:\M\x.db1" and "C:\M\x" match.
            p = p.EndsWith(".db1", System.StringComparison.OrdinalIgnoreCase) ? p.Substring(0, p.Length - 4) : p;
            return p.Length == 0 ? string.Empty : ModelFolderKey.CacheKey(p, TeklaConnectionState.Current.ModelPath);
        }
    }
}
