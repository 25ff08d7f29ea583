using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Tekla.Structures.Catalogs;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A named item in the Tekla catalogs, verified against the model's own catalogs instead of recalled from the
    /// language model's training data. A profile is accepted when the library profile catalog or the parametric
    /// profile catalog finds it, before reporting a miss. Found names are cached, and names that do not exist are
    /// remembered as missing, reported the same way every time.
    /// </summary>
    public static class TeklaCatalog
    {
        /// <summary>
        /// The catalog is the model's: a model switch keeps the process (and its caches), so cached answers follow
        /// the open model — profile names listed and found/missing items are all stamped with the (opens, model path)
        /// scope the model was read under, and a changed scope rebuilds them from the newly opened model's catalogs.
        /// </summary>
        internal static void EnsureScope()
        {
            // The unlocked read is the fast path; the second comparison under the lock keeps two
            // callers that both see a stale scope from clearing twice or clearing answers another
            // thread already wrote under the new token.
            var token = ScopeToken();
            if (string.Equals(Volatile.Read(ref _scope), token, StringComparison.Ordinal)) return;
            lock (ListGate)
            {
                if (string.Equals(_scope, token, StringComparison.Ordinal)) return;
                _libraryProfileNames = null;
                _materialNames = null;
                FoundProfiles.Clear();
                MissedProfiles.Clear();
                FoundMaterials.Clear();
                MissedMaterials.Clear();
                // Written last, after every cache is emptied, so a reader that sees the new token
                // never finds answers from the previous model.
                Volatile.Write(ref _scope, token);
            }
        }

        /// <summary>Number of cached found and missing answers.</summary>
        internal static int KeptAnswers => FoundProfiles.Count + MissedProfiles.Count
            + FoundMaterials.Count + MissedMaterials.Count;

        /// <summary>The profile catalog changed: the profile name list and the cached profile answers are rebuilt on
        /// the next check, without dropping the material answers.</summary>
        internal static void ProfileNamesChanged()
        {
            // Only the list rebuild takes the lock; the dictionaries are concurrent and can be
            // cleared without it.
            lock (ListGate) _libraryProfileNames = null;
            FoundProfiles.Clear();
            MissedProfiles.Clear();
        }

        private const int MaxSuggestions = 6;

        /// <summary>Checks a profile name against the library and parametric profile catalogs; reported unverified
        /// when the catalog cannot be queried.</summary>
        public static CatalogCheckResult CheckProfile(string name)
        {
            // Must run before any cache lookup, or an answer from the previously opened model
            // could be returned.
            EnsureScope();
            if (FoundProfiles.TryGetValue(name, out var found)) return found;
            try
            {
                // Library catalog first: a name found there is labelled "library profile" even if
                // the parametric catalog would also accept it.
                if (new LibraryProfileItem().Select(name))
                    return FoundProfiles[name] = new CatalogCheckResult(name, "found",
                        "library profile", Array.Empty<string>(), null);
                if (SelectParametric(name))
                    return FoundProfiles[name] = new CatalogCheckResult(name, "found",
                        "parametric profile", Array.Empty<string>(), null);
                // A remembered miss is returned as-is: rebuilding the message scans every catalog name for
                // suggestions, and the catalog has not changed since the miss was remembered.
                return MissedProfiles.GetOrAdd(name, n => NotFound(n, LibraryProfileNames(), "profile"));
            }
            catch (Exception ex) // not fatal: the name stays unverified
            {
                // Failures are never cached, so the next call tries the catalog again instead of
                // repeating the same unverified answer.
                return new CatalogCheckResult(name, "unverified", null, Array.Empty<string>(),
                    $"The profile catalog could not be queried ({ex.GetType().Name}: {ex.Message}); the name was not " +
                    "checked.");
            }
        }

        /// <summary>Checks a material name against the material catalog; reported unverified when the catalog
        /// cannot be queried.</summary>
        public static CatalogCheckResult CheckMaterial(string name)
        {
            EnsureScope();
            if (FoundMaterials.TryGetValue(name, out var found)) return found;
            try
            {
                // Lookup is by the exact name; a case-only mismatch falls to the miss path, where
                // NotFound offers the correctly cased name.
                if (new MaterialItem().Select(name))
                    return FoundMaterials[name] = new CatalogCheckResult(name, "found", "material",
                        Array.Empty<string>(), null);
                return MissedMaterials.GetOrAdd(name, n => NotFound(n, MaterialNames(), "material"));
            }
            catch (Exception ex) // not fatal: the name stays unverified
            {
                return new CatalogCheckResult(name, "unverified", null, Array.Empty<string>(),
                    $"The material catalog could not be queried ({ex.GetType().Name}: {ex.Message}); the name was not " +
                    "checked.");
            }
        }

        /// <summary>
        /// Ordinal keys: "ipe200" and "IPE200" are cached separately, matching the case-sensitive
        /// catalog.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CatalogCheckResult> FoundProfiles
            = new ConcurrentDictionary<string, CatalogCheckResult>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, CatalogCheckResult> FoundMaterials
            = new ConcurrentDictionary<string, CatalogCheckResult>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, CatalogCheckResult> MissedProfiles
            = new ConcurrentDictionary<string, CatalogCheckResult>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, CatalogCheckResult> MissedMaterials
            = new ConcurrentDictionary<string, CatalogCheckResult>(StringComparer.Ordinal);
        private static readonly object ListGate = new object(); // guards the name-list and scope caches

        /// <summary>
        /// The cache scope: the open-model count paired with the path of the open model, normalized so "C:\x\" and
        /// "c:\x" agree.
        /// </summary>
        internal static Func<string> ScopeToken { get; set; } = () =>
            ModelChangeWatcher.ModelOpens.ToString(CultureInfo.InvariantCulture) + "|"
            + (TeklaConnectionState.Current.ModelPath ?? string.Empty).Trim().TrimEnd('\\', '/').ToUpperInvariant();

        /// <summary>The folder of the open model, for the profile catalog's folder-keyed cache.</summary>
        internal static Func<string> CurrentModelFolder { get; set; } = () => TeklaConnectionState.Current.ModelPath;

        /// <summary>
        /// Null until the first EnsureScope, so the first call always compares unequal and starts
        /// from empty caches.
        /// </summary>
        private static string _scope; // the token the cached answers and name lists were read under

        // Top-level profile names list once per model: a model swaps the catalogs, and the scope stamp drops it.
        private static List<string> _libraryProfileNames;

        // Material names, listed once per model scope.
        private static List<string> _materialNames;

        /// <summary>
        /// Only whether a match exists matters here; the item itself is discarded.
        /// </summary>
        private static bool SelectParametric(string name) => SelectParametricItem(name) != null;

        // Select(name) is tried first; names it rejects or throws on fall back to a lookup by profile name.
        internal static ParametricProfileItem SelectParametricItem(string name)
        {
            try
            {
                var item = new ParametricProfileItem();
                // A false return also falls through to the lookup by profile name, not only an
                // exception.
                if (item.Select(name)) return item;
            }
            catch (Exception) { /* name shapes Select chokes on: fall through */ }
            var byName = new ParametricProfileItem();
            return byName.SelectByProfileName(name) ? byName : null;
        }

        // A name missing only by case is reported with its correctly cased form; otherwise the closest names are
        // suggested.
        private static CatalogCheckResult NotFound(string name, IReadOnlyList<string> known, string what)
        {
            // Checked before similarity ranking: if "hea200" misses but "HEA200" is listed, only
            // "HEA200" is suggested.
            var caseVariant = known.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (caseVariant != null)
                return new CatalogCheckResult(name, "not-found", null, new[] { caseVariant },
                    $"No {what} named '{name}', but '{caseVariant}' exists: catalog names are case-sensitive.");
            var suggestions = Suggest(name, known);
            // An empty list (for example no materials read) gets the plain message, with no
            // mention of closest names.
            var message = (known.Count == 0
                              ? $"No {what} named '{name}' in the catalog."
                              : $"No {what} named '{name}' in the catalog" + (suggestions.Count > 0 ? "; closest names are listed." : "."))
                + (what == "profile" ? " " + ProfileSearchHint : string.Empty);
            return new CatalogCheckResult(name, "not-found", null, suggestions, message);
        }

        /// <summary>What to do with an unknown profile name: search the catalog itself instead of guessing, and ask
        /// before substituting another family.</summary>
        public const string ProfileSearchHint =
            "Find the real name with obdedor_find_profiles (family and sizes in words, e.g. \"lipped channel 200 x 75 x 2.5\", " +
            "\"round bar 30\") instead of guessing spellings; if the family is not in the catalog, ask the engineer before " +
            "substituting another one.";

        // Nearest listed names by common prefix: the family of catalog names is the leading letters.
        internal static List<string> Suggest(string name, IReadOnlyList<string> known)
            => ProfileNameRanking.Rank(name, known, SimilarityOrder(name, known), MaxSuggestions);

        // Same-family names sorted by size distance, so a truncated list never hides an obviously intended size.
        private static IEnumerable<string> SimilarityOrder(string name, IReadOnlyList<string> known)
        {
            // Whitespace-insensitive: "lipped channel 200x75..." must match "lipped channel 200 x 75...".
            var compact = Regex.Replace(name, @"\s+", string.Empty);
            // Split runs on the compacted name, so "lipped channel 200" gives family
            // "lippedchannel" and size 200.
            var (family, size) = Split(compact);
            var sameFamily = known.Where(k => string.Equals(Split(k).family, family, StringComparison.OrdinalIgnoreCase)).ToList();
            // Same-family ranking by size distance: asking for "HEA210" orders HEA200 and HEA220
            // (distance 10) ahead of HEA300 (distance 90); names with no size, or a query with
            // none, sort last with MaxValue, then ordinally.
            if (sameFamily.Count > 0)
                return sameFamily.OrderBy(k => size.HasValue && Split(k).size.HasValue ? Math.Abs(Split(k).size.Value - size.Value) : double.MaxValue)
                                 .ThenBy(k => k, StringComparer.Ordinal);
            // Fallback when no family matches: names containing the whole compact query, or
            // starting with a family of two or more letters, shortest first; a one-letter family
            // would match too broadly.
            return known.Where(k => k.IndexOf(compact, StringComparison.OrdinalIgnoreCase) >= 0
                                    || (family.Length >= 2 && k.StartsWith(family, StringComparison.OrdinalIgnoreCase)))
                       .OrderBy(k => k.Length);
        }

        private static (string family, double? size) Split(string name)
        {
            // Leading letters then an optional number, e.g. "PL10*200" gives ("PL", 10); a name
            // starting with a digit fails the match and gets an empty family.
            var match = Regex.Match(name, @"^([A-Za-z]+)\s*([0-9]+(?:\.[0-9]+)?)?");
            if (!match.Success) return (string.Empty, null);
            // The size uses invariant culture so "2.5" parses the same on every system locale; a
            // failed parse leaves the size null.
            double? size = match.Groups[2].Success ? double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null : null;
            return (match.Groups[1].Value, size);
        }

        // Uses the profile catalog cache's complete snapshot for the model folder when there is one, otherwise lists
        // the library names; memoized per model scope.
        private static IReadOnlyList<string> LibraryProfileNames()
        {
            lock (ListGate)
            {
                if (_libraryProfileNames != null) return _libraryProfileNames;
                // Only a complete snapshot is used; a partial one could leave out names and skew
                // the suggestions.
                var snapshot = ProfileCatalogCache.PeekFor(CurrentModelFolder());
                if (snapshot != null && snapshot.Complete)
                    return _libraryProfileNames = snapshot.Library.Select(p => p.Name).ToList();
                return _libraryProfileNames = ProfileCatalogCache.ListLibraryNames();
            }
        }

        private static IReadOnlyList<string> MaterialNames()
        {
            lock (ListGate)
            {
                if (_materialNames != null) return _materialNames;
                var names = new List<string>();
                // Runs under ListGate, so concurrent misses list the materials once per scope
                // instead of each enumerating the catalog.
                var materials = new CatalogHandler().GetMaterialItems();
                while (materials.MoveNext())
                {
                    var material = materials.Current;
                    // Blank material names are skipped so they never appear as suggestions.
                    if (material != null && !string.IsNullOrWhiteSpace(material.MaterialName))
                        names.Add(material.MaterialName);
                }
                return _materialNames = names;
            }
        }
    }
}
