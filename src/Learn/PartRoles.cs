using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Getting a part's ROLE right — column, beam, rod or cladding — and the part's SHAPE,
    /// which is what says whether a flat section is a plate or a sheet.
    /// </summary>
    /// <remarks>
    /// The base classification lives in <see cref="DesignRules"/>. This class keeps the
    /// decisions only the learn pipeline makes: whether a <c>Beam</c> is really a rod, a deck
    /// or a cladding sheet, and the size arithmetic about a profile's geometry.
    /// </remarks>
    public static class PartRoles
    {
        public const string Rod = "rod";
        public const string Cladding = "cladding";

        /// <summary>The largest diameter a round bar can have and still be a rod.</summary>
        public const double MaxRodDiameter = 80;

        /// <summary>How many times WIDER than it is thick a section has to be to count as FLAT.</summary>
        public const double FlatRatio = 5;

        /// <summary>How WIDE a flat part has to be to be cladding rather than a plate.</summary>
        public const double CladdingMinWidth = 300;

        /// <summary>How deep a deck can be, as a fraction of how wide.</summary>
        public const double DeckMaxDepthRatio = 0.15;

        /// <summary>A part deeper than this is no deck.</summary>
        public const double DeckMaxRibDepth = 250;

        /// <summary>An anchor rod is no longer than this.</summary>
        public const double AnchorRodMaxLength = 1500;

        /// <summary>
        /// The role of a <see cref="LearnPart"/>: the base classification
        /// (<see cref="DesignRules.RoleOf"/>) refined by <see cref="Refine"/>.
        /// </summary>
        public static string RoleOf(LearnPart p)
        {
            return Refine(DesignRules.RoleOf(p), p);
        }

        /// <summary>
        /// Applies the learn pipeline's own decisions — a rod, a flat plate or sheet, and a
        /// deck — to a role the caller has already worked out.
        /// </summary>
        public static string Refine(string baseRole, LearnPart p)
        {
            // A panel or a footing keeps its role, whatever its name says.
            if (baseRole == "panel" || baseRole == "footing")
                return baseRole;
            // Cladding words on a Beam, PolyBeam or ContourPlate win over any base role except
            // panel and footing, so a sheet named as cladding is never left as a column or beam.
            if ((p.Kind == "Beam" || p.Kind == "PolyBeam" || p.Kind == "ContourPlate") && SaysCladding(p))
                return Cladding;
            // Only the framing roles go on to the rod, flat and deck tests; a slab or any other
            // role is returned untouched.
            if (baseRole != "column" && baseRole != "beam" && baseRole != "brace" && baseRole != "polybeam")
                return baseRole;
            // The rod test comes before the flat test, so a small round bar is never read as a
            // plate.
            if (IsRod(p))
                return Rod;

            // A flat section that is not concrete or timber: wide enough, it is a sheet;
            // otherwise it is a plate.
            if (!IsConcreteOrTimber(p.MaterialType))
                if (FlatSection(p) is (double wide, double narrow) && wide >= FlatRatio * narrow)
                    return wide >= CladdingMinWidth ? Cladding : "plate";

            // A steel member shaped or named like a deck is cladding too.
            if (!IsDeck(p))
                return baseRole;
            return Cladding;
        }

        /// <summary>True when a steel beam is a metal deck — by its wide, shallow section, its
        /// profile, or a deck word in its name or class that no support word contradicts.</summary>
        public static bool IsDeck(LearnPart p)
        {
            // Decks are only steel Beam or PolyBeam parts; a ContourPlate or a concrete or timber
            // part is never a deck by this test.
            if (IsConcreteOrTimber(p.MaterialType) || !(p.Kind == "Beam" || p.Kind == "PolyBeam"))
                return false;

            // Both sides must be known and positive; a missing height or width skips the shape
            // test and falls through to the name tests.
            if (p.Height > 0 && p.Width > 0)
            {
                var wide = Math.Max(p.Height.Value, p.Width.Value);
                var deep = Math.Min(p.Height.Value, p.Width.Value);
                // Example: 600 wide and 80 deep passes, since 80 <= 0.15 * 600 = 90; 600 by 100
                // does not.
                if (wide >= CladdingMinWidth && deep <= DeckMaxDepthRatio * wide)
                    return true;
            }

            // A part deeper than 250 is no deck even when its profile or name says deck; only the
            // shape test above can still accept it.
            if (p.Height > DeckMaxRibDepth)
                return false;

            var name = p.Name ?? string.Empty;
            var cls = p.Class ?? string.Empty;
            // The profile decides on its own, with no check for a support word, unlike the name
            // and class below.
            if (DeckProfile.IsMatch(DesignRules.Squash(p.Profile)) || DeckWord.IsMatch(p.Profile ?? string.Empty))
                return true;
            // A deck word in the name or class counts only when neither also holds a support word,
            // so "DECK BEAM" stays a beam.
            return (DeckWord.IsMatch(name) || DeckWord.IsMatch(cls))
                && !SupportWord.IsMatch(name) && !SupportWord.IsMatch(cls);
        }

        /// <summary>True when the part's role is cladding or plate.</summary>
        public static bool IsSheetOrFlat(LearnPart p)
        {
            var role = RoleOf(p);
            return role == Cladding || role == "plate";
        }

        /// <summary>A role's position in <see cref="RankedRoles"/>; unknown roles rank last.</summary>
        public static int Rank(string role)
        {
            // Roles missing from RankedRoles, "plate" among them, all share the rank
            // RankedRoles.Length and so sort after "other".
            var index = Array.IndexOf(RankedRoles, role);
            return index >= 0 ? index : RankedRoles.Length;
        }

        /// <summary>A count of parts of a role, in words.</summary>
        public static string Plural(string role, int count)
        {
            if (role == Cladding)
                return count == 1 ? "cladding member" : "cladding members";
            return DesignRules.Plural(role, count);
        }

        /// <summary>True when a steel part is a rod: thin enough, and a round bar by profile type,
        /// profile name, anchor word, or a rod word in its name.</summary>
        public static bool IsRod(LearnPart p)
        {
            if (IsConcreteOrTimber(p.MaterialType))
                return false;

            // A missing height or width counts as 0, so a part with no size at all passes this
            // gate.
            var size = Math.Max(p.Height.GetValueOrDefault(), p.Width.GetValueOrDefault());
            if (size > MaxRodDiameter)
                return false;
            // An RU profile type counts as a rod once the size gate is passed, whatever its
            // profile name.
            if (string.Equals(p.ProfileType?.Trim(), "RU", StringComparison.OrdinalIgnoreCase))
                return true;

            // A round-bar profile name gives the answer on its own, so an anchor word or rod name
            // is not consulted when the name is read.
            var diameter = RoundBarDiameter(p.Profile);
            if (diameter.HasValue)
                return diameter.Value <= MaxRodDiameter;
            if (AnchorWord.IsMatch(p.Profile ?? string.Empty))
                return true;
            // A rod word in the name counts only when the part has some size; with no height or
            // width it is not taken as a rod.
            return size > 0 && RodWord.IsMatch(p.Name ?? string.Empty);
        }

        /// <summary>True when a rod standing as a column is an anchor rod — named so, or short
        /// enough.</summary>
        public static bool IsAnchorRod(LearnPart p)
        {
            // Only a Beam whose base role is column can be an anchor rod; Refine is not applied
            // here.
            if (p.Kind != "Beam" || !IsRod(p) || DesignRules.RoleOf(p) != "column")
                return false;
            if (AnchorWord.IsMatch(p.Name ?? string.Empty) || AnchorWord.IsMatch(p.Class ?? string.Empty))
                return true;

            // When the part holds no length the length is worked out from the part itself; a
            // result of 0 or less is never an anchor rod.
            var length = p.Length > 0 ? p.Length : DesignProfileBuilder.LengthOf(p);
            // Example: a 1200 long rod column is an anchor rod; one 1600 long needs an anchor word
            // in its name or class.
            return length > 0 && length <= AnchorRodMaxLength;
        }

        /// <summary>The diameter a round-bar profile name states, or null when it is no
        /// round-bar name. A "a/b" size is read as the quotient.</summary>
        public static double? RoundBarDiameter(string profile)
        {
            var match = RoundBarName.Match((profile ?? string.Empty).Trim());
            if (!match.Success)
                return null;

            // A comma is read as a decimal point, so "D12,5" gives 12.5.
            var text = match.Groups[1].Value.Replace(',', '.');
            var slash = text.IndexOf('/');
            if (slash > 0)
            {
                // Example: "D 1/2" gives 0.5; a zero or non-numeric denominator gives null rather
                // than dividing.
                if (!double.TryParse(text.Substring(0, slash), NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
                    || !double.TryParse(text.Substring(slash + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator)
                    || !(denominator > 0))
                    return null;
                return numerator / denominator;
            }

            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var diameter)
                ? diameter
                : (double?)null;
        }

        /// <summary>True when the material, or the name or class without a support word,
        /// says cladding.</summary>
        public static bool SaysCladding(LearnPart p)
        {
            // A cladding word in the material counts even next to a support word; only the name
            // and class are checked against support words.
            if (CladdingWord.IsMatch(p.Material ?? string.Empty))
                return true;

            var name = p.Name ?? string.Empty;
            var cls = p.Class ?? string.Empty;
            return (CladdingWord.IsMatch(name) || CladdingWord.IsMatch(cls))
                && !SupportWord.IsMatch(name) && !SupportWord.IsMatch(cls);
        }

        /// <summary>The wide and narrow sides of a bare-rectangle profile — from the part's
        /// measured height and width when it has them, else from the profile's numbers.</summary>
        public static (double, double)? FlatSection(LearnPart p)
        {
            // Only a bare "AxB" profile counts; "PL200x10" or any other prefix gives null.
            var match = BareRectangle.Match(DesignRules.Squash(p.Profile));
            if (!match.Success)
                return null;

            double first, second;
            // Measured height and width take priority over the profile's numbers; the profile only
            // matters then for its bare-rectangle form.
            if (p.Height > 0 && p.Width > 0)
            {
                first = p.Height.Value;
                second = p.Width.Value;
            }
            else if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out first)
                || !double.TryParse(match.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out second))
            {
                return null;
            }

            // A zero side gives null, so no flat ratio is ever worked out against zero.
            if (first <= 0 || second <= 0)
                return null;
            // Example: "10x200" gives (200, 10), so the order the sides are written in does not
            // matter.
            return (Math.Max(first, second), Math.Min(first, second));
        }

        internal static bool IsConcreteOrTimber(string materialType)
        {
            var type = (materialType ?? string.Empty).Trim().ToUpperInvariant();
            // Matching is case- and space-insensitive; null or empty material counts as steel for
            // every test in this class.
            return type == "CONCRETE" || type == "TIMBER" || type == "WOOD";
        }

        /// <summary>Rank order of roles, used by <see cref="Rank"/>.</summary>
        public static readonly string[] RankedRoles =
            { "column", "beam", "brace", "polybeam", "panel", "footing", "slab", "rod", "cladding", "other" };

        /// <summary>The closed set of roles a learned part can have — named once, next
        /// to the rest, instead of repeated as literals across the codebase.</summary>
        public static readonly string[] AllRoles = DesignRules.MemberRoles.Concat(new[] { "plate", Rod, Cladding }).Distinct().ToArray();

        /// <summary><c>"Ø20"</c>, <c>"D 25"</c>, <c>"RD20"</c>, <c>"ROUND 25"</c> — a round bar
        /// named by its diameter.</summary>
        private static readonly Regex RoundBarName = new Regex(
            @"^(?:D|RD|ROD|ROUND|RND|RB|Ø|⌀|FI|PHI)\s*(\d+(?:[.,]\d+)?(?:/\d+)?)\s*(?:MM)?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Rod / tie rod / sag rod vocabulary in a part's name.
        /// </summary>
        /// <remarks>
        /// "STR" is deliberately ABSENT: "STRUT" contains it.
        /// </remarks>
        private static readonly Regex RodWord = new Regex(
            @"(?:\bTIE\s*-?\s*ROD|\bSAG\s*-?\s*ROD|\bROD\b|\bRODS\b|TIEROD|SAGROD)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Roof/wall sheet vocabulary — "cladding", "sheeting", "sandwich panel",
        /// "trapezoidal", "corrugated".</summary>
        private static readonly Regex CladdingWord = new Regex(
            @"(?:CLAD|SHEETING|SANDWICH|TRAPEZ|CORRUGAT|(?:ROOF|WALL|PROFILED)\s*-?\s*SHEET)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The WORD for a structural member — rail, support, purlin, girt, bracket.
        /// A name or class that says one of these is not a sheet or a deck.</summary>
        private static readonly Regex SupportWord = new Regex(
            @"(?:RAIL|SUPPORT|PURLIN|GIRT|BRACKET|CLEAT|POST|FRAME|BEAM|COLUMN|GIRDER|JOIST|STRINGER|TRUSS|CHORD)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A rectangular PROFILE — two bare sides, nothing before or after them:
        /// "200x10", "200*10".</summary>
        private static readonly Regex BareRectangle = new Regex(
            @"^(\d+(?:[.,]\d+)?)\s*[*xX]\s*(\d+(?:[.,]\d+)?)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Metal deck vocabulary — "deck" and deck trade names.</summary>
        private static readonly Regex DeckWord = new Regex(
            @"(?:DECK|COMFLOR|HOLORIB|COFRAPLUS|BONDEK|HI\s*-?\s*BOND)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A deck's profile name — "SMD 131", "TR42/135".</summary>
        private static readonly Regex DeckProfile = new Regex(
            @"^(?:SMD\s*[_\-\s]?\s*\d|TR\s*\d{2,3}\s*/\s*\d{2,4}\b)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>An anchor/holding-down bolt: "ANCHOR", "ANKER", "HOLD-DOWN", "FOUNDATION BOLT".</summary>
        private static readonly Regex AnchorWord = new Regex(
            @"ANCHOR|ANKER|ANKRA|HOLD\s*-?\s*DOWN|FOUNDATION\s*BOLT",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// A profile's IDENTITY — which section names are the same section in another
    /// notation, and how far apart two sections are.
    /// </summary>
    public sealed class SectionShape
    {
        public const string ShapeI = "I-section";
        public const string ShapeChannel = "channel";
        public const string ShapeLippedC = "lipped C";
        public const string ShapeZ = "Z";
        public const string ShapeAngle = "angle";
        public const string ShapeRhs = "RHS";
        public const string ShapeChs = "CHS";
        public const string ShapeRoundBar = "round bar";
        public const string ShapeFlat = "flat";

        public string Shape { get; private set; } = string.Empty;
        public string Series { get; private set; } = string.Empty;
        public string Variant { get; private set; } = string.Empty;
        public double[] Dims { get; private set; } = Array.Empty<double>();
        public string Name { get; private set; } = string.Empty;
        public string FallbackFamily { get; private set; } = string.Empty;
        public bool Known => Shape.Length > 0;
        public string Family => Known ? Shape : FallbackFamily;

        private static readonly Regex Numbers = new Regex(@"\d+(?:[.,]\d+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // prefix => (shape, series).
        private static readonly Dictionary<string, (string Shape, string Series)> Prefixes =
            new Dictionary<string, (string Shape, string Series)>(StringComparer.Ordinal)
            {
                ["IPE"] = (ShapeI, "IPE"), ["IPEA"] = (ShapeI, "IPEA"), ["IPEAA"] = (ShapeI, "IPEAA"),
                ["IPEO"] = (ShapeI, "IPEO"), ["IPEV"] = (ShapeI, "IPEV"),
                ["IPN"] = (ShapeI, "IPN"), ["INP"] = (ShapeI, "IPN"), ["I"] = (ShapeI, "IPN"),
                ["HEA"] = (ShapeI, "HEA"), ["HEB"] = (ShapeI, "HEB"), ["HEM"] = (ShapeI, "HEM"),
                ["HEAA"] = (ShapeI, "HEAA"),
                ["HE"] = (ShapeI, "HE"), ["HD"] = (ShapeI, "HD"), ["HL"] = (ShapeI, "HL"),
                ["HP"] = (ShapeI, "HP"), ["UB"] = (ShapeI, "UB"), ["UC"] = (ShapeI, "UC"),
                ["UBP"] = (ShapeI, "UBP"), ["W"] = (ShapeI, "W"), ["WF"] = (ShapeI, "W"),
                ["HI"] = (ShapeI, "HI"), ["WI"] = (ShapeI, "HI"), ["IW"] = (ShapeI, "HI"),
                ["UNP"] = (ShapeChannel, "UPN"), ["UPN"] = (ShapeChannel, "UPN"), ["U"] = (ShapeChannel, "UPN"),
                ["UPE"] = (ShapeChannel, "UPE"), ["UAP"] = (ShapeChannel, "UAP"), ["PFC"] = (ShapeChannel, "PFC"),
                ["MC"] = (ShapeChannel, "MC"),
                ["CC"] = (ShapeLippedC, ""), ["CFC"] = (ShapeLippedC, ""), ["SIGMA"] = (ShapeLippedC, "SIGMA"),
                ["Z"] = (ShapeZ, ""), ["ZZ"] = (ShapeZ, ""), ["CFZ"] = (ShapeZ, ""),
                ["L"] = (ShapeAngle, ""), ["RSA"] = (ShapeAngle, ""), ["EA"] = (ShapeAngle, ""),
                ["UA"] = (ShapeAngle, ""),
                ["RHS"] = (ShapeRhs, ""), ["SHS"] = (ShapeRhs, ""), ["P"] = (ShapeRhs, ""),
                ["QRO"] = (ShapeRhs, ""), ["RRO"] = (ShapeRhs, ""), ["MSH"] = (ShapeRhs, ""),
                ["RRW"] = (ShapeRhs, "HF"), ["VKR"] = (ShapeRhs, "HF"), ["HFRHS"] = (ShapeRhs, "HF"), ["HFSHS"] = (ShapeRhs, "HF"),
                ["RRK"] = (ShapeRhs, "CF"), ["KKR"] = (ShapeRhs, "CF"), ["CFRHS"] = (ShapeRhs, "CF"), ["CFSHS"] = (ShapeRhs, "CF"),
                ["CHS"] = (ShapeChs, ""), ["PD"] = (ShapeChs, ""), ["ROR"] = (ShapeChs, ""), ["PIPE"] = (ShapeChs, ""), ["TUBE"] = (ShapeChs, ""),
                ["HFCHS"] = (ShapeChs, "HF"), ["CFCHS"] = (ShapeChs, "CF"),
                ["D"] = (ShapeRoundBar, ""), ["ROD"] = (ShapeRoundBar, ""), ["RD"] = (ShapeRoundBar, ""),
                ["ROUND"] = (ShapeRoundBar, ""), ["RND"] = (ShapeRoundBar, ""), ["RB"] = (ShapeRoundBar, ""),
                ["Ø"] = (ShapeRoundBar, ""), ["DIA"] = (ShapeRoundBar, ""),
                ["PL"] = (ShapeFlat, ""), ["PLT"] = (ShapeFlat, ""), ["FL"] = (ShapeFlat, ""),
                ["FLT"] = (ShapeFlat, ""), ["FLAT"] = (ShapeFlat, ""), ["BL"] = (ShapeFlat, ""),
                ["BPL"] = (ShapeFlat, ""), ["PLATE"] = (ShapeFlat, ""),
            };

        public static SectionShape Parse(string profile)
        {
            var p = (profile ?? string.Empty).Trim();
            // FallbackFamily is always set, so Family still has a value when the name does not
            // parse.
            var shape = new SectionShape { Name = p, FallbackFamily = DesignRules.ParseProfile(p).Family };
            // Spaces are removed before splitting, so "HE 200 A" and "HE200A" parse the same.
            var upper = p.ToUpperInvariant().Replace(" ", string.Empty);

            var boundary = -1;
            for (var i = 0; i < upper.Length; i++)
                if (char.IsDigit(upper[i])) { boundary = i; break; }
            // A name with no digit, or one that starts with a digit, has no prefix and stays
            // unknown.
            if (boundary <= 0)
                return shape;

            // Separators between prefix and size are trimmed, so "RHS-100X50X5" looks up "RHS".
            var prefix = upper.Substring(0, boundary).TrimEnd('-', '_', '.');
            var numeric = upper.Substring(boundary);

            var suffix = string.Empty;
            var i2 = numeric.Length;
            while (i2 > 0 && char.IsLetter(numeric[i2 - 1])) i2--;
            // Trailing letters are a suffix only when they follow a digit, so a name ending only
            // in letters keeps them in the numeric part and is rejected below.
            if (i2 < numeric.Length && i2 > 0 && char.IsDigit(numeric[i2 - 1]))
            {
                suffix = numeric.Substring(i2);
                numeric = numeric.Substring(0, i2);
            }

            // Zero sizes are dropped, so "L0X5" keeps only 5.
            var dims = Numbers.Matches(numeric).Cast<Match>()
                .Select(m => double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN)
                .Where(v => !double.IsNaN(v) && v > 0)
                .ToList();
            if (dims.Count == 0)
                return shape;

            // Anything besides separators means the name wasn't pure dimensions → unknown shape.
            if (Numbers.Replace(numeric, string.Empty).Any(c => c != '*' && c != '-' && c != '/' && c != 'X' && c != '_'))
                return shape;

            // Prefix matching is exact and ordinal on the upper-cased prefix, so every alias must
            // be listed in Prefixes in capitals.
            if (!Prefixes.TryGetValue(prefix, out var hit))
            {
                // A bare "C" is the only prefix not in Prefixes that still gets a shape; any other
                // unlisted prefix stays unknown.
                if (prefix != "C") return shape;
                // A C whose last number is small and first number large is a lipped C;
                // everything else is an unlipped channel.
                hit = dims.Count >= 2 && dims[dims.Count - 1] <= 8 && dims[0] >= 50
                    ? (ShapeLippedC, string.Empty)
                    : (ShapeChannel, "C");
            }
            var (shapeName, series) = hit;

            // HE and IPE take a letter suffix as part of the series (HE200A, IPE300O).
            if (shapeName == ShapeI && suffix.Length > 0)
            {
                // The suffix joins the series, so "HE200A" and "HEA200" both end up as series HEA
                // with the same dims and count as equivalent.
                if (series == "HE" && (suffix == "A" || suffix == "B" || suffix == "M" || suffix == "AA"))
                    series = "HE" + suffix;
                else if (series == "IPE" && (suffix == "A" || suffix == "AA" || suffix == "O" || suffix == "V"))
                    series = "IPE" + suffix;
                else
                    return shape; // unknown suffix — don't mislead
            }
            else if (suffix.Length > 0)
            {
                return shape; // suffix on a non-I shape we don't recognise as a family
            }

            // Normalised dims: bigger side first so "90X60" matches "60X90"; thickness last.
            switch (shapeName)
            {
                case ShapeAngle:
                    {
                        var a = dims[0];
                        // With two numbers the angle is taken as equal legs: "L50X5" gives 50, 50,
                        // 5, the same as "L50X50X5".
                        var b = dims.Count >= 3 ? dims[1] : a;
                        var t = dims.Count >= 3 ? dims[2] : (dims.Count == 2 ? dims[1] : 0);
                        // A lone number has no thickness, so "L50" stays unknown.
                        if (t <= 0)
                            return shape;
                        // Legs go larger first, so "L60X90X6" and "L90X60X6" give the same dims.
                        shape.Dims = new[] { Math.Max(a, b), Math.Min(a, b), t };
                        // The 0.01 tolerance matches the one Equivalent uses for dims.
                        shape.Variant = Math.Abs(a - b) < 0.01 ? "equal" : "unequal";
                        break;
                    }
                case ShapeRhs:
                    {
                        var h = dims[0];
                        var b = dims.Count >= 3 ? dims[1] : h;
                        // As with angles, two numbers read as a square hollow section: "SHS100X5"
                        // gives 100, 100, 5.
                        var t = dims.Count >= 3 ? dims[2] : (dims.Count == 2 ? dims[1] : 0);
                        if (t <= 0)
                            return shape;
                        shape.Dims = new[] { Math.Max(h, b), Math.Min(h, b), t };
                        break;
                    }
                case ShapeChs:
                    // At most two numbers, diameter and wall, are kept; any more are dropped from
                    // comparison.
                    shape.Dims = dims.Take(2).ToArray();
                    break;
                case ShapeRoundBar:
                    shape.Dims = new[] { dims[0] };
                    break;
                case ShapeFlat:
                    // Flats are sorted smallest first, unlike angles and RHS, so "PL10X200" and
                    // "PL200X10" both give 10, 200.
                    shape.Dims = dims.Take(2).OrderBy(v => v).ToArray();
                    break;
                default:
                    // I-sections, channels, lipped C and Z keep every number in the order written,
                    // so comparing them depends on the order.
                    shape.Dims = dims.ToArray();
                    break;
            }

            shape.Shape = shapeName;
            shape.Series = series;
            return shape;
        }

        public static bool Same(string a, string b)
        {
            // The existing profile comparison comes first; the shape grammar only adds matches, it
            // never rejects a pair that test already accepts.
            if (DesignRules.SameProfile(a, b))
                return true;
            var (x, y) = (Parse(a), Parse(b));
            return x.Known && y.Known && Equivalent(x, y);
        }

        /// <summary>True when both names parse to the SAME structural shape and the same catalog series.</summary>
        internal static bool Equivalent(SectionShape x, SectionShape y)
        {
            // Series must match exactly, so an IPE and a UB of the same size are not equivalent
            // even with equal dims.
            if (x.Shape != y.Shape || !string.Equals(x.Series, y.Series, StringComparison.Ordinal) || x.Dims.Length != y.Dims.Length)
                return false;
            return x.Dims.Zip(y.Dims, (u, v) => Math.Abs(u - v) < 0.01).All(ok => ok);
        }

        /// <summary>
        /// How far apart two names are — equivalent sections <c>0</c>, same shape a small distance
        /// weighted by series, variant and dimensions, different shapes <c>≥ 10</c>.
        /// Null when either side has no grammar.
        /// </summary>
        public static double? Distance(string a, string b)
        {
            var (x, y) = (Parse(a), Parse(b));
            if (!x.Known || !y.Known)
                return null;
            if (Equivalent(x, y))
                return 0;
            // A change of shape costs at least 10, always more than any same-shape pair can cost
            // unless its dims are far apart.
            if (x.Shape != y.Shape)
                return 10 + DimDistance(x.Dims, y.Dims);
            var series = string.Equals(x.Series, y.Series, StringComparison.Ordinal) ? 0 : 2;
            var variant = string.Equals(x.Variant, y.Variant, StringComparison.Ordinal) ? 0 : 0.5;
            // The extra 0.01 keeps a non-equivalent pair of the same shape above 0, which only
            // equivalent sections get.
            return series + variant + DimDistance(x.Dims, y.Dims) + 0.01;
        }

        /// <summary>Log-ratio distance between two dimension lists — positional, the first dimension weighted.</summary>
        private static double DimDistance(double[] a, double[] b)
        {
            // Only the shared leading dims are compared; a length mismatch adds a flat 0.5.
            var n = Math.Min(a.Length, b.Length);
            if (n == 0)
                return 1;
            var d = 0.0;
            for (var i = 0; i < n; i++)
                d += (i == 0 ? 1.0 : 0.5) * Math.Abs(Math.Log(a[i] / b[i]));
            return d + (a.Length == b.Length ? 0 : 0.5);
        }

        /// <summary>
        /// The nearest candidate to a profile within the same family (distance below 10);
        /// ties keep catalog order. Null when none is close enough.
        /// </summary>
        public static string? NearestInFamily(string profile, IEnumerable<string> candidates)
        {
            string? best = null;
            var bestDistance = double.MaxValue;
            foreach (var candidate in candidates)
            {
                var d = DesignRules.ProfileDistance(profile, candidate);
                // The cutoff of 10 keeps candidates of a different shape out, and strict "<" keeps
                // the first of equal-distance candidates.
                if (d < 10 && d < bestDistance)
                    (best, bestDistance) = (candidate, d);
            }

            return best;
        }

        public static string FamilyOf(string profile)
        {
            var shape = Parse(profile);
            // When neither parse nor fallback yields a family, the squashed upper-cased name
            // stands in, so each unparsed name forms its own family.
            return shape.Family.Length > 0
                ? shape.Family
                : DesignRules.Squash(profile).ToUpperInvariant();
        }
    }
}
