using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// A profile the server still holds, learned but not saved: a learn with save off
    /// keeps its profile here for the rest of the session, for the build and the
    /// reader's peek when the file on disk is older or missing.
    /// </summary>
    public static class UnsavedProfiles
    {
        public const string Source = "the open model's last learn, NOT saved (save=false: held in this server's memory until it restarts; learn again with save=true to keep it)";

        /// <summary>Held entries keyed by the profile file's full path, case ignored:
        /// the serialized profile, its learn stamp and its parts count.</summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keys go through Path.GetFullPath, so relative and absolute forms of one file share an
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, (string data, string learnedUtc, int partsScanned)> ByFile = new Dictionary<string, (string data, string learnedUtc, int partsScanned)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Holds the learned profile, serialized at learn time so a later change
        /// to the caller's copy leaves the held one intact.</summary>
        public static void Keep(string profileFile, DesignProfile profile)
        {
            // Serialization happens outside the lock so a slow serialize does not hold up other
            // readers.
            string data = DesignProfileStore.Serialize(profile);
            lock (Sync)
            {
                // A later learn for the same file replaces the held entry rather than adding one.
                ByFile[Key(profileFile)] = (data, profile.LearnedUtc, profile.PartsScanned);
            }
        }

        /// <summary>Drops a held profile: the save that flushed it is what the tools now read.</summary>
        public static void Forget(string profileFile)
        {
            lock (Sync) { ByFile.Remove(Key(profileFile)); }
        }

        /// <summary>The held profile's learn stamp and size, for the reader's peek and the
        /// learn's spare-the-hand-edit rule: no copy, no parse.</summary>
        public static (string learnedUtc, int partsScanned)? Info(string profileFile)
        {
            // A missing entry gives null, not a default tuple, so callers can tell no held copy
            // from an empty one.
            lock (Sync) { return ByFile.TryGetValue(Key(profileFile), out var entry) ? (entry.learnedUtc, entry.partsScanned) : ((string, int)?)null; }
        }

        /// <summary>The held profile's own copy (defaults refined like a load's): what the
        /// learn's report builds on without the sibling file it was just written to.</summary>
        public static DesignProfile Load(string profileFile)
        {
            string data;
            lock (Sync)
            {
                if (!ByFile.TryGetValue(Key(profileFile), out var entry)) { return null; }
                data = entry.data;
            }
            // Deserialization runs outside the lock on the copied string; each call returns a
            // fresh object.
            var held = JsonSerializer.Deserialize<DesignProfile>(data, DesignProfileStore.Options);
            if (held != null) { DesignProfileBuilder.RefineRoles(held); }
            return held;
        }

        /// <summary>The profile a build or the reader should use: the newer (by learn
        /// stamp) of the path's file and any held copy, the held one marked
        /// unsaved=true. A disk profile that does not parse falls to its held copy.</summary>
        /// <param name="saved">The path's own parse, null when not there or not parsing.</param>
        public static DesignProfile Newest(string profileFile, DesignProfile saved, out bool unsaved)
        {
            unsaved = false;
            var held = Info(profileFile);
            // Stamps compare as ordinal strings, which orders correctly only while they share one
            // fixed-width format. On an equal stamp the held copy wins.
            if (held == null || (saved != null && string.CompareOrdinal(held.Value.learnedUtc, saved.LearnedUtc) < 0)) { return saved; }
            var copy = Load(profileFile);
            // If the held entry was forgotten between Info and Load, the saved profile is used
            // instead.
            if (copy == null) { return saved; }
            unsaved = true;
            return copy;
        }

        private static string Key(string profileFile) => Path.GetFullPath(profileFile);
    }
}
