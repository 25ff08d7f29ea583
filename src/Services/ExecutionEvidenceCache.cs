using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A recently read piece of execution evidence, kept so repeated calls read a model
    /// once instead of once per call. Only what the model itself said is cached, keyed
    /// per model.
    /// </summary>
    public static class ExecutionEvidenceCache
    {
        /// <summary>How long one read of a model's own evidence stays current.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

        private static readonly object Sync = new object();
        /// <summary>
        /// Keys ignore case, so model keys that differ only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, (DateTime At, ExecutionEvidence Evidence, string Note)> Entries =
            new Dictionary<string, (DateTime, ExecutionEvidence, string)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The unexpired evidence for a model, or false.</summary>
        public static bool TryGet(string key, DateTime nowUtc, out (ExecutionEvidence Evidence, string Note) entry)
        {
            lock (Sync)
            {
                // An entry stamped after nowUtc counts as a miss, so a clock that moves backward
                // cannot keep an entry forever.
                if (Entries.TryGetValue(key, out var stored)
                    && nowUtc - stored.At < Lifetime && stored.At <= nowUtc)
                {
                    entry = (stored.Evidence, stored.Note);
                    return true;
                }
                // A miss also removes any stale or future-dated entry under this key, so a later
                // Put starts fresh.
                Entries.Remove(key);
                entry = default;
                return false;
            }
        }

        /// <summary>Keep a read of a model's evidence, evicting expired entries when the cache grows.</summary>
        public static void Put(string key, DateTime nowUtc, ExecutionEvidence evidence, string note)
        {
            lock (Sync)
            {
                Entries[key] = (nowUtc, evidence, note);
                // Expired entries are only evicted once more than 32 keys are held, and unexpired
                // ones are never evicted, so the dictionary can grow beyond 32 while entries stay
                // current.
                if (Entries.Count > 32)
                {
                    foreach (var stale in Entries.Where(kv => nowUtc - kv.Value.At >= Lifetime)
                        .Select(kv => kv.Key).ToList())
                        Entries.Remove(stale);
                }
            }
        }

        /// <summary>Forget everything.</summary>
        public static void Clear()
        {
            lock (Sync) Entries.Clear();
        }
    }
}
