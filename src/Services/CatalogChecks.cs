using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Orchestration over TeklaCatalog's two lookups: turn the catalog's hits/suggestions into the
    /// response DTO, run a whole batch's distinct names, and render the write-path refusal.
    /// </summary>
    public static class CatalogChecks
    {
        public static CatalogCheckDto Profile(string name)
        {
            return ToDto(TeklaCatalog.CheckProfile(name), "profile");
        }

        public static CatalogCheckDto Material(string name)
        {
            return ToDto(TeklaCatalog.CheckMaterial(name), "material");
        }

        /// <summary>
        /// Check a batch's name strings with exact duplicates collapsed (one lookup per distinct name).
        /// The output order is profiles first then materials, each in first-seen order.
        /// </summary>
        public static List<CatalogCheckDto> Run(IEnumerable<string> profiles, IEnumerable<string> materials)
        {
            // Distinct is ordinal, so "IPE200" and "ipe200" are looked up separately. LINQ
            // Distinct keeps the first occurrence, which preserves the first-seen order.
            return profiles.Distinct(System.StringComparer.Ordinal).Select(Profile)
                .Concat(materials.Distinct(System.StringComparer.Ordinal).Select(Material)).ToList();
        }

        /// <summary>
        /// The write path's one refusal, naming EVERY un-catalogued name in the batch -- returned (not
        /// thrown) so the caller decides how to report it; null when every name was found.
        /// </summary>
        public static string Refusal(IEnumerable<CatalogCheckDto> checks)
        {
            // Only "not-found" names are refused; any other status lets the name through.
            var bad = checks.Where(c => c.Status == "not-found").ToList();
            if (bad.Count == 0) return null;
            // Each name lists its closest suggestions when the catalogue has any. Every bad name
            // goes into one message, so the caller can correct them all at once.
            return "Not in the Tekla catalog: " + string.Join("; ", bad.Select(m => m.What + " '" + m.Name + "'" +
                    (m.Suggestions.Count > 0 ? " (closest: " + string.Join(", ", m.Suggestions) + ")" : string.Empty))) +
                ". Correct the names, or pass skipCatalogCheck=true if the name is right and the catalog lookup is wrong." +
                (bad.Any(m => m.What == "profile") ? " Find the real name with obdedor_find_profiles (family and sizes in words, e.g. \"lipped channel 200 x 75 x 2.5\", \"round bar 30\") instead of guessing spellings; if the family is not in the catalog, ask the engineer before substituting another one." : string.Empty);
        }

        private static CatalogCheckDto ToDto(CatalogCheckResult result, string what)
        {
            return new CatalogCheckDto(result.Name, what, result.Status, result.Kind, result.Suggestions, result.Detail);
        }
    }
}
