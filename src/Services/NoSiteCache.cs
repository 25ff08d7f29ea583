using System;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Whether a “no site in this scope” answer is still current. The answer is trusted for sixty
    /// seconds. Any write through the session, or any site change seen in the model, ends it earlier.
    /// </summary>
    public static class NoSiteCache
    {
        public static readonly TimeSpan KeepFor = TimeSpan.FromSeconds(60);

        static readonly object Sync = new object();
        /// <summary>
        /// Only one scope is remembered; storing a new key replaces the old one.
        /// </summary>
        static (string Key, DateTime At, long Stamp)? _entry;

        /// <summary>The writes the session made and the site changes seen in the model.</summary>
        public static long Stamp => StructureGraphCache.OwnWrites + ModelChangeWatcher.SiteChanges;

        public static bool KnownEmpty(string key, DateTime? now = null)
        {
            lock (Sync)
            {
                // A hit needs the same key ignoring case, an age under KeepFor, and no write or
                // site change since storing.
                return _entry is { } e && StringComparer.OrdinalIgnoreCase.Equals(e.Key, key)
                    && (now ?? DateTime.UtcNow) - e.At < KeepFor && e.Stamp == Stamp;
            }
        }

        /// <summary>
        /// Record the answer, if nothing was written while it was found. An answer about what was
        /// there must not be remembered after what is there changed.
        /// </summary>
        public static void StoreEmpty(string key, long writesAtStart, DateTime? now = null)
        {
            // Comparing against the stamp taken when the lookup began drops an answer that a write
            // or site change overtook while it was being found.
            lock (Sync) { if (writesAtStart == Stamp) _entry = (key, now ?? DateTime.UtcNow, writesAtStart); }
        }

        public static void Clear() { lock (Sync) _entry = null; }
    }
}
