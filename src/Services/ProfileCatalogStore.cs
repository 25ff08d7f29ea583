/*
 * Caches a parsed profile catalog on disk as JSON and drops it once the underlying catalog files
 * change. The cache is keyed by the model folder plus the catalog folders. Callers build a key
 * with Key, fingerprint the matching files with Stamp, then call Load. A null result means the
 * cache is missing, stale or unreadable, so the caller rebuilds the catalog and calls Save. The
 * file name is a hash of the key, and Load also checks the stored key and stamps, so a hash clash
 * or a changed file is rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TeklaMcpServer.Config;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Services
{
    public sealed record CatalogFileStamp(string Path, long Size, long LastWriteUtcTicks);
    public sealed record StoredLibraryProfile(string Name, string ListedType, string TeklaType, string SubType);
    public sealed record StoredParametricPrefix(string Prefix, string ListedType, string TeklaType, string SubType, IReadOnlyList<string> Symbols, string ParameterString);
    public sealed record StoredProfileCatalog(int Version, string Key, IReadOnlyList<CatalogFileStamp> Files, DateTime SavedUtc, IReadOnlyList<StoredLibraryProfile> Library, IReadOnlyList<StoredParametricPrefix> Parametric);

    public static class ProfileCatalogStore
    {
        public const int FormatVersion = 1;
        internal static readonly string[] Patterns = { "profdb.bin", "*.inp", "*.clb" };
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = false, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        public static string Folder => Path.Combine(ServerPaths.Cache, "profile-catalog");
        /// <summary>
        /// The model folder comes first, then the catalog folders in the given order, each
        /// normalised and joined with "|". For example, "C:\M\" and "C:\Cat" give "C:\M|C:\Cat", so
        /// reordering the folders gives a different key.
        /// </summary>
        public static string Key(string modelFolder, IEnumerable<string> catalogFolders) =>
            string.Join("|", new[] { Normalise(modelFolder) }.Concat(catalogFolders.Select(Normalise)));

        /// <summary>
        /// Stamps are ordered by folder, then pattern, then file name, which keeps the positional
        /// comparison in SameFiles stable. A file reached by more than one folder is stamped only
        /// the first time.
        /// </summary>
        public static List<CatalogFileStamp> Stamp(IEnumerable<string> folders)
        {
            var stamps = new List<CatalogFileStamp>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)))
                foreach (var pattern in Patterns)
                {
                    try
                    {
                        // A missing folder skips its remaining patterns. Any exception is
                        // swallowed, so a folder or pattern that cannot be read only drops its own
                        // files.
                        if (!Directory.Exists(folder)) break;
                        foreach (var file in Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                        {
                            var info = new FileInfo(file);
                            if (seen.Add(info.FullName)) stamps.Add(new CatalogFileStamp(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks));
                        }
                    }
                    catch (Exception) { }
                }
            return stamps;
        }
        /// <summary>
        /// The comparison is positional, so the same files in a different order count as different.
        /// </summary>
        public static bool SameFiles(IReadOnlyList<CatalogFileStamp> a, IReadOnlyList<CatalogFileStamp> b) =>
            a.Count == b.Count && a.Zip(b, (x, y) => string.Equals(x.Path, y.Path, StringComparison.OrdinalIgnoreCase) && x.Size == y.Size && x.LastWriteUtcTicks == y.LastWriteUtcTicks).All(same => same);

        public static StoredProfileCatalog Load(string key, IReadOnlyList<CatalogFileStamp> files, string folder = null)
        {
            try
            {
                string path = PathFor(key, folder);
                if (!File.Exists(path)) return null;
                var catalog = JsonSerializer.Deserialize<StoredProfileCatalog>(File.ReadAllText(path, Encoding.UTF8), Json);
                // Any failed check returns null, just as a missing or malformed file does, so the
                // caller treats every case as a cache miss.
                return catalog != null && catalog.Version == 1 && string.Equals(catalog.Key, key, StringComparison.OrdinalIgnoreCase) && catalog.Library != null && catalog.Parametric != null && catalog.Files != null && SameFiles(catalog.Files, files) ? catalog : null;
            }
            catch (Exception) { return null; }
        }
        public static bool Save(StoredProfileCatalog catalog, string folder = null)
        {
            // Failures are reported by returning false rather than by throwing.
            try { MemoryStore.WriteAtomically(PathFor(catalog.Key, folder), JsonSerializer.Serialize(catalog, Json)); return true; }
            catch (Exception) { return false; }
        }
        internal static string PathFor(string key, string folder = null)
        {
            using (var sha = SHA256.Create())
            {
                // Takes the first 8 bytes of the SHA-256 hash as 16 hex characters. Upper-casing
                // the key first makes keys that differ only in case share one file, which matches
                // the case-insensitive key check in Load.
                string hex = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key.ToUpperInvariant())).Take(8).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                return Path.Combine(folder ?? Folder, hex + ".json");
            }
        }
        private static string Normalise(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return string.Empty;
            // GetFullPath throws on malformed paths, so the trimmed raw string is used instead.
            try { return Path.GetFullPath(folder.Trim()).TrimEnd('\\', '/'); }
            catch (Exception) { return folder.Trim().TrimEnd('\\', '/'); }
        }
    }
}
