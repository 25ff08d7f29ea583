using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TeklaMcpServer.Models;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Steel-profile candidates for the reader's members: per distinct drawn width, the
    /// catalog sections whose height or width matches that width. A width can fit several
    /// sections, so each member gets a list, never an automatic choice.
    /// </summary>
    public static class DxfProfileCandidates
    {
        /// <summary>Overall time budget of one read's catalog walk.</summary>
        public static readonly System.TimeSpan Budget = System.TimeSpan.FromSeconds(6);

        /// <summary>Distinct widths of the members, rounded to 0.1 mm, smallest first, at most 12.</summary>
        public static List<double> DistinctWidths(IEnumerable<DxfMemberDto> members) =>
            members.Select(m => System.Math.Round(m.Width, 1)).Distinct().OrderBy(w => w).Take(12).ToList();

        /// <summary>
        /// Returns the result with each member's <c>ProfileCandidates</c> filled (looked up
        /// once per rounded width) and a summary note. A <paramref name="problem"/> adds a
        /// note saying why no candidates were added.
        /// </summary>
        public static DxfReadResultDto Attach(DxfReadResultDto result, System.Func<double, IReadOnlyList<string>> lookup,
            string problem = null, int unread = 0)
        {
            // A null or empty member list returns the result unchanged, with no note added.
            if (result.Members is not { Count: > 0 } members) return result;

            var byWidth = new Dictionary<double, IReadOnlyList<string>>();
            // The lookup runs only for the first 12 distinct widths. Members whose rounded width
            // falls outside those 12 keep their existing candidates.
            foreach (double d in DistinctWidths(members))
                byWidth[d] = lookup(d);

            var filled = members.Select(m =>
            {
                // The same 0.1 mm rounding as DistinctWidths is used here, so the key matches.
                // Example: 203.24 rounds to 203.2.
                if (!byWidth.TryGetValue(System.Math.Round(m.Width, 1), out var candidates) || candidates.Count == 0)
                    return m;
                return m with { ProfileCandidates = candidates };
            }).ToList();

            // The existing notes are copied, so the input result is never changed. The with
            // expression returns a new record.
            var notes = (result.Notes ?? System.Array.Empty<string>()).ToList();
            int withAny = filled.Count(m => m.ProfileCandidates is { Count: > 0 });
            if (problem != null)
                notes.Add($"profileCandidates: not added ({problem})");
            else
                notes.Add($"profileCandidates: {withAny} of {filled.Count} members list catalog profiles whose height or width is within 1 mm of the "
                    + "drawn width (result units taken as mm; a list, not a choice: a width fits several sections, the engineer or the model decides)."
                    + (unread > 0 ? $" {unread} catalog profiles were not read within the {Budget.TotalSeconds:0} s budget; call again to include them." : string.Empty));
            return result with { Members = filled, Notes = notes };
        }

        /// <summary>
        /// Reads the catalog through the model's <see cref="ProfileCatalogCache">catalog cache</see>
        /// and returns a lookup from a drawn width to candidate profile names. Families already
        /// seen in <see cref="ProfileDimensionCache"/> come first, then the common families; the
        /// entries are put in <see cref="ProfileWidthMatcher.ReadingOrder{T}"/> for the requested
        /// <paramref name="widths"/>. Dimensions already cached are always taken; new catalog
        /// reads stop once <see cref="Budget"/> is spent, and the profiles left unread are counted.
        /// </summary>
        public static (System.Func<double, IReadOnlyList<string>> lookup, int unread)
            FromCatalog(Model model, IReadOnlyCollection<double> widths = null)
        {
            ProfileCatalogSnapshot snapshot = ProfileCatalogCache.Get(
                ProfileCatalogCache.ModelFolder(model));
            var inUse = ProfileDimensionCache.SeenFamilies();
            // Distinct keeps the first occurrence of each family, so families already in use stay
            // ahead of common ones that repeat them.
            var order = inUse.Concat(ProfileWidthMatcher.CommonFamilies).Distinct().ToList();
            var ordered = ProfileWidthMatcher.ReadingOrder(
                snapshot.Library.Where(e => e.Family != null && order.Contains(e.Family)),
                e => e.Name, e => e.Family, order, widths);
            var sw = Stopwatch.StartNew();
            // The bulk-read scope stays open until the method returns, so it covers the whole
            // loop.
            using var _bulk = ProfileDimensionCache.BulkRead();
            var entries = new List<ProfileSizeEntry>(ordered.Count);
            int unread = 0;
            foreach (var entry in ordered)
            {
                // A cached dimension is taken for free: the budget only limits catalog reads.
                bool cached = ProfileDimensionCache.Peek(entry.Name).HasValue;
                // Once the budget is spent, reading continues for cached entries only. This is why
                // the reading order decides which profiles get read.
                if (!cached && sw.Elapsed >= Budget)
                {
                    unread++;
                    continue;
                }

                var (h, w) = ProfileDimensionCache.Of(entry.Name);
                entries.Add(new ProfileSizeEntry(entry.Name, entry.Family, h, w));
            }

            // The lookup closes over the entries read so far, so profiles left unread are missing
            // from every lookup until FromCatalog runs again.
            return (width => ProfileWidthMatcher.Candidates(width, entries, inUse, 5), unread);
        }
    }
}
