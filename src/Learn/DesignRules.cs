/*
 * Sorts exported parts into member roles, reads plate thicknesses and profile families and sizes
 * from profile names, scores how far apart two profiles are, and supplies counting, quantile and
 * text helpers for describing recipes. RoleOf relies on IsPlateProfile, PlateThickness and
 * ProfileDistance rely on ParseProfile, and BoltsText builds on BoltLabel and F. Every method is
 * static and keeps no changing state; the regex and the prefix table are read-only fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Pure rules for turning exported steel parts into design recipes.
    /// Keep Tekla API calls out of this class so the rules stay easy to test.
    /// </summary>
    public static class DesignRules
    {
        public const string Column = "column";
        public const string Beam = "beam";
        public const string Brace = "brace";
        public const string PolyBeam = "polybeam";
        public const string Panel = "panel";
        public const string Footing = "footing";
        public const string Slab = "slab";
        public const string Plate = "plate";
        public const string Other = "other";

        /// <summary>
        /// Lists every role RoleOf can return except Plate.
        /// </summary>
        public static readonly string[] MemberRoles = new[]
        {
            Column, Beam, Brace, PolyBeam, Panel, Footing, Slab, Other
        };

        /// <summary>
        /// Degrees of tolerance used by RoleOf at both ends: within 5 of vertical is a column,
        /// within 5 of horizontal a beam, anything between a brace.
        /// </summary>
        public const double RoleAngleDegrees = 5.0;

        /// <summary>Infer a member role from the exported Tekla type and geometry.</summary>
        public static string RoleOf(LearnPart p)
        {
            var materialType = p.MaterialType;
            // A non-blank material type other than STEEL (trimmed, any case) marks the part as
            // polylike; this turns contour plates into slabs and skips the plate-profile check
            // below.
            var polylike = materialType != null
                && materialType.Trim().Length > 0
                && !materialType.Trim().Equals("STEEL", StringComparison.OrdinalIgnoreCase);

            // Panel and footing Tekla types are decided before any profile or geometry test; other
            // Beam types fall through.
            if (string.Equals(p.Kind, "Beam", StringComparison.Ordinal))
            {
                switch (p.TeklaType)
                {
                    case "PANEL":
                        return Panel;
                    case "PAD_FOOTING":
                    case "STRIP_FOOTING":
                        return Footing;
                }
            }

            // Contour plates are settled here, before the profile test, so their profile name
            // never matters.
            if (string.Equals(p.Kind, "ContourPlate", StringComparison.Ordinal))
                return polylike ? Slab : Plate;

            // A plate profile on a Beam is still a flat plate in dimension terms.
            if (!polylike && IsPlateProfile(p.Profile, p.ProfileType))
                return Plate;

            // Checked after the plate test, so a polybeam with a plate profile becomes Plate.
            if (string.Equals(p.Kind, "PolyBeam", StringComparison.Ordinal))
                return PolyBeam;

            if (!string.Equals(p.Kind, "Beam", StringComparison.Ordinal))
                return Other;

            var start = p.Start;
            var end = p.End;
            if (start != null && start.Length == 3 && end != null && end.Length == 3)
            {
                var dx = end[0] - start[0];
                var dy = end[1] - start[1];
                var dz = end[2] - start[2];
                var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (length > 1e-6)
                {
                    // Angle from horizontal; Min guards against rounding pushing the ratio above
                    // 1, where Asin would give NaN. Example: start (0,0,0), end (3000,0,4000)
                    // gives length 5000, ratio 0.8 and about 53.1 degrees, so Brace.
                    var anglePreDeg = Math.Asin(Math.Min(1.0, Math.Abs(dz) / length))
                        * 180.0 / Math.PI;
                    if (anglePreDeg >= 90.0 - RoleAngleDegrees)
                        return Column;
                    if (anglePreDeg > RoleAngleDegrees)
                        return Brace;
                    return Beam;
                }
            }

            // Reached when the endpoints are missing, not three numbers, or coincide: only the
            // Tekla type can then make it a column.
            return p.TeklaType == "COLUMN" ? Column : Beam;
        }

        /// <summary>
        /// A prefix counts only when a digit follows it directly, so "PL10" and "FLT8" match while
        /// "PLATE" or a bare "PL" does not.
        /// </summary>
        private static readonly string[] PlatePrefixes = { "PLT", "PL", "FLAT", "FLT", "FL", "BPL", "BL" };

        /// <summary>True when a Tekla Beam is a flat plate in profile terms.</summary>
        public static bool IsPlateProfile(string profile, string profileType = null)
        {
            // A profile type of "B" is enough on its own, whatever the profile name.
            if (string.Equals(profileType?.Trim(), "B", StringComparison.OrdinalIgnoreCase))
                return true;

            var normalized = (profile ?? string.Empty).Trim().ToUpperInvariant();
            foreach (var prefix in PlatePrefixes)
            {
                // The length test makes sure the character after the prefix exists before it is
                // read.
                if (normalized.Length > prefix.Length
                    && normalized.StartsWith(prefix, StringComparison.Ordinal)
                    && char.IsDigit(normalized[prefix.Length]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Thickness for a flat plate.</summary>
        public static double? PlateThickness(LearnPart p)
        {
            // Contour plates take Width as the thickness; beams take the smaller of Height and
            // Width, so 200 by 12 gives 12. A null or non-positive value fails the comparison and
            // falls through to the profile name.
            if (string.Equals(p.Kind, "ContourPlate", StringComparison.Ordinal))
            {
                if (p.Width > 0)
                    return Round(p.Width.Value, 1);
            }
            else if (p.Height > 0 && p.Width > 0)
                return Round(Math.Min(p.Height.Value, p.Width.Value), 1);

            // Fallback from the name: "PL12*200" parses to size 12.
            var parsed = ParseProfile(p.Profile).Size;
            return parsed > 0 ? (double?)Round(parsed.Value, 1) : null;
        }

        /// <summary>
        /// Leading family letters (with underscore or dash, matched lazily), a number with a dot or
        /// comma decimal, then any trailing letters; matched only from the start.
        /// </summary>
        private static readonly Regex ProfileRegex =
            new Regex(@"^([A-Z_\-]*?)\s*(\d+(?:[.,]\d+)?)([A-Z]*)",
                      RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Split a profile name into family and first dimension number.</summary>
        public static (string Family, double? Size) ParseProfile(string profile)
        {
            var normalized = (profile ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
            if (normalized.Length == 0)
                return (string.Empty, null);

            var match = ProfileRegex.Match(normalized);
            // No leading number means no size, e.g. an all-letter name comes back whole as the
            // family.
            if (!match.Success)
                return (normalized, null);

            var family = match.Groups[1].Value;
            var suffix = match.Groups[3].Value;
            // A one or two letter suffix not followed by a digit joins the family with a dash:
            // "HE200A" gives family "HE-A" and size 200, while "IPE200" stays "IPE". Longer
            // suffixes are ignored.
            if (suffix.Length > 0 && suffix.Length <= 2)
            {
                var after = match.Index + match.Length;
                if (after == normalized.Length || !char.IsDigit(normalized[after]))
                    family = family + "-" + suffix;
            }

            double size;
            var okSize = double.TryParse(match.Groups[2].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out size);
            // A name that starts with a digit has an empty family, so the whole normalized name is
            // used instead: "200X10" gives family "200X10", size 200.
            return (family.Length == 0 ? normalized : family, okSize ? (double?)size : null);
        }

        public static bool SameProfile(string a, string b)
        {
            // Whitespace is removed and case ignored, so "HEA 200" equals "hea200".
            return string.Equals(Squash(a), Squash(b), StringComparison.OrdinalIgnoreCase);
        }

        public static string Squash(string s)
        {
            return new string(((s ?? string.Empty)).Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>Smaller distance means the profiles are closer.</summary>
        public static double ProfileDistance(string a, string b)
        {
            // Exact matches score 0; a shape distance, when SectionShape gives one, is used as is;
            // only otherwise is the parsed score below built.
            if (SameProfile(a, b))
                return 0.0;

            var shapeDistance = SectionShape.Distance(a, b);
            if (shapeDistance != null)
                return shapeDistance.Value;

            var pa = ParseProfile(a);
            var pb = ParseProfile(b);

            double sizePenalty;
            // A missing or non-positive size costs 1.0; otherwise the absolute log of the size
            // ratio, so 200 against 300 costs about 0.405 and doubling or halving costs the same.
            if (pa.Size == null || pb.Size == null || pa.Size.Value <= 0 || pb.Size.Value <= 0)
                sizePenalty = 1.0;
            else
                sizePenalty = Math.Abs(Math.Log(pa.Size.Value / pb.Size.Value));

            // Same family costs nothing, same base family 2, anything else 10, so family outweighs
            // size: "HEA" and "HEB" share base "HE".
            var familyPenalty = string.Equals(pa.Family, pb.Family, StringComparison.OrdinalIgnoreCase)
                ? 0.0
                : string.Equals(BaseFamily(pa.Family), BaseFamily(pb.Family), StringComparison.OrdinalIgnoreCase)
                    ? 2.0
                    : 10.0;

            // The extra 0.01 keeps every non-identical pair above an exact match. Example on this
            // path: HEA200 against HEB300 scores 2 + 0.405 + 0.01, about 2.415.
            return familyPenalty + sizePenalty + 0.01;
        }

        private static string BaseFamily(string family)
        {
            // Drops a dash suffix such as "-A"; a dash at position 0 leaves the family whole.
            var dash = family.IndexOf('-');
            var root = dash > 0 ? family.Substring(0, dash) : family;
            return root == "HEA" || root == "HEB" || root == "HEM" || root == "HE" ? "HE" : root;
        }

        /// <summary>
        /// Linear interpolation over an ascending list; q is expected between 0 and 1. Example:
        /// [10,20,30,40] with q 0.5 gives position 1.5, low 1, high 2, so 20 + 10 * 0.5 = 25. Empty
        /// input gives null.
        /// </summary>
        public static double? Quantile(IReadOnlyList<double> sorted, double q)
        {
            if (sorted.Count == 0)
                return null;
            var position = (sorted.Count - 1) * q;
            var low = (int)Math.Floor(position);
            var high = (int)Math.Ceiling(position);
            return sorted[low] + (sorted[high] - sorted[low]) * (position - low);
        }

        public static List<ValueCount> Counts(IEnumerable<string> values, int max = 20, bool ignoreBlank = true)
        {
            // Keys are trimmed and compared case-sensitively; results are ordered by count
            // descending, ties by key, and cut to max.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var raw in values)
            {
                var key = (raw ?? string.Empty).Trim();
                if (ignoreBlank && key.Length == 0)
                    continue;
                int current;
                counts[key] = counts.TryGetValue(key, out current) ? current + 1 : 1;
            }

            return counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(max)
                .Select(kv => new ValueCount { Value = kv.Key, Count = kv.Value })
                .ToList();
        }

        public static List<NumberCount> NumberCounts(IEnumerable<double> values, int max = 30, int decimals = 1)
        {
            var counts = new Dictionary<double, int>();
            foreach (var raw in values)
            {
                // NaN and infinities are dropped; the rest are rounded first, so 12.04 and 11.96
                // both count under 12.0 at one decimal.
                if (double.IsNaN(raw) || double.IsInfinity(raw))
                    continue;
                var key = Round(raw, decimals);
                int current;
                counts[key] = counts.TryGetValue(key, out current) ? current + 1 : 1;
            }

            return counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .Take(max)
                .Select(kv => new NumberCount { Value = kv.Key, Count = kv.Value })
                .ToList();
        }

        public static double Round(double v, int decimals)
        {
            // Halves round away from zero, so 2.25 at one decimal becomes 2.3 rather than the
            // banker's 2.2.
            return Math.Round(v, decimals, MidpointRounding.AwayFromZero);
        }

        public static string F(double v)
        {
            // Up to two decimals with trailing zeros dropped and a dot separator: 12.0 gives "12",
            // 12.5 gives "12.5".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string Length(double mm)
        {
            // From 1000 upward the value is shown in metres with one decimal: 12345 gives "12.3
            // m", 850 gives "850 mm".
            return mm >= 1000.0
                ? (mm / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " m"
                : mm.ToString("0", CultureInfo.InvariantCulture) + " mm";
        }

        public static string Plural(string role, int count)
        {
            // Only exactly one stays singular; zero and negatives get the plural.
            if (count == 1)
                return role;
            switch (role)
            {
                case Brace: return "braces";
                case PolyBeam: return "polybeams";
                default: return role + "s";
            }
        }

        public static string Capital(string s)
        {
            // An empty string is returned unchanged instead of indexing its first character.
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>Whether a component's name says it welds or anchors its part to whatever it
        /// meets, so that part counts as joined at once.</summary>
        public static bool OneFixing(string name)
        {
            // Plain substring test after upper-casing, so "Welded plate" or "anchor bolts" both
            // match.
            var n = (name ?? string.Empty).ToUpperInvariant();
            return n.Contains("WELD") || n.Contains("ANCHOR");
        }

        /// <summary>Words joined as a list: "a", "a and b", "a, b and c".</summary>
        public static string Join(List<string> items) => items.Count <= 1 ? string.Concat(items)
            : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];

        public static string ComponentLabel(string name, int number)
        {
            // Zero or negative numbers leave the name bare.
            return number <= 0 ? name : name + " " + number.ToString(CultureInfo.InvariantCulture);
        }

        public static string ComponentKey(string name, int number)
        {
            // Unlike the label, the key puts the number first and trims and upper-cases the name,
            // so "Splice" 3 and " splice " 3 share one key.
            return number.ToString(CultureInfo.InvariantCulture) + "|" +
                (name ?? string.Empty).Trim().ToUpperInvariant();
        }

        public static string BoltLabel(double size, string standard)
        {
            // Trim removes the trailing space when the standard is empty or null, giving just
            // "M20".
            return ("M" + F(size) + " " + standard).Trim();
        }

        public static string BoltsText(IEnumerable<RecipeBolt> bolts, int maxKinds = 2, string times = " x ")
        {
            var kinds = new List<(string label, List<int> counts)>();
            foreach (var b in bolts)
            {
                var label = BoltLabel(b.Size, b.Standard);
                // Groups below 1 count as one group, so 4 bolts in 2 groups give 8 and in 0 groups
                // give 4.
                var count = b.Bolts * Math.Max(1, b.Groups);
                // Kinds keep first-seen order; entries with the same label are gathered into one
                // kind.
                var index = kinds.FindIndex(k => string.Equals(k.label, label, StringComparison.Ordinal));
                if (index < 0)
                    kinds.Add((label, new List<int> { count }));
                else
                    kinds[index].counts.Add(count);
            }

            // Only the first maxKinds kinds are shown; a kind seen more than once also lists its
            // parts. Example with empty standards: M20 entries of 8 and 4 and an M16 entry of 6
            // give "12 x M20 (8 + 4) + 6 x M16".
            return string.Join(" + ", kinds.Take(maxKinds).Select(k => k.counts.Sum()
                .ToString(CultureInfo.InvariantCulture) + times + k.label +
                (k.counts.Count > 1
                    ? " (" + string.Join(" + ", k.counts.Select(c => c.ToString(CultureInfo.InvariantCulture))) + ")"
                    : string.Empty)));
        }
    }
}
