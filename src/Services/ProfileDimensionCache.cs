using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;
using Tekla.Structures.Catalogs;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Session memo of height/width per profile name.
    /// </summary>
    public static class ProfileDimensionCache
    {
        /// <summary>
        /// How long a remembered answer stays valid. A failed read is remembered for as long,
        /// so it is not retried on every lookup.
        /// </summary>
        private static readonly TimeSpan Life = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Remembered height/width per trimmed profile name, compared exactly as written.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (double? Height, double? Width, DateTime At)> Known =
            new ConcurrentDictionary<string, (double? Height, double? Width, DateTime At)>(StringComparer.Ordinal);

        /// <summary>
        /// Set while the current thread is inside a bulk read; family usage is not counted then.
        /// </summary>
        [ThreadStatic]
        private static bool t_bulk;

        /// <summary>
        /// Starts a bulk read on the current thread that lasts until the returned scope is disposed.
        /// </summary>
        internal static IDisposable BulkRead()
        {
            // The flag is per thread and not nested: a bulk read started inside another ends the
            // outer one when its scope is disposed.
            t_bulk = true;
            return new BulkScope();
        }

        private sealed class BulkScope : IDisposable
        {
            public void Dispose()
            {
                // Clears the flag without restoring an earlier value, so counting resumes even if
                // an enclosing bulk read is still open.
                t_bulk = false;
            }
        }

        /// <summary>
        /// How often each profile family has been read from the catalog in this session.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> Families =
            new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Replaces the catalog read when set.
        /// </summary>
        internal static Func<string, (double? Height, double? Width)> Reader { get; set; }

        /// <summary>
        /// Lets only one catalog read run at a time.
        /// </summary>
        private static readonly object ReadSync = new object();

        /// <summary>
        /// Forgets all remembered dimensions and family counts, for example after a catalog import.
        /// </summary>
        public static void Clear()
        {
            Known.Clear();
            Families.Clear();
        }

        internal static void NoteFamily(string family)
        {
            // Families read during a bulk read are not counted, so bulk reads do not change the
            // order of SeenFamilies.
            if (family == null || t_bulk) return;
            Families.AddOrUpdate(family, 1, (_, n) => n + 1);
        }

        public static List<string> SeenFamilies()
        {
            // Most counted family first; ties are broken by name so the order is stable between
            // calls.
            return Families
                .OrderByDescending(f => f.Value)
                .ThenBy(f => f.Key, StringComparer.Ordinal)
                .Select(f => f.Key)
                .ToList();
        }

        /// <summary>
        /// Remembers an answer that is already known, without reading the catalog.
        /// </summary>
        public static void Seed(string profile, double? height, double? width)
        {
            // Overwrites any entry and restarts its lifetime from now.
            Known[Normal(profile)] = (height, width, DateTime.UtcNow);
        }

        /// <summary>
        /// The remembered profile height/width, or null when nothing valid is remembered.
        /// Never reads the catalog.
        /// </summary>
        public static (double? Height, double? Width)? Peek(string profile)
        {
            return Known.TryGetValue(Normal(profile), out var hit) && DateTime.UtcNow - hit.At < Life
                ? (hit.Height, hit.Width)
                : ((double? Height, double? Width)?)null;
        }

        /// <summary>
        /// Profile height and width in millimeters: the library's own answer, else the
        /// name parsed into nominal dimensions. Null when neither knows the profile.
        /// </summary>
        public static (double? Height, double? Width) Of(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile)) return (null, null);
            var name = Normal(profile);
            // Only cached entries younger than the lifetime are returned; an expired entry falls
            // through to a fresh read.
            if (Peek(name) is { } hit) return hit;

            lock (ReadSync)
            {
                // Checked again under the lock because another thread may have read and stored the
                // same name while this one waited.
                if (Peek(name) is { } again) return again;

                (double? Height, double? Width) read;
                try
                {
                    read = Reader != null ? Reader(name) : ReadFromCatalog(name);
                }
                catch (Exception)
                {
                    // A failed read is remembered as unknown until the entry expires.
                    read = (null, null);
                }
                // Unknown answers are stored too, so a profile the catalog does not know is not
                // read again until the entry expires.
                Known[name] = (read.Height, read.Width, DateTime.UtcNow);
                return read;
            }
        }

        private static string Normal(string profile)
        {
            // Only surrounding whitespace is removed; case is kept, so "ipe200" and "IPE200" are
            // separate entries.
            return profile.Trim();
        }

        private static (double? Height, double? Width) ReadFromCatalog(string name)
        {
            var parameters = new List<ProfileItemParameter>();
            string profileType = null;
            string subType = null;
            try
            {
                var catalog = new LibraryProfileItem();
                if (catalog.Select(name))
                {
                    // A null parameter array leaves the list empty, which sends the lookup to name
                    // parsing.
                    parameters.AddRange(catalog.aProfileItemParameters?.OfType<ProfileItemParameter>() ?? Array.Empty<ProfileItemParameter>());
                    profileType = ProfileOperations.StripPrefix(catalog.ProfileItemType.ToString(), "PROFILE_");
                    subType = ProfileOperations.StripPrefix(catalog.ProfileItemSubType.ToString(), "PROFILE_");
                }
            }
            catch (Exception) { /* fall back to parsing the name below */ }

            var d = new ProfileDimensionSetDto(null, null, null, null, null, null, null, null);
            // Catalog parameters take precedence; the name is parsed only when the catalog gave
            // none, including when the select failed or threw.
            if (parameters.Count > 0)
            {
                var family = ProfileSearch.FamilyOfType(profileType, subType);
                NoteFamily(family);
                d = ProfileOperations.ExtractDimensions(ProfileSearch.DimensionType(family, profileType), parameters);
                // A square RHS/SHS is a single (side x side) dimension: report width = height = side.
                if (d.Width == null && d.Height != null && ProfileSearch.IsSquareSubType(subType))
                    d = d with { Width = new ProfileValueDto(d.Height.Value, "catalog (square section)", null) };
            }
            else
            {
                d = ProfileNameParser.Fill(name, d);
            }

            return (d.Height?.Value, d.Width?.Value);
        }
    }
}
