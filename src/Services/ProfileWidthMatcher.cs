using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A catalog profile with its family and its height and width in millimeters.
    /// </summary>
    public sealed record ProfileSizeEntry(string Name, string Family, double? Height, double? Width);

    public static class ProfileWidthMatcher
    {
        /// <summary>
        /// Largest distance in millimeters between a profile's height or width and the asked width.
        /// </summary>
        public const double Tolerance = 1.0;

        /// <summary>
        /// Default number of names returned by Candidates.
        /// </summary>
        public const int MaxCandidates = 5;

        /// <summary>
        /// Well-known name prefixes, in order of preference. A name is matched by its leading letters only.
        /// </summary>
        public static readonly IReadOnlyList<string> CommonPrefixes = new[]
        {
            "IPE", "HEA", "HEB", "HEM", // I/W section
            "UPN", "UPE", "PFC",        // C section
            "RHS", "SHS",               // rectangular/square hollow section
            "CHS",                      // tube
            "L",                        // angle
            "UB", "UC", "W", "C", "HSS" // British and American names
        };

        /// <summary>
        /// Family order used after the families already in use.
        /// </summary>
        public static readonly IReadOnlyList<string> CommonFamilies = new[]
        {
            "i-section", "rhs", "channel", "chs", "angle"
        };

        /// <summary>
        /// The position of the name's prefix in the list of prefixes; a name that does not begin with any comes last.
        /// </summary>
        public static int PrefixRank(string name)
        {
            // Only the leading letters count, upper-cased, so "hea200" ranks as "HEA" and "L50x5"
            // as "L"; a name starting with a digit gets an empty prefix and ranks last.
            var prefix = new string((name ?? string.Empty).TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
            for (var i = 0; i < CommonPrefixes.Count; i++)
                if (string.Equals(CommonPrefixes[i], prefix, StringComparison.Ordinal)) return i;
            return CommonPrefixes.Count;
        }

        /// <summary>
        /// Up to <paramref name="max"/> names of profiles whose height or width lies within <see cref="Tolerance"/>
        /// of <paramref name="width"/>:
        ///
        ///   1. families of <paramref name="inUse"/>, then the common families, taking one profile from each family in turn;
        ///   2. within a family, closest to the width first, then by well-known prefix (see <see cref="PrefixRank"/>), then by name;
        ///   3. then profiles of other families, those with a family before those without, closest first, then by name.
        /// </summary>
        public static IReadOnlyList<string> Candidates(double width, IEnumerable<ProfileSizeEntry> entries,
            IReadOnlyList<string> inUse = null, int max = MaxCandidates)
        {
            var order = new List<string>();
            // Families in use come first, and common families not already listed follow; a
            // duplicate keeps its first position.
            foreach (var family in (inUse ?? Array.Empty<string>()).Concat(CommonFamilies))
                if (!order.Contains(family)) order.Add(family);

            // A profile matches when either its height or its width is within tolerance, so a 200
            // x 100 section matches asked widths of 100 and 200.
            var inWidth = entries.Where(e => DistanceToWidth(width, e) <= Tolerance).ToList();
            var functions = inWidth
                .OrderBy(e => DistanceToWidth(width, e))
                .ThenBy(e => PrefixRank(e.Name))
                .ThenBy(e => e.Name, StringComparer.Ordinal)
                .ToList();

            // One queue per family in family order; the queues are taken one entry at a time in turn,
            // so that the best choice of each family goes ahead of the second best of any.
            var queues = functions
                .Where(e => OrderRank(e, order) < order.Count)
                .GroupBy(e => OrderRank(e, order))
                .OrderBy(g => g.Key)
                .Select(g => g.ToList())
                .ToList();
            var interleaved = new List<ProfileSizeEntry>();
            // Round r takes the r-th entry of every family that still has one; with families of 3
            // and 1 entries the order is A1 B1 A2 A3.
            for (var round = 0; queues.Any(g => g.Count > round); round++)
                interleaved.AddRange(queues.Where(g => g.Count > round).Select(g => g[round]));
            // Profiles of unlisted families go after all listed ones, with profiles of a known
            // family before those without one.
            interleaved.AddRange(functions.Where(e => OrderRank(e, order) >= order.Count)
                .OrderBy(e => e.Family == null ? 1 : 0)
                .ThenBy(e => DistanceToWidth(width, e))
                .ThenBy(e => e.Name, StringComparer.Ordinal));

            // Distinct keeps the first occurrence, so a name listed under two families keeps its
            // better place; at least one name is returned even when max is zero or negative.
            return interleaved.Select(e => e.Name).Distinct(StringComparer.Ordinal).Take(Math.Max(1, max)).ToList();
        }

        /// <summary>
        /// The position of the profile's family in <paramref name="order"/>; families not in it come after all of them.
        /// </summary>
        private static int OrderRank(ProfileSizeEntry e, List<string> order)
        {
            var index = e.Family == null ? -1 : order.IndexOf(e.Family);
            return index >= 0 ? index : order.Count;
        }

        /// <summary>
        /// Reading order for a list of profiles: by well-known prefix, then interleaved by family
        /// (see <see cref="Interleave"/>).
        /// </summary>
        public static List<T> ReadingOrder<T>(IEnumerable<T> entries, Func<T, string> nameOf, Func<T, string> familyOf,
            IReadOnlyList<string> order, IReadOnlyCollection<double> widths)
        {
            var list = Interleave(
                entries.Select((e, i) => (e, i)).OrderBy(p => PrefixRank(nameOf(p.e))).ThenBy(p => p.i).Select(p => p.e),
                familyOf, order);

            // Names that contain one of the asked sizes, rounded to whole millimeters, come first.
            if (widths != null && widths.Count > 0)
            {
                // Asked widths below 1 are ignored, and the rest are rounded to whole millimeters,
                // so 99.6 looks for "100" in the name.
                var wanted = new HashSet<string>(widths.Where(w => w >= 1).Select(w => Math.Round(w).ToString(CultureInfo.InvariantCulture)), StringComparer.Ordinal);
                // A number is matched whole, so "100" matches in "UPN100" but not in "HEA1000",
                // and a decimal such as "100.5" does not match "100".
                return list.Where(e => System.Text.RegularExpressions.Regex
                    .Matches(nameOf(e) ?? string.Empty, @"\d+(?:\.\d+)?").Cast<System.Text.RegularExpressions.Match>()
                    .Any(m => wanted.Contains(m.Value))).Concat(list.Where(e => !System.Text.RegularExpressions.Regex
                    .Matches(nameOf(e) ?? string.Empty, @"\d+(?:\.\d+)?").Cast<System.Text.RegularExpressions.Match>()
                    .Any(m => wanted.Contains(m.Value)))).ToList();
            }
            return list;
        }

        /// <summary>
        /// Takes one entry of each family in <paramref name="order"/> in turn; entries whose family is not in it are left out.
        /// </summary>
        public static List<T> Interleave<T>(IEnumerable<T> entries, Func<T, string> familyOf, IReadOnlyList<string> order)
        {
            // A family listed twice keeps the position where it first appears.
            var rank = order.Select((f, i) => (f, i)).GroupBy(p => p.f, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().i, StringComparer.Ordinal);
            // Entries without a family or with a family not in the order get -1 and are dropped.
            var queues = entries.GroupBy(e => familyOf(e) is { } f && rank.TryGetValue(f, out var r) ? r : -1)
                .Where(g => g.Key >= 0).OrderBy(g => g.Key).Select(g => g.ToList()).ToList();
            var result = new List<T>();
            for (var round = 0; queues.Any(g => g.Count > round); round++)
                result.AddRange(queues.Where(g => g.Count > round).Select(g => g[round]));
            return result;
        }

        /// <summary>
        /// The smaller distance of the profile's height and width to the target width in millimeters;
        /// a missing value counts as infinitely far.
        /// </summary>
        internal static double DistanceToWidth(double width, ProfileSizeEntry e)
        {
            // A missing dimension counts as infinitely far, so an entry with neither height nor
            // width never falls within tolerance.
            var h = e.Height is double hh ? Math.Abs(hh - width) : double.MaxValue;
            var w = e.Width is double ww ? Math.Abs(ww - width) : double.MaxValue;
            return Math.Min(h, w);
        }
    }
}
