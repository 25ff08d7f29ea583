/*
 * Turns a free-text profile request into a structured query, then ranks catalog profiles and
 * builds parametric names against that query. ParseQuery reads the sizes, a series prefix, name
 * words and a section family from the text. Prepare gives each catalog row a prefix key, numbers
 * and family in the same terms. Rank scores every prepared row by family, name fit and size
 * distance, optionally against measured dimensions, and gives it one of the MatchOrder labels.
 * PrefixesFor and Candidates build names to validate for the same query, and the Message overloads
 * turn the ranked hits and the names the caller found valid into one reply; the static tables are
 * only read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    public static class ProfileSearch
    {
        /// <summary>
        /// ParseQuery also uses several family keys as words. Has(Channel), Has(Angle), Has(Plate),
        /// Has(Chs), Has(Rhs) and Has(SolidRectangle) test the request for these exact strings, so
        /// changing a value here changes both the key and the word that selects it.
        /// </summary>
        public const string ISection = "i-section";
        public const string Channel = "channel";
        public const string LippedChannel = "lipped-channel";
        public const string ColdFormedChannel = "cf-channel";
        public const string Angle = "angle";
        public const string RoundBar = "round-bar";
        public const string Chs = "chs";
        public const string Rhs = "rhs";
        public const string Plate = "plate";
        public const string TSection = "t-section";
        public const string ZSection = "z-section";
        public const string ColdFormedOther = "cf-other";
        public const string SolidRectangle = "rectangle";

        /// <summary>
        /// Each family key with the words FamilyWords prints for it. ParseFamily accepts any key
        /// here case-insensitively, trying them in this order before it falls back to prefixes.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> Families =
            new[]
            {
                new KeyValuePair<string, string>(ISection, "I or H section (IPE, HEA, HEB, HEM, UB, UC, W)"),
                new KeyValuePair<string, string>(Channel, "hot-rolled channel (UPN/UNP, UPE, PFC, U, C)"),
                new KeyValuePair<string, string>(LippedChannel, "lipped channel (cold-formed C with lips)"),
                new KeyValuePair<string, string>(ColdFormedChannel, "cold-formed plain channel (no lips)"),
                new KeyValuePair<string, string>(Angle, "angle (L)"),
                new KeyValuePair<string, string>(RoundBar, "solid round bar (D)"),
                new KeyValuePair<string, string>(Chs, "circular hollow section (CHS, pipe)"),
                new KeyValuePair<string, string>(Rhs, "rectangular or square hollow section (RHS, SHS)"),
                new KeyValuePair<string, string>(Plate, "plate or flat bar (PL, FL)"),
                new KeyValuePair<string, string>(TSection, "T section"),
                new KeyValuePair<string, string>(ZSection, "Z section (cold-formed Z, zed)"),
                new KeyValuePair<string, string>(ColdFormedOther, "other cold-formed section (sigma, hat, omega)"),
                new KeyValuePair<string, string>(SolidRectangle, "solid rectangle or timber section (no prefix, h*b)"),
            };

        /// <summary>
        /// Maps an uppercase series prefix to its family, compared ordinally. ParseQuery takes only
        /// the first such token as the prefix, IsKnownPrefix and FamilyOfPrefix read it, and
        /// catalog names reach it through PrefixKey in Prepare. A plain C maps to the hot-rolled
        /// channel here; FamilyOfPrefix moves it to the lipped channel when four sizes are given.
        /// </summary>
        private static readonly Dictionary<string, string> PrefixFamily =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["IPE"] = ISection, ["IPN"] = ISection, ["IPEA"] = ISection, ["IPEO"] = ISection,
                ["HEA"] = ISection, ["HEB"] = ISection, ["HEM"] = ISection, ["HEAA"] = ISection,
                ["HE"] = ISection, ["HD"] = ISection, ["HP"] = ISection, ["HL"] = ISection,
                ["UB"] = ISection, ["UC"] = ISection, ["W"] = ISection, ["HI"] = ISection,
                ["UPN"] = Channel, ["UNP"] = Channel, ["UPE"] = Channel, ["PFC"] = Channel,
                ["U"] = Channel, ["UAP"] = Channel, ["MC"] = Channel, ["C"] = Channel,
                ["CC"] = LippedChannel, ["CW"] = LippedChannel, ["CU"] = LippedChannel,
                ["L"] = Angle, ["RSA"] = Angle,
                ["D"] = RoundBar, ["RD"] = RoundBar, ["ROD"] = RoundBar, ["ROUND"] = RoundBar,
                ["CHS"] = Chs, ["PD"] = Chs,
                ["RHS"] = Rhs, ["SHS"] = Rhs, ["HSQ"] = Rhs, ["P"] = Rhs, ["HSS"] = Rhs,
                ["PL"] = Plate, ["FL"] = Plate, ["BPL"] = Plate, ["FPL"] = Plate,
                ["T"] = TSection, ["WT"] = TSection,
                ["Z"] = ZSection, ["ZZ"] = ZSection,
            };

        /// <summary>
        /// Spellings of one series folded to a single key by SeriesKey. A query for SHS 100x5 and a
        /// catalog entry prefixed RHS therefore count as the same series in Rank and PrefixesFor. A
        /// prefix absent from this table is its own series.
        /// </summary>
        private static readonly Dictionary<string, string> Synonym =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["UNP"] = "UPN", ["SHS"] = "RHS", ["HSQ"] = "RHS", ["RD"] = "D", ["ROD"] = "D",
                ["ROUND"] = "D", ["PD"] = "CHS", ["FL"] = "PL",
            };

        // Words a request uses to describe the section rather than to name it. Anything else
        // typed by the user ("BLC", "TR2", "GL24h") is assumed to be part of a name.
        private static readonly HashSet<string> Filler = new HashSet<string>(
            new[]
            {
                "x", "by", "mm", "of", "a", "an", "the", "and", "with", "steel", "profile", "profiles",
                "section", "sections", "size", "sizes", "beam", "beams", "member", "for", "in",
                "thick", "thickness", "wide", "width", "high", "height", "deep", "depth", "leg",
                "legs", "wall", "lip", "lips", "lipped", "cold", "formed", "rolled", "coldformed",
                "cf", "hot", "light", "gauge", "gage", "channel", "channels", "purlin", "purlins",
                "round", "bar", "bars", "solid", "rod", "dia", "diameter", "tube", "tubes", "pipe",
                "pipes", "hollow", "circular", "square", "rectangular", "box", "flat", "plate",
                "plates", "angle", "angles", "equal", "unequal", "tee", "zed", "sigma", "hat",
                "omega", "universal", "column", "columns", "wide", "flange", "parallel", "i", "h",
                "please", "find", "me", "or", "is", "what", "named", "name", "catalog", "catalogue",
                "sheet", "metal", "galvanized", "galvanised", "eq", "uneq", "post", "posts",
                "joist", "joists", "rafter", "rafters", "stud", "studs", "lintel", "lintels",
                "girder", "girders", "brace", "bracing", "members", "rectangle", "rectangles",
                "rect", "block", "blocks", "timber", "timbers", "wood", "wooden", "glulam", "glt",
                "sawn", "lumber", "softwood", "hardwood", "lvl", "kvh", "bsh", "plank", "planks",
                "batten", "battens", "aluminium", "aluminum", "extrusion", "extruded", "user",
                "defined", "library", "custom"
            },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Words that mark a request as timber. A hit sets the query's material to timber and lets
        /// TimberClass strip a strength class such as C24 before sizes are read. Each word is also
        /// in Filler, so none of them becomes a name word.
        /// </summary>
        private static readonly string[] TimberWords =
            { "timber", "timbers", "wood", "wooden", "glulam", "glt", "sawn", "lumber", "softwood",
              "hardwood", "lvl", "kvh", "bsh", "plank", "planks", "batten", "battens" };

        // A glulam grade is wood however the user wrote it: "GL28c 90x180" is a 90x180 glulam beam.
        private static readonly Regex GlulamGrade = new Regex(
            @"\bGL\s?\d{2}\s?[hck]\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The strength classes themselves, written without glulam's GL in front: "C24" is a strength class,
        // not a size.
        private static readonly Regex TimberClass = new Regex(
            @"\b[CD](14|16|18|20|22|24|27|30|35|40|45|50|60|70)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Tekla names its glulam sections "GL28h_120_240", a grade with no space in it, so the letter runs
        // of the name itself have to be read for it.
        private static readonly HashSet<string> TimberNameRuns = new HashSet<string>(
            new[] { "GL", "GLT", "KVH", "BSH", "LVL", "CLT", "KERTO" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Substrings that mark a catalog name as timber in LooksTimber. Unlike TimberNameRuns,
        /// they match anywhere in the uppercased name, not only as a whole letter run.
        /// </summary>
        private static readonly string[] TimberNameParts =
            { "TIMBER", "GLULAM", "WOOD", "HOLZ", "HOUT", "LUMBER", "SAWN" };

        /// <summary>
        /// Splits a request into letter runs and numbers with an optional dot decimal; every other
        /// character separates tokens. "200x100" gives 200, x and 100, and the x is later dropped
        /// as filler. A minus sign never becomes part of a number.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(
            @"[A-Za-z]+|[0-9]+(?:\.[0-9]+)?", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches uppercase letter runs and is applied only to names that are already uppercased.
        /// NameScore matches short words against whole runs, and LooksTimber checks runs against
        /// TimberNameRuns, so "GL28H_120_240" yields GL and H.
        /// </summary>
        private static readonly Regex LetterRun = new Regex(
            "[A-Z]+", RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a name that begins with a C, D or T strength class followed by a separator and a
        /// digit, as in "C24_45_95". Prepare and LooksTimber take such a name as a solid timber
        /// section. The separator is required, so "C24" on its own does not match.
        /// </summary>
        private static readonly Regex TimberClassName = new Regex(
            @"^\s*[CDT](14|16|18|20|22|24|27|30|35|40|45|50|60|70)[_\s-]+\d",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the grade at the start of a name into group n: GL with two digits and an optional
        /// h, c or k, or C, D or T with one or two digits. The negative lookahead rejects a longer
        /// number, so "C100" fails while "C24_45_95" yields 24. StartsWithGrade then checks the
        /// range.
        /// </summary>
        private static readonly Regex LeadingGrade = new Regex(
            @"^\s*(?:GL\s?(?<n>\d{2})\s?[HCK]?|[CDT](?<n>\d{1,2}))(?![0-9.])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Within one match score, the report order is most trustworthy first.
        private static readonly string[] MatchOrder =
            { "exact", "given sizes match", "same family, other series",
              "same series, nearest size", "same family, nearest size", "same series",
              "same family", "nearest size", "name only", "other family" };

        // Prefixes that name a shape rather than a catalogue series: they exist in more than one library.
        private static readonly HashSet<string> GenericPrefixes = new HashSet<string>(
            new[] { "SHS", "RHS", "HSQ", "HSS", "P", "CHS", "PD", "L", "RSA", "D", "RD", "ROD", "ROUND",
                    "PL", "FL", "FPL", "BPL" },
            StringComparer.Ordinal);

        // The plain prefixes of a family, most common first.
        private static readonly Dictionary<string, string[]> CanonicalPrefixes =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                [RoundBar] = new[] { "D", "RD", "ROD", "ROUND" },
                [Rhs] = new[] { "SHS", "RHS", "P" },
                [Chs] = new[] { "CHS", "PD" },
                [LippedChannel] = new[] { "C", "BLC", "CC" },
                [ColdFormedChannel] = new[] { "C", "U" },
                [Angle] = new[] { "L" },
                [Plate] = new[] { "PL", "FL", "FPL" },
                [ZSection] = new[] { "Z", "ZZ" },
            };

        /// <summary>
        /// Pairs a singular phrase with its plural by appending s, for the shape phrases ShapeWords
        /// builds, such as "100 x 100 x 5 equal angle".
        /// </summary>
        internal static (string One, string Many) WithPlural(string one) => (one, one + "s");

        /// <summary>
        /// Parses in fixed steps: normalise symbols and decimal commas, detect timber and
        /// aluminium, strip grades that are not sizes, and split the text into numbers, one series
        /// prefix and leftover words. It then infers the family from shape words and the prefix,
        /// applies any override and builds the name words. Numbers keep their typed order. For "HE
        /// 200 B", HE becomes the prefix and 200 a number, and B turns the prefix into HEB. No
        /// shape word is present, so the family ISection comes from FamilyOfPrefix.
        /// </summary>
        public static ProfileQuery ParseQuery(string text, string familyOverride = null)
        {
            // Has reads this space-padded, lowercase, letters-only copy of the request. It is only
            // called after the second assignment, once grades have been stripped.
            string lower = null;
            string family = null;
            // Assigned only near the end, after the prefix and family are settled; AddWord must
            // not run before then.
            List<string> nameWords = null;

            // Matches whole words or word sequences only, because lower has single spaces between
            // letter runs and a space at each end. Has("cf") does not fire on "cfa", and Has("cold
            // formed") fires on "cold-formed" because the hyphen became a space.
            bool Has(string phrase) => lower.Contains(" " + phrase + " ");

            // Keeps upper-cased words of two or more letters, once each, in first-seen order. A
            // single letter such as a stray B never becomes a name word.
            void AddWord(string word)
            {
                string upperWord = word.ToUpperInvariant();
                if (upperWord.Length >= 2 && !nameWords.Contains(upperWord)) nameWords.Add(upperWord);
            }

            // A null request is read as empty, which gives no numbers, prefix or words, and no
            // family unless familyOverride names one.
            string answer = text ?? string.Empty;
            // The multiplication sign becomes x and the diameter signs become the word dia, so
            // "Ø20" is later read as a round bar of 20.
            string source = answer.Replace('×', 'x')
                .Replace("Ø", " dia ").Replace("ø", " dia ").Replace("⌀", " dia ");
            // A decimal comma between two digits ("8,5") is a decimal point; a thousands group ("1,500") is not.
            source = Regex.Replace(source, @"(?<=\d),(?=\d(?!\d))", ".");
            // Keeps letters only, so digits and punctuation turn into spaces: "HEA200" becomes "
            // hea " and "GL24h" becomes " gl h ".
            lower = " " + Regex.Replace(source.ToLowerInvariant(), "[^a-z]+", " ").Trim() + " ";
            // A timber request: its glulam grade and, for timber, its strength class are not sizes.
            bool isTimber = TimberWords.Any(w => lower.Contains(" " + w + " ")) || GlulamGrade.IsMatch(source);
            // Removing the grade first keeps its two digits out of the sizes: "GL28c 90x180"
            // leaves 90 and 180.
            source = GlulamGrade.Replace(source, " ");
            // A strength class is stripped only from a timber request, so "C24" in a steel query
            // stays a C prefix with size 24.
            if (isTimber) source = TimberClass.Replace(source, " ");
            // Rebuilt so that letters from the removed grade, such as GL, no longer count as words
            // for Has.
            lower = " " + Regex.Replace(source.ToLowerInvariant(), "[^a-z]+", " ").Trim() + " ";
            // The aluminium flag only adds the ALU name word and sets the material; it plays no
            // part in choosing the family.
            bool isAluminium = Has("aluminium") || Has("aluminum") || Has("alu");

            var tokens = TokenPattern.Matches(source).Cast<Match>().Select(m => m.Value).ToList();
            var numbers = new List<double>();
            string prefix = null;
            var words = new List<string>();

            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i];
                // Numbers never become prefixes or words. Zero and unparsable values are dropped,
                // so "0x100" gives only 100.
                if (char.IsDigit(token[0]))
                {
                    if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0)
                        numbers.Add(value);
                    continue;
                }

                string upper = token.ToUpperInvariant();
                // A letter run directly before a number, as in "UPN 100" or "UPN100", is taken as
                // a prefix more readily than a word on its own.
                bool followedByDigit = i + 1 < tokens.Count && char.IsDigit(tokens[i + 1][0]);
                // Only the first qualifying token becomes the prefix. A known prefix is accepted
                // when it is longer than one letter and not a filler word, when a number follows
                // it, or as a lone letter under IsLoneLetterPrefix. So "round" or "rod" on their
                // own go on to the filler check and are dropped, while "ROD 20" takes ROD.
                if (prefix == null && PrefixFamily.ContainsKey(upper)
                    && (upper.Length > 1 && !Filler.Contains(token) || followedByDigit
                        || IsLoneLetterPrefix(upper, lower)))
                {
                    prefix = upper;
                    continue;
                }

                // Catalog style "HE 200 B" writes the series letter apart from HE. Joining it
                // here, while the prefix is still HE, gives the same key HEB that PrefixKey builds
                // for catalog names.
                if (prefix == "HE" && (upper == "A" || upper == "B" || upper == "M" || upper == "AA"))
                {
                    prefix = "HE" + upper;
                    continue;
                }

                // Letters that are neither a prefix nor filler become the prefix when the existing
                // comment's case applies; otherwise they are kept as words. A run of seven or more
                // letters before a number stays a word.
                if (!Filler.Contains(token))
                {
                    // Letters followed by a number ("BLSA 13.5") are read as the series prefix.
                    if (prefix == null && followedByDigit && upper.Length <= 6) prefix = upper;
                    else words.Add(token);
                }
            }

            // A purlin counts as lipped unless z or zed is also written; such a request falls
            // through the channel branch to the Z family instead.
            bool lipped = Has("lipped") || Has("lip") || Has("lips")
                || Has("purlin") && !Has("z") && !Has("zed");
            bool coldFormed = Has("cold formed") || Has("cold rolled")
                || Has("coldformed") || Has("cf")
                || Has("light gauge") || Has("light gage");
            bool tube = Has("tube") || Has("tubes") || Has("pipe")
                || Has("pipes") || Has("hollow");
            // Square, rectangular or box words mean a hollow section unless bar is also written.
            // With bar, the solid-rectangle test below can take the request instead.
            bool rectangular = Has("square") || Has("rectangular") || Has("box");

            // Extra families that Rank accepts at family rank 2. Only the channel branch fills
            // this list.
            var alternates = new List<string>();

            // The strictness handed to ProfileQuery starts true whenever a prefix was read. It is
            // cleared below whenever the chosen family does not follow from that prefix. In Rank,
            // only a strict prefix puts same-series rows at family rank 0.
            bool prefixWasStrict = prefix != null;
            bool prefixKnown = IsKnownPrefix(prefix);
            bool roundWords = Has("round") || Has("rod") || Has("dia")
                || Has("diameter") || Has("circular");
            bool looksRectangular = Has("flat") || Has(Plate) || Has("plates");
            // Covers any named shape other than round, tube or rectangle words, and together with
            // looksRectangular it steers the solid-rectangle test that follows. "bar 40x20"
            // becomes a solid rectangle through the two sizes. "flat bar 40x10" is kept out of
            // that test by flat and reaches Plate further down.
            bool shapeWords = Has(Channel) || Has("channels") || Has(Angle) || Has("angles")
                || Has("tee") || Has("t bar") || Has("t section")
                || Has("zed") || Has("z section")
                || Has("sigma") || Has("hat") || Has("omega")
                || Has("i beam") || Has("h beam")
                || Has("i section") || Has("h section")
                || Has("wide flange") || Has("universal")
                || Has("l section") || Has("l profile")
                || lipped || coldFormed;

            // A solid rectangle: timber, rectangle words, or a solid bar with two sizes or a square/box shape.
            if (!prefixKnown && !roundWords && !tube
                && (isTimber
                    || !shapeWords
                        && (Has(SolidRectangle) || Has("rectangles") || Has("rect")
                            || Has("block") || Has("blocks")
                            || (Has("solid") || Has("bar") || Has("bars"))
                                && !looksRectangular && (rectangular || numbers.Count == 2))))
                family = SolidRectangle;
            else if (Has(Channel) || Has("channels") || prefix == "C" || prefix == "U"
                || lipped && !Has("z") && !Has("zed"))
            {
                // The lipped reading wins when lips or purlins are named, when a C prefix comes
                // with three or more sizes or with cold-formed words, or when four sizes come with
                // no prefix. "C 200x75x2" reads as a lipped channel, with the cold-formed and
                // hot-rolled channels as alternates, and its C prefix is no longer strict.
                if (lipped || prefix == "C" && (numbers.Count >= 3 || coldFormed)
                    || prefix == null && numbers.Count >= 4)
                {
                    family = LippedChannel;
                    alternates.Add(ColdFormedChannel);

                    // A plain "C" with three sizes may also be a hot-rolled channel.
                    if (prefix == "C" && numbers.Count == 3 && !coldFormed && !lipped) alternates.Add(Channel);

                    // C and U are each shared by several channel families, so once the words or
                    // sizes chose the family, these prefixes stop naming a strict series.
                    if (prefix == "C" || prefix == "U") prefixWasStrict = false;
                }
                else if (coldFormed)
                {
                    family = ColdFormedChannel;
                    alternates.Add(LippedChannel);
                    // A U with cold-formed words names the cold-formed channel, so the U series is
                    // no longer strict.
                    if (prefix == "U") prefixWasStrict = false;
                }
                else
                {
                    family = Channel;
                    // A bare C with at most two sizes and no cold-formed words stays hot-rolled,
                    // but keeps the lipped channel as an alternate.
                    if (prefix == "C") alternates.Add(LippedChannel);
                }
            }
            else if (Has("zed") || Has("z purlin") || Has("z section") || prefix == "Z" || prefix == "ZZ")
                family = ZSection;
            else if (Has("sigma") || Has("hat") || Has("omega"))
                family = ColdFormedOther;
            else if (tube && (Has("circular") || Has("round") || Has(Chs)) || Has(Chs) || Has("pipe") || Has("pipes"))
                family = Chs;
            else if (tube || Has("shs") || Has(Rhs) || (rectangular && !Has("bar")))
                family = Rhs;
            else if (Has("round") || Has("rod") || Has("dia") || Has("diameter") || Has("solid"))
                family = RoundBar;
            else if (Has("flat") || Has(Plate) || Has("plates"))
                family = Plate;
            else if (Has(Angle) || Has("angles") || Has("l section") || Has("l profile"))
                family = Angle;
            else if (Has("tee") || Has("t section") || Has("t bar"))
                family = TSection;
            else if (Has("i beam") || Has("h beam") || Has("i section") || Has("h section")
                || Has("wide flange") || Has("universal"))
                family = ISection;

            // An unknown prefix next to a named family is not a strict series.
            if (prefix != null && !prefixKnown && family != null) prefixWasStrict = false;

            // Reached only when no word chose a family. A known prefix names its family here,
            // while an unknown one such as BLSA gives null, leaving the query to its name words.
            // The chain above is tried in order and the first hit wins: solid rectangle, channel,
            // Z, other cold-formed, CHS, RHS, round bar, plate, angle, T, then I. "round tube" is
            // therefore a CHS, not a round bar.
            if (prefix != null && family == null) family = FamilyOfPrefix(prefix, numbers.Count);

            // A caller may state the family outright, and then it overrides the inferred one.
            if (!string.IsNullOrWhiteSpace(familyOverride))
            {
                // ParseFamily accepts a family key, a prefix or a word search. If it recognises
                // nothing it returns null, and the inferred family stands.
                string forced = ParseFamily(familyOverride);
                if (forced != null && forced != family)
                {
                    family = forced;
                    // The alternates belonged to the inferred family, so an override drops them.
                    // The prefix stays strict only if it names the forced family itself.
                    alternates.Clear();
                    if (prefix != null && FamilyOfPrefix(prefix, numbers.Count) != forced) prefixWasStrict = false;
                }
            }

            alternates.RemoveAll(a => a == family);

            nameWords = new List<string>();
            foreach (string word in words) AddWord(word);
            // An unknown prefix such as BLC or BLSA is also searched as a name word, because no
            // family table knows it.
            if (prefix != null && !prefixKnown) AddWord(prefix);

            // ALU lets NameScore favour catalog names that contain those letters when aluminium is
            // mentioned.
            if (isAluminium) AddWord("ALU");

            string trimmed = answer.Trim();
            // A request typed as one token, such as "BLC100", is also searched as a whole name and
            // put first. The tokens give BLC as an unknown prefix and a name word, and BLC100 is
            // inserted ahead of it so that an identical catalog name scores 0 in NameScore.
            // Nothing is inserted without some name word, so "200" or "IPE200" alone add nothing.
            if (nameWords.Count > 0 && trimmed.Length >= 2 && !trimmed.Any(char.IsWhiteSpace)
                && !nameWords.Contains(trimmed.ToUpperInvariant()))
                nameWords.Insert(0, trimmed.ToUpperInvariant());

            // Timber wins when both timber and aluminium are mentioned; MaterialNote turns the
            // material into a reminder about the part.
            string material = isTimber ? "timber" : isAluminium ? "aluminium" : null;
            return new ProfileQuery(answer, family, alternates, prefix, prefixWasStrict && prefix != null, numbers, words, nameWords, material);
        }

        /// <summary>
        /// Known means listed in PrefixFamily. A prefix read from unfamiliar letters, as in "BLSA
        /// 13.5", is not known.
        /// </summary>
        public static bool IsKnownPrefix(string prefix) => prefix != null && PrefixFamily.ContainsKey(prefix);

        /// <summary>How well a name fits the query words: -1 for no fit, lower is better.</summary>
        public static int NameScore(string name, IReadOnlyList<string> words)
        {
            // No words or no name gives -1, which callers treat as no fit rather than a perfect
            // one.
            if (words.Count == 0 || string.IsNullOrEmpty(name)) return -1;
            string upper = name.ToUpperInvariant();
            int best = int.MaxValue;
            int found = 0;
            // Each word fits as 0 when it is the whole name, 1 at the start and 2 elsewhere. The
            // result adds 3 for every word that fits nowhere to the best fit among the rest. For
            // the words BLC100 and BLC against "BLC100*50*2", both fit at the start, giving 1.
            // Against "XBLC" only BLC fits, inside the name, giving 3 + 2 = 5.
            foreach (string word in words)
            {
                int fit;
                if (upper == word) fit = 0;
                else if (word.Length <= 2)
                {
                    // A short word only fits a whole letter run of the name.
                    var runs = LetterRun.Matches(upper).Cast<Match>().ToList();
                    int index = runs.FindIndex(r => r.Value == word);
                    // A run at position 0 fits like a prefix. GL in "GL28H_120_240" is the first
                    // run and fits as 1, while H fits as 2.
                    fit = index < 0 ? -1 : runs[index].Index == 0 ? 1 : 2;
                }
                else
                {
                    int at = upper.IndexOf(word, StringComparison.Ordinal);
                    fit = at < 0 ? -1 : at == 0 ? 1 : 2;
                }

                if (fit >= 0)
                {
                    found++;
                    best = Math.Min(best, fit);
                }
            }
            return found == 0 ? -1 : (words.Count - found) * 3 + best;
        }

        /// <summary>
        /// Any one of three tests is enough: a timber word anywhere, a letter run such as GL, KVH
        /// or CLT, or a leading strength class with a size after it. "GL28H_120_240" passes on its
        /// GL run.
        /// </summary>
        public static bool LooksTimber(string name)
        {
            string upper = (name ?? string.Empty).ToUpperInvariant();
            return TimberNameParts.Any(p => upper.Contains(p))
                || LetterRun.Matches(upper).Cast<Match>().Any(r => TimberNameRuns.Contains(r.Value))
                || TimberClassName.IsMatch(upper);
        }

        /// <summary>Whether a name leads with a timber strength grade ("GL28_150_150", "C24_45_95").</summary>
        public static bool StartsWithGrade(string name)
        {
            // A name without a readable grade number returns false before any range is checked.
            Match grade = LeadingGrade.Match(name ?? string.Empty);
            if (!grade.Success || !int.TryParse(grade.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                return false;
            // The letter is read from the matched text, so G stands for the GL form. Each letter
            // has its own range, and T takes the default one: "C24_45_95" passes, while
            // "D12_50_100" fails because 12 is below 18.
            switch (char.ToUpperInvariant(grade.Value.TrimStart()[0]))
            {
                case 'G': return number >= 20 && number <= 32;
                case 'C': return number >= 14 && number <= 50;
                case 'D': return number >= 18 && number <= 70;
                default: return number >= 8 && number <= 30;
            }
        }

        /// <summary>A graded name lists its grade first; that number is no size when the name has more
        /// numbers than the query.</summary>
        public static IReadOnlyList<double> SizeNumbers(PreparedProfileEntry entry, int queryCount)
        {
            // Only an entry with more numbers than a non-empty query can lose one, and only a
            // solid rectangle or a row with no family; steel rows keep every number. A solid
            // rectangle named "C24_45_95" whose parsed numbers are 24, 45 and 95 is compared on 45
            // and 95 against a two-size query.
            bool trimmed = entry.Numbers.Count > queryCount && queryCount > 0;
            if (trimmed && entry.Family != null && entry.Family != SolidRectangle)
                trimmed = false;
            return trimmed && StartsWithGrade(entry.Name) ? entry.Numbers.Skip(1).ToList() : entry.Numbers;
        }

        /// <summary>
        /// The &amp;&amp; binds before ||. A lone C, U, L, D or Z counts as a prefix unless the
        /// request says section, and a lone C also counts whenever cold is written, so "C section
        /// cold formed" still takes C.
        /// </summary>
        private static bool IsLoneLetterPrefix(string upper, string lower)
            => (upper == "C" || upper == "U" || upper == "L" || upper == "D" || upper == "Z")
               && !lower.Contains(" section ") || upper == "C" && lower.Contains(" cold ");

        public static string ParseFamily(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string trimmed = text.Trim();
            foreach (var family in Families)
                if (string.Equals(family.Key, trimmed, StringComparison.OrdinalIgnoreCase)) return family.Key;

            // A bare "C" is read as the hot-rolled channel.
            if (PrefixFamily.TryGetValue(trimmed.ToUpperInvariant(), out string prefixed))
                return trimmed.Equals("C", StringComparison.OrdinalIgnoreCase) ? Channel : prefixed;

            // A word search ("channel 100") names a family too.
            return ParseQuery(trimmed).Family;
        }

        /// <summary>
        /// Null reads as the generic word profile, and a key missing from Families is printed as it
        /// is.
        /// </summary>
        public static string FamilyWords(string family)
            => family == null ? "profile" : Families.FirstOrDefault(f => f.Key == family).Value ?? family;

        /// <summary>
        /// Four sizes after C read as a lipped channel, and two after HSS as a circular hollow
        /// section. Otherwise PrefixFamily decides, and an unknown prefix gives null.
        /// </summary>
        public static string FamilyOfPrefix(string prefixKey, int numberCount)
        {
            if (prefixKey == "C" && numberCount >= 4) return LippedChannel;
            if (prefixKey == "HSS" && numberCount == 2) return Chs;
            return PrefixFamily.TryGetValue(prefixKey, out string family) ? family : null;
        }

        /// <summary>A catalog row's family: the code in the SubType prefix wins over the TeklaType.</summary>
        public static string FamilyOfType(string type, string subType)
        {
            // The code is the SubType text before its first underscore, taken only when the
            // underscore is not the first character. When that code names no family, the TeklaType
            // is tried instead. Both tries search the whole SubType for COLD or HOT, so a SubType
            // starting with U_ and containing COLD reads as a cold-formed channel.
            string sub = (subType ?? string.Empty).ToUpperInvariant();
            int underscore = sub.IndexOf('_');
            string code = underscore > 0 ? sub.Substring(0, underscore) : string.Empty;
            return FamilyOfCode(code, sub) ?? FamilyOfCode((type ?? string.Empty).ToUpperInvariant(), sub);
        }

        private static string FamilyOfCode(string t, string s)
        {
            // t is the code to classify and s the whole uppercase SubType. U is hot-rolled unless
            // COLD appears, and C is lipped unless HOT appears; any code outside this switch gives
            // null.
            switch (t)
            {
                case "HK":
                case "HQ":
                case "I": return ISection;
                case "L": return Angle;
                case "U": return s.Contains("COLD") ? ColdFormedChannel : Channel;
                case "C": return s.Contains("HOT") ? Channel : LippedChannel;
                case "CC":
                case "CW":
                case "CU": return LippedChannel;
                case "ZZ":
                case "Z": return ZSection;
                case "PL":
                case "FPL": return Plate;
                case "D": return RoundBar;
                case "PD":
                case "SPD": return Chs;
                case "P": return Rhs;
                case "T": return TSection;
                case "EC":
                case "EW":
                case "EZ":
                case "ED":
                case "EB":
                case "EE":
                case "EF": return ColdFormedOther;
                default: return null;
            }
        }

        public static string FamilyOfParametric(ParametricPrefixInfo info, int numberCount)
        {
            string family = FamilyOfType(info.TeklaType, info.SubType);

            // A prefix-less entry without a steel family is Tekla's solid rectangle ("240*80").
            if (info.Prefix.Trim().Length == 0 && (family == null || family == Plate))
                return SolidRectangle;
            // A prefixed entry whose type and subtype name no family falls back to its prefix,
            // judged with the given count of numbers.
            return family ?? FamilyOfPrefix(info.Prefix.ToUpperInvariant(), numberCount);
        }

        /// <summary>The dimension type a family presents: L for angles, PD for tubes,
        /// D for round bars, PL for plates, RECT for solid rectangles.</summary>
        public static string DimensionType(string family, string teklaType)
        {
            // RHS and SHS present as P. Families not listed keep the TeklaType the caller passed.
            switch (family)
            {
                case Angle: return "L";
                case Rhs: return "P";
                case Chs: return "PD";
                case RoundBar: return "D";
                case Plate: return "PL";
                case SolidRectangle: return "RECT";
                default: return teklaType;
            }
        }

        /// <summary>
        /// A square subtype lets a missing width be taken from the height, in CompareDimensions and
        /// NominalSizes.
        /// </summary>
        public static bool IsSquareSubType(string subType)
            => (subType ?? string.Empty).IndexOf("SQUARE", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Joins HE with an A, B, M or AA suffix as ParseQuery does. A catalog name parsed as HE
        /// with suffix A therefore gets the key HEA that ParseQuery builds from "HE 200 A".
        /// </summary>
        public static string PrefixKey(ProfileNameRanking.ParsedName parsed)
            => parsed.Prefix == "HE" && (parsed.Suffix == "A" || parsed.Suffix == "B" || parsed.Suffix == "M" || parsed.Suffix == "AA")
                ? "HE" + parsed.Suffix
                : parsed.Prefix;

        /// <summary>The series a coded prefix names, with the synonyms above.</summary>
        public static string SeriesKey(string prefix)
            => Synonym.TryGetValue(prefix, out string canonical) ? canonical : prefix;

        /// <summary>
        /// Brings a catalog row into the query's terms. The suffix is emptied when it was merged
        /// into the prefix, so HEA carries no leftover A. The family comes from TeklaType and
        /// SubType first, then from the prefix and its count of numbers.
        /// </summary>
        public static PreparedProfileEntry Prepare(CatalogProfileEntry entry)
        {
            var parsed = ProfileNameRanking.Parse(entry.Name);
            string prefix = PrefixKey(parsed);
            string suffix = prefix == parsed.Prefix ? parsed.Suffix : string.Empty;
            string type = FamilyOfType(entry.TeklaType, entry.SubType);
            string family = type ?? FamilyOfPrefix(prefix, parsed.Numbers.Count);
            // && binds before ||, so the two timber tests are separate. A timber-looking name
            // overrides a family from either source only when that family is null or plate. A
            // strength-class name checks only the type-derived family, so "C24_45_95" with no type
            // code becomes a solid rectangle even though its C prefix gave a channel family.
            if ((family == null || family == Plate) && LooksTimber(entry.Name)
                || (type == null || type == Plate) && TimberClassName.IsMatch(entry.Name))
                family = SolidRectangle;

            return new PreparedProfileEntry(entry.Name, entry.TeklaType, entry.SubType, prefix, parsed.Numbers, suffix, family);
        }

        /// <summary>
        /// Ranks without measured dimensions. A limit of zero or less still keeps one hit when any
        /// row survives the filter.
        /// </summary>
        public static List<ProfileSearchHit> Rank(ProfileQuery query, IReadOnlyList<PreparedProfileEntry> entries, int limit)
            => Rank(query, entries, limit, (IReadOnlyDictionary<string, ProfileDimensions>)null);

        public static List<ProfileSearchHit> Rank(ProfileQuery query, IReadOnlyList<PreparedProfileEntry> entries, int limit, IReadOnlyDictionary<string, ProfileDimensions> dimensions)
            => Rank(query, entries, limit, dimensions, 0);

        /// <summary>Ranks like <see cref="Rank(ProfileQuery, IReadOnlyList{PreparedProfileEntry}, int)"/>, and also keeps
        /// exact and size matches beyond the limit up to maxMatches.</summary>
        public static List<ProfileSearchHit> RankPool(ProfileQuery query, IReadOnlyList<PreparedProfileEntry> entries, int limit, int maxMatches)
            => Rank(query, entries, limit, null, Math.Max(limit, maxMatches));

        /// <summary>
        /// Gives each entry a family rank, a name fit, a match label and two distances, then
        /// filters the pool and sorts it. Family rank is 0 for the strict series, and 1 for the
        /// same series or family, or for any row when nothing is named. It is 2 for an alternate
        /// family or a name-fitting row of another family, and 3 for any other family. The label
        /// depends on family rank, size exactness, whether the name is confirmed and whether a
        /// dimension is missing.
        /// </summary>
        private static List<ProfileSearchHit> Rank(ProfileQuery query, IReadOnlyList<PreparedProfileEntry> entries, int limit, IReadOnlyDictionary<string, ProfileDimensions> dimensions, int keepMatchesUpTo)
        {
            var scored = new List<(PreparedProfileEntry Entry, int FamilyRank, string Match, double Distance, double NumberDistance, int NameRank)>();
            IReadOnlyList<string> words = query.Words;
            // Series are compared through SeriesKey, so a query for SHS meets entries keyed RHS.
            string querySeries = query.Prefix == null ? null : SeriesKey(query.Prefix);

            // An unknown series that no catalog entry carries is dropped.
            bool prefixIsStrict = query.PrefixIsStrict;
            // Keeping a series that no entry carries would put every entry at family rank 3 when
            // no family is named. Dropping it lets the query fall back on its family and name
            // words.
            if (querySeries != null && !IsKnownPrefix(query.Prefix)
                && !entries.Any(e => SeriesKey(e.PrefixKey) == querySeries))
            {
                querySeries = null;
                prefixIsStrict = false;
            }

            // True when the request named a family or a usable series. It decides whether
            // unrelated rows rank as other family and which pool is kept.
            bool namedSound = query.Family != null || querySeries != null;
            // A generic shape prefix found in the right family but under another series earns
            // "given sizes match" rather than "same family, other series" below.
            bool generic = query.Prefix != null && GenericPrefixes.Contains(query.Prefix);
            // Two bare sizes are compared against the measured box of any family as nominal sizes,
            // rather than in a family's own dimension order.
            bool plainSizes = IsPlainSizes(query);

            foreach (var entry in entries)
            {
                int nameFit = NameScore(entry.Name, words);
                int familyRank;
                // Same series counts only when the families do not contradict each other, and with
                // a non-strict prefix it ranks equal to the same family.
                if (querySeries != null && SeriesKey(entry.PrefixKey) == querySeries
                    && (query.Family == null || entry.Family == null || entry.Family == query.Family))
                    familyRank = prefixIsStrict ? 0 : 1;
                else if (query.Family != null && entry.Family == query.Family) familyRank = 1;
                else if (entry.Family != null && query.AlternateFamilies.Contains(entry.Family)) familyRank = 2;
                else if (namedSound) familyRank = 3;
                else familyRank = 1;

                // A row fits by its name words only when it is of another family, or when nothing
                // is named and either the row has no family or the query has no sizes. Such a row
                // of another family is lifted to rank 2, which keeps it in a named query's pool.
                bool wordsOnly = nameFit >= 0 && (familyRank == 3 || (!namedSound && (entry.Family == null || query.Numbers.Count == 0)));
                if (wordsOnly && familyRank == 3) familyRank = 2;

                // An entry with no family of its own is compared in the query's family.
                string rankFamily = entry.Family ?? query.Family;
                var sizeNumbers = SizeNumbers(entry, query.Numbers.Count);
                // Dropping a grade number also counts as confirmation of the name below.
                bool numbersWereTrimmed = sizeNumbers.Count != entry.Numbers.Count;
                var byName = CompareNumbers(query.Numbers, sizeNumbers, rankFamily);

                // TryGetValue runs before the plainSizes test, so box is filled even when plain
                // sizes block the family comparison, and the loose check below can use it.
                ProfileDimensions box = null;
                var measured = dimensions != null && dimensions.TryGetValue(entry.Name, out box) && !plainSizes
                    ? CompareDimensions(query.Numbers, box, rankFamily, entry.SubType)
                    : null;

                // Two plain sizes are checked against the measured box of any family, as nominal sizes.
                if (!measured.HasValue && plainSizes && box != null && entry.Family != null)
                {
                    // With a null family, CompareDimensions pairs the two sizes with depth and
                    // width, whichever way round fits better.
                    var loose = CompareDimensions(query.Numbers, box, null, entry.SubType);
                    if (loose.HasValue)
                    {
                        bool nominal = NominalSizes(query.Numbers, box, entry.SubType);
                        // A box within 5% counts as exact and takes the measured distance;
                        // otherwise the name's distance is kept and the row is not exact. Missing
                        // is set either way, so this route never yields the exact label. For 200 x
                        // 100 against a box of 203 x 102, both sizes are within 5%, so the loose
                        // result is taken as exact. The check below may still clear it for a steel
                        // row whose own numbers disagree.
                        measured = (nominal ? loose.Value.Distance : byName.Distance, nominal, true);
                    }
                }

                var (distance, exact, missing) = measured ?? byName;
                // With nothing named and no measured box, a row stating fewer size numbers than
                // the query stays exact only if it states one number equal to every query number,
                // as 20 for 20 x 20.
                if (!namedSound && !measured.HasValue && sizeNumbers.Count < query.Numbers.Count)
                {
                    if (sizeNumbers.Count != 1 || !query.Numbers.All(v => Math.Abs(v - sizeNumbers[0]) < 0.000001))
                        exact = false;
                }

                // The measured box does not make a steel section exact when its name disagrees.
                if (measured.HasValue && measured.Value.Exact && !byName.Exact && sizeNumbers.Count >= query.Numbers.Count
                    && rankFamily != null && rankFamily != SolidRectangle)
                {
                    // The row keeps the worse of the two distances, so its measured closeness does
                    // not hide the gap in its name.
                    exact = false;
                    distance = Math.Max(distance, byName.Distance);
                }

                // A row's name numbers are trusted for an exact label in four cases: a measured
                // box was compared, the name has no suffix, a grade was dropped, or the name fits
                // and there is no family to compare in. Without any of these, an exact size match
                // is labelled "same family, other series".
                bool confirmed = measured.HasValue || entry.Suffix.Length == 0 || numbersWereTrimmed
                    || nameFit >= 0 && rankFamily == null;
                // A strict generic prefix such as SHS, L or PL, found in the family but under
                // another series, still counts as a size match.
                bool assumedSeries = prefixIsStrict && familyRank == 1 && generic;
                string match;
                // Labels are tried in this order: other family; name-only rows, which become
                // "given sizes match" when the sizes match fully and the row or the query has no
                // family; no query sizes; exact and complete; exact but missing a dimension; exact
                // but unconfirmed; then the nearest-size labels by series or family.
                if (familyRank == 3) match = "other family";
                else if (wordsOnly)
                    match = query.Numbers.Count > 0 && exact && !missing && (entry.Family == null || query.Family == null)
                        ? "given sizes match" : "name only";
                else if (query.Numbers.Count == 0) match = familyRank == 0 ? "same series" : "same family";
                else if (exact && confirmed && !missing)
                    match = !namedSound ? "exact"
                        : assumedSeries ? "given sizes match"
                        : prefixIsStrict && familyRank != 0 ? "same family, other series"
                        : familyRank == 2 ? "same family, other series" : "exact";
                else if (exact && confirmed)
                    match = assumedSeries ? "given sizes match"
                        : prefixIsStrict && familyRank != 0 || familyRank == 2 ? "same family, other series"
                        : "given sizes match";
                else if (exact) match = "same family, other series";
                else
                    match = !namedSound ? "nearest size"
                        : familyRank == 0 ? "same series, nearest size" : "same family, nearest size";

                scored.Add((entry, familyRank, match, distance, byName.Distance, nameFit));
            }

            IEnumerable<(PreparedProfileEntry Entry, int FamilyRank, string Match, double Distance, double NumberDistance, int NameRank)> pool = scored;

            // A named family or series keeps its related rows; a name search keeps the rows its words fit.
            // Without either, any row stating numbers is a candidate.
            if (namedSound)
            {
                // A named query keeps ranks 0 to 2. Only when none exist does it fall back to rows
                // stating any numbers, and only if the query gave sizes, so a named query with no
                // sizes and no related rows returns nothing.
                var related = scored.Where(s => s.FamilyRank <= 2).ToList();
                pool = related.Count > 0 ? related : scored.Where(s => query.Numbers.Count > 0 && s.Entry.Numbers.Count > 0);
            }
            else if (words.Count > 0)
            {
                var named = scored.Where(s => s.NameRank >= 0).ToList();
                // The same fallback applies when no row fits the name words.
                pool = named.Count > 0 ? named : scored.Where(s => query.Numbers.Count > 0 && s.Entry.Numbers.Count > 0);
            }

            // Full size matches sort first, then come name fit, family rank, MatchOrder position,
            // distance, name distance, plain-prefix index, first number and name length, with the
            // name itself breaking ties. The first max(1, limit) rows are kept; beyond them, only
            // rows labelled exact or "given sizes match" survive, up to position keepMatchesUpTo.
            // Because those labels sort first, the extra rows are all such matches.
            return pool
                .OrderBy(s => s.Match == "exact" || s.Match == "given sizes match" ? 0 : 1)
                .ThenBy(s => s.NameRank >= 0 ? s.NameRank : int.MaxValue)
                .ThenBy(s => s.FamilyRank)
                .ThenBy(s => Array.IndexOf(MatchOrder, s.Match))
                .ThenBy(s => s.Distance)
                .ThenBy(s => s.NumberDistance)
                .ThenBy(s => Plain(s.Entry.PrefixKey, s.Entry.Family))
                .ThenBy(s => s.Entry.Numbers.Count > 0 ? s.Entry.Numbers[0] : double.MaxValue)
                .ThenBy(s => s.Entry.Name.Length)
                .ThenBy(s => s.Entry.Name, StringComparer.Ordinal)
                .Where((s, i) => i < Math.Max(1, limit) || (i < keepMatchesUpTo && (s.Match == "exact" || s.Match == "given sizes match")))
                .Select(s => new ProfileSearchHit(s.Entry.Name, s.Entry.Family, s.Match, Score(s.FamilyRank, s.Distance), s.Entry.TeklaType, s.Entry.SubType))
                .ToList();
        }

        /// <summary>
        /// Maps family rank and distance to a score from 0 to 1, rounded to three places. Rank 1
        /// with distance 0.1 gives 1 - 0.05 - 0.05 = 0.9, and rank 3 with distance 1 or more gives
        /// 0. The score is only reported; the sort above does not use it.
        /// </summary>
        private static double Score(int familyRank, double distance)
        {
            double familyPenalty = familyRank == 0 ? 0 : familyRank == 1 ? 0.05 : familyRank == 2 ? 0.2 : 0.5;
            return Math.Round(Math.Max(0, Math.Min(1, 1 - familyPenalty - 0.5 * Math.Min(1, distance))), 3);
        }

        /// <summary>Compares name numbers to query numbers in canonical order. Returns the distance, whether it
        /// is exact, and whether the name is missing a dimension the query gave.</summary>
        public static (double Distance, bool Exact, bool Missing) CompareNumbers(IReadOnlyList<double> query, IReadOnlyList<double> name, string family)
        {
            // Relative difference against the larger value, with a floor of 1 so that values below
            // 1 compare absolutely: Off(100, 90) is 0.1 and Off(0.5, 0.2) is 0.3.
            double Off(double m, double n) => Math.Abs(m - n) / Math.Max(1, Math.Max(Math.Abs(m), Math.Abs(n)));

            // Both lists go through ProfileNameRanking.Canonical before pairing, and every
            // comparison below is by position in that order.
            IReadOnlyList<double> wanted = ProfileNameRanking.Canonical(query);
            IReadOnlyList<double> stated = ProfileNameRanking.Canonical(name);
            // No query sizes gives neither a distance nor an exact match. A name with no numbers
            // scores the full distance of 1.
            if (wanted.Count == 0) return (0, false, false);
            if (stated.Count == 0) return (1, false, false);

            // A solid rectangle may be stated either way round.
            if (family == SolidRectangle && wanted.Count == 2 && stated.Count == 2
                && Off(wanted[0], stated[1]) + Off(wanted[1], stated[0]) < Off(wanted[0], stated[0]) + Off(wanted[1], stated[1]))
                stated = new[] { stated[1], stated[0] };

            var pairs = new List<(double Wanted, double Stated)>();
            bool missing = false;
            double countPenalty = 0;
            // Equal counts pair by position. For 200 x 100 against 200 x 90, the distance is (0 +
            // 0.1) / 2 = 0.05.
            if (wanted.Count == stated.Count)
            {
                for (int i = 0; i < wanted.Count; i++) pairs.Add((wanted[i], stated[i]));
            }
            else if (wanted.Count < stated.Count
                && (family == LippedChannel || family == ColdFormedChannel || family == ZSection || family == ColdFormedOther)
                && wanted.Count >= 2)
            {
                // A cold-formed name states a lip the query left out; the last number is the thickness.
                for (int i = 0; i < wanted.Count - 1; i++) pairs.Add((wanted[i], stated[i]));
                // Pairing the query's last number with the name's last keeps thickness against
                // thickness. 100 x 50 x 2 against 100, 50, 15, 2 in canonical order is exact, with
                // missing set.
                pairs.Add((wanted[wanted.Count - 1], stated[stated.Count - 1]));
                missing = true;
            }
            else
            {
                int count = Math.Min(wanted.Count, stated.Count);
                for (int i = 0; i < count; i++) pairs.Add((wanted[i], stated[i]));
                // Other count mismatches pair the leading numbers and add 0.1 for each number of
                // difference. One stated number against two wanted adds nothing but sets missing
                // below.
                countPenalty = stated.Count == 1 && wanted.Count == 2 ? 0 : 0.1 * Math.Abs(wanted.Count - stated.Count);
            }

            // Exact needs no count penalty and every pair equal within 0.000001, so a cold-formed
            // name that also states a lip can still be exact.
            bool exact = countPenalty == 0 && pairs.All(p => Math.Abs(p.Wanted - p.Stated) < 0.000001);
            if (stated.Count == 1 && wanted.Count == 2) missing = true;
            return (pairs.Average(p => Off(p.Wanted, p.Stated)) + countPenalty, exact, missing);
        }

        public static bool RanksByDimensions(string family)
        {
            switch (family)
            {
                case LippedChannel:
                case ColdFormedChannel:
                case ZSection:
                case RoundBar:
                case SolidRectangle:
                case ColdFormedOther:
                case Rhs:
                case Chs:
                case Angle:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Compares the query numbers to a profile's measured dimensions; null when the family is not
        /// ranked by dimensions or too few of them are known.</summary>
        public static (double Distance, bool Exact, bool Missing)? CompareDimensions(IReadOnlyList<double> query, ProfileDimensions dimensions, string family, string subType)
        {
            // A null family passes here, because it stands for a query or row with no family; only
            // a named family outside RanksByDimensions is refused.
            if (dimensions == null || query.Count == 0 || family != null && !RanksByDimensions(family))
                return null;

            // A square subtype with no width uses its height, so a square hollow section is
            // compared on both sides.
            double? width = dimensions.Width ?? (IsSquareSubType(subType) ? dimensions.Height : null);
            var pairs = new List<(double Wanted, double? Stated)>();
            bool missing = false;
            int used;
            switch (family)
            {
                case LippedChannel:
                case ColdFormedChannel:
                case ZSection:
                case ColdFormedOther:
                    // Cold-formed query order is height, width, lip, thickness. With three numbers
                    // the lip is taken as left out, which marks missing when the family is lipped
                    // or the box has a lip.
                    if (query.Count >= 4)
                    {
                        pairs.Add((query[0], dimensions.Height));
                        pairs.Add((query[1], width));
                        pairs.Add((query[2], dimensions.Lip));
                        pairs.Add((query[3], dimensions.Thickness));
                        used = 4;
                    }
                    else if (query.Count == 3)
                    {
                        pairs.Add((query[0], dimensions.Height));
                        pairs.Add((query[1], width));
                        pairs.Add((query[2], dimensions.Thickness));
                        missing = family == LippedChannel || dimensions.Lip > 0;
                        used = 3;
                    }
                    else if (query.Count == 2)
                    {
                        pairs.Add((query[0], dimensions.Height));
                        // Two numbers are read as height and thickness.
                        pairs.Add((query[1], dimensions.Thickness));
                        missing = true;
                        used = 2;
                    }
                    else
                    {
                        pairs.Add((query[0], dimensions.Height));
                        missing = true;
                        used = 1;
                    }
                    break;

                case Rhs:
                case Angle:
                    if (query.Count >= 3)
                    {
                        pairs.Add((query[0], dimensions.Height));
                        pairs.Add((query[1], width));
                        pairs.Add((query[2], dimensions.Thickness));
                        used = 3;
                    }
                    else if (query.Count == 2)
                    {
                        // Two numbers name a square section and its thickness.
                        pairs.Add((query[0], dimensions.Height));
                        // 100 x 5 against a box of 100 x 100 x 5 is therefore exact.
                        pairs.Add((query[0], width));
                        pairs.Add((query[1], dimensions.Thickness));
                        used = 2;
                    }
                    else
                    {
                        pairs.Add((query[0], dimensions.Height));
                        missing = true;
                        used = 1;
                    }
                    break;

                case SolidRectangle:
                case null:
                    // A solid rectangle or a row with no family uses the height as depth, or the
                    // diameter when there is no height.
                    double? depth = dimensions.Height ?? dimensions.Diameter;
                    if (query.Count >= 2)
                    {
                        // The two sizes pair up whichever way round fits better.
                        bool swapped = Off(query[0], width) + Off(query[1], depth) < Off(query[0], depth) + Off(query[1], width);
                        pairs.Add((query[0], swapped ? width : depth));
                        pairs.Add((query[1], swapped ? depth : width));
                        if (query.Count >= 3) pairs.Add((query[2], dimensions.Thickness));
                        used = Math.Min(3, query.Count);
                    }
                    else if (family == SolidRectangle)
                    {
                        // One size for a solid rectangle is taken as a square and compared with
                        // both depth and width.
                        pairs.Add((query[0], depth));
                        pairs.Add((query[0], width));
                        used = 1;
                    }
                    else
                    {
                        pairs.Add((query[0], depth ?? width));
                        used = 1;
                    }
                    break;

                case Chs:
                    // A tube's first number is compared with the diameter, or the height when
                    // there is none; the second with the thickness.
                    pairs.Add((query[0], dimensions.Diameter ?? dimensions.Height));
                    if (query.Count >= 2) pairs.Add((query[1], dimensions.Thickness));
                    used = Math.Min(2, query.Count);
                    break;

                default:
                    // Among the families ranked by dimensions only the round bar lands here; its
                    // one number meets diameter, then height, then width.
                    pairs.Add((query[0], dimensions.Diameter ?? dimensions.Height ?? width));
                    used = 1;
                    break;
            }

            // Only positive measured sizes count. With two or more pairs at least two must be
            // known, and a single pair needs its one value; otherwise the result is null. Any
            // unknown size sets missing.
            var known = pairs.Where(p => p.Stated > 0).Select(p => (p.Wanted, Stated: p.Stated.Value)).ToList();
            if (known.Count == 0 || known.Count < Math.Min(2, pairs.Count)) return null;
            if (known.Count < pairs.Count) missing = true;

            // Query numbers beyond those the family reads cost 0.1 each and rule out exact. A
            // five-number cold-formed query uses four, adding 0.1.
            int unused = query.Count - used;
            double penalty = 0.1 * Math.Max(0, unused);
            bool exact = unused <= 0 && known.All(p => Math.Abs(p.Wanted - p.Stated) < 0.000001);
            // The distance is the average relative difference, the same measure CompareNumbers
            // uses.
            return (known.Average(p => Math.Abs(p.Wanted - p.Stated) / Math.Max(1, Math.Max(Math.Abs(p.Wanted), Math.Abs(p.Stated)))) + penalty,
                exact, missing);

            // This local Off is an absolute difference, used only for choosing orientation. A
            // missing size costs a quarter of double.MaxValue, so a sum of two such costs stays
            // finite.
            double Off(double value, double? size) => size > 0 ? Math.Abs(value - size.Value) : double.MaxValue / 4;
        }

        /// <summary>
        /// A name counts as plainly prefixed when it starts with one of its family's canonical
        /// prefixes, ignoring case, followed directly by a digit: "PL10*200" for a plate, not
        /// "PLT10".
        /// </summary>
        private static bool HasPlainPrefix(string name, string family)
            => family != null && CanonicalPrefixes.TryGetValue(family, out string[] plain)
               && plain.Any(p => name.Length > p.Length && name.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                                 && char.IsDigit(name[p.Length]));

        /// <summary>
        /// Gives the prefix's index in its family's canonical list, or int.MaxValue when the family
        /// has no list or the prefix is not in it. Lower sorts first, so SHS ranks ahead of RHS and
        /// P.
        /// </summary>
        private static int Plain(string prefix, string family)
        {
            int i = family != null && CanonicalPrefixes.TryGetValue(family, out string[] plain)
                ? Array.IndexOf(plain, prefix.ToUpperInvariant())
                : -1;
            return i < 0 ? int.MaxValue : i;
        }

        /// <summary>The parametric prefixes that may build the queried section: the same series first, then the
        /// family, then its alternates; plain sizes also try the solid rectangle.</summary>
        public static List<ParametricPrefixInfo> PrefixesFor(ProfileQuery query, IReadOnlyList<ParametricPrefixInfo> prefixes)
        {
            string series = query.Prefix == null ? null : SeriesKey(query.Prefix);
            bool plainSizes = query.Family == null && query.Prefix == null && query.Words.Count == 0 && query.Numbers.Count == 2;
            // A blank prefix never counts as the same series, and each prefix's family is judged
            // with its own symbol count.
            return prefixes
                .Select(p => (Info: p, Family: FamilyOfParametric(p, p.Symbols.Count),
                    SameSeries: series != null && p.Prefix.Trim().Length > 0 && SeriesKey(p.Prefix.ToUpperInvariant()) == series))
                .Where(p => p.SameSeries
                    || p.Family != null && (p.Family == query.Family || query.AlternateFamilies.Contains(p.Family))
                    || plainSizes && p.Family == SolidRectangle)
                .OrderBy(p => p.SameSeries ? 0 : p.Family == query.Family ? 1 : 2)
                .ThenBy(p => Plain(p.Info.Prefix, p.Family))
                .ThenBy(p => p.Info.Prefix, StringComparer.Ordinal)
                .Select(p => p.Info)
                .ToList();
        }

        /// <summary>
        /// True only for exactly two sizes and nothing else: no family, no prefix and no name
        /// words.
        /// </summary>
        public static bool IsPlainSizes(ProfileQuery query)
            => query.Family == null && query.Prefix == null && query.Words.Count == 0 && query.Numbers.Count == 2;

        /// <summary>Whether two sizes are within 5% of the profile's depth and width, either way round.</summary>
        public static bool NominalSizes(IReadOnlyList<double> sizes, ProfileDimensions dims, string subType)
        {
            // Within 5% of the larger of the two: 200 and 203 pass, since 3 is at most 10.15; 100
            // and 110 do not, since 10 exceeds 5.5.
            bool Near(double expected, double given) => Math.Abs(expected - given) <= 0.05 * Math.Max(expected, given);

            double? depth = dims.Height ?? dims.Diameter;
            double? width = dims.Width ?? (IsSquareSubType(subType) ? depth : null);
            // Depth and width must both be known and positive; a square subtype lends its depth as
            // width.
            if (sizes.Count != 2 || !(depth > 0) || !(width > 0)) return false;
            return Near(sizes[0], depth.Value) && Near(sizes[1], width.Value)
                || Near(sizes[0], width.Value) && Near(sizes[1], depth.Value);
        }

        /// <summary>
        /// True for every query except one whose family is the solid rectangle, including a query
        /// with no family.
        /// </summary>
        public static bool RectangleIsCandidateOnly(ProfileQuery query) => query.Family != SolidRectangle;

        /// <summary>
        /// Builds names to validate for each prefix from PrefixesFor, in that order, up to max
        /// names in all, skipping repeats regardless of case. Each prefix contributes
        /// family-specific forms first, then generic forms. Only the first four are kept, or three
        /// plus the lipless form for a four-number cold-formed query. A query with no sizes gives
        /// no candidates.
        /// </summary>
        public static List<ParametricCandidate> Candidates(ProfileQuery query, IReadOnlyList<ParametricPrefixInfo> prefixes, int max)
        {
            var candidates = new List<ParametricCandidate>();
            if (query.Numbers.Count == 0) return candidates;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sizes are formatted once with Format, so 8.50 reads 8.5 in every name.
            var text = query.Numbers.Select(Format).ToList();

            foreach (var info in PrefixesFor(query, prefixes))
            {
                string prefix = info.Prefix.Trim();
                string family = FamilyOfParametric(info, query.Numbers.Count);
                if (family == SolidRectangle)
                {
                    // Tekla writes the solid rectangle as two sizes joined by '*', tried both ways round.
                    double a = query.Numbers[0];
                    // One size is written as a square, once: 100 gives "100*100".
                    double b = query.Numbers.Count >= 2 ? query.Numbers[1] : a;
                    foreach (var pair in a == b ? new[] { (a, b) } : new[] { (a, b), (b, a) })
                    {
                        string name = prefix + Format(pair.Item1) + "*" + Format(pair.Item2);
                        // A solid-rectangle name carries its meaning; the other forms below carry
                        // none.
                        if (candidates.Count < max && seen.Add(name))
                            candidates.Add(new ParametricCandidate(name, prefix, family, false, Meaning(info, new[] { pair.Item1, pair.Item2 })));
                    }
                    continue;
                }

                var names = new List<string>();
                switch (family)
                {
                    case RoundBar:
                        names.Add(prefix + text[0]);
                        break;
                    case Plate:
                        // Two numbers are written with the smaller one first.
                        if (text.Count >= 2)
                        {
                            // Sizes 10 and 200 give "PL10*200"; the typed order follows among the
                            // generic forms.
                            bool xOrder = query.Numbers[0] <= query.Numbers[1];
                            names.Add(prefix + (xOrder ? text[0] + "*" + text[1] : text[1] + "*" + text[0]));
                        }
                        else names.Add(prefix + text[0]);
                        break;

                    case Chs:
                        // A tube needs two sizes for this form; with one size only the generic
                        // form is tried.
                        if (text.Count >= 2) names.Add(prefix + text[0] + "*" + text[1]);
                        break;
                    case Rhs:
                        if (text.Count == 2)
                        {
                            // Two sizes read as a square section or equal leg. SHS with 100 and 5
                            // tries SHS100*100*5 and then SHS100*5. The generic SHS100*5 repeats
                            // and is skipped, so SHS100-5 is the last of the four kept forms.
                            names.Add(prefix + text[0] + "*" + text[0] + "*" + text[1]);
                            names.Add(prefix + text[0] + "*" + text[1]);
                        }
                        break;

                    case Angle:
                        if (text.Count == 2)
                        {
                            names.Add(prefix + text[0] + "*" + text[0] + "*" + text[1]);
                            names.Add(prefix + text[0] + "*" + text[1]);
                        }
                        break;
                }

                // The generic forms join the sizes in typed order with *, and also with - and X
                // when there is more than one size.
                names.Add(prefix + string.Join("*", text));
                if (text.Count > 1)
                {
                    names.Add(prefix + string.Join("-", text));
                    names.Add(prefix + string.Join("X", text));
                }

                // A four-number lipped or cold-formed name is also tried without its lip.
                string croppedOutput = null;
                // This form keeps height, width and thickness, drops the third number and is
                // flagged as cropped.
                if (text.Count == 4 && (family == LippedChannel || family == ColdFormedChannel || family == ZSection))
                    croppedOutput = prefix + text[0] + "*" + text[1] + "*" + text[3];

                // For prefix C and sizes 200, 75, 20, 2 in a lipped family, the kept names are
                // C200*75*20*2, C200-75-20-2 and C200X75X20X2, then the flagged C200*75*2.
                var all = names.Take(croppedOutput == null ? 4 : 3).Select(name => (Name: name, InLipTriple: false)).ToList();
                if (croppedOutput != null) all.Add((croppedOutput, true));

                foreach (var candidate in all)
                {
                    string name = candidate.Name;
                    bool cropped = candidate.InLipTriple;
                    // Reaching max ends the whole search, not just the current prefix.
                    if (candidates.Count >= max) return candidates;
                    if (!seen.Add(name)) continue;
                    candidates.Add(new ParametricCandidate(name, prefix, family, cropped, null));
                }
            }
            return candidates;
        }

        /// <summary>The symbol names for the given numbers, for example "height 120, width 80"; null when the
        /// catalog carries no symbol for each number.</summary>
        public static string Meaning(ParametricPrefixInfo info, IReadOnlyList<double> values)
        {
            // Needs a symbol for each value, matched by position. The label is the text between
            // the first ( and the last ), trimmed, with underscores turned into spaces and
            // lowercased; without parentheses it is the trimmed symbol. A symbol "h
            // (Total_Height)" with 120 gives "total height 120".
            if (info.Symbols.Count < values.Count) return null;
            var parts = new List<string>();
            for (int i = 0; i < values.Count; i++)
            {
                string symbol = info.Symbols[i];
                int open = symbol.IndexOf('(');
                int close = symbol.LastIndexOf(')');
                string name = open >= 0 && close > open
                    ? symbol.Substring(open + 1, close - open - 1).Trim().Replace('_', ' ').ToLowerInvariant()
                    : symbol.Trim();
                parts.Add(name + " " + Format(values[i]));
            }
            return string.Join(", ", parts);
        }

        public static string RectangleNote(IReadOnlyList<ParametricPrefixInfo> prefixes)
        {
            // Describes the first blank-prefixed solid-rectangle entry: which symbol comes first
            // and what it means.
            var info = prefixes.FirstOrDefault(p => FamilyOfParametric(p, p.Symbols.Count) == SolidRectangle && p.Prefix.Trim().Length == 0);
            if (info == null) return null;
            if (info.Symbols.Count < 2)
                return "Tekla's solid rectangle has no prefix (two sizes joined by *); "
                    + "its catalog entry names no symbols: check which is the height with obdedor_get_profile_properties.";
            // Meaning is called with two zero values only for its labels, and the first word of
            // each label is kept, so "total height" shortens to "total". Its result is not null
            // here, since two symbols exist.
            var meaning = Meaning(info, new double[2]).Split(',').Select(n => n.Trim().Split(' ')[0]).ToList();
            // Takes a symbol's first word, such as h from "h (Total_Height)".
            string Symbol(int i) => info.Symbols[i].Split(' ')[0];
            // The catalog's parameter string is preferred; without one, the note writes the two
            // symbols joined by *.
            return "Tekla's solid rectangle has no prefix and reads "
                + (info.ParameterString ?? Symbol(0) + "*" + Symbol(1))
                + " (" + Symbol(0) + " = " + meaning[0] + ", " + Symbol(1) + " = " + meaning[1]
                + "): the first number is the " + meaning[0] + ".";
        }

        /// <summary>A profile has no material; mentioning one in the query promises attributes it cannot carry.</summary>
        public static string MaterialNote(ProfileQuery query)
            => query.Material == null ? null
                : "A profile has no material: give the part " + (query.Material.StartsWith("a", StringComparison.Ordinal) ? "an" : "a")
                + " " + query.Material + " material (check its name with obdedor_check_catalog; office materials: obdedor_office_catalog).";

        /// <summary>
        /// A prefix alone when it has no symbols, otherwise followed by its symbols joined by
        /// commas.
        /// </summary>
        public static string Syntax(ParametricPrefixInfo info)
            => info.Symbols.Count == 0 ? info.Prefix : info.Prefix + " " + string.Join(", ", info.Symbols);

        /// <summary>
        /// Up to three decimals, no trailing zeros, always with a dot: 100.0 gives "100", 8.5 gives
        /// "8.5" and 1.23456 gives "1.235".
        /// </summary>
        public static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>What was searched for: the query itself for a bare name, else the first word, the series or
        /// the family, followed by the sizes.</summary>
        public static string Describe(ProfileQuery query)
        {
            // When there is no family and the first word equals the whole trimmed text in upper
            // case, the text is echoed as typed. Otherwise the head is the first word when there
            // is no family, else the strict prefix, else the family's words, followed by the
            // sizes: "IPE 200" stays "IPE 200".
            string sizes = string.Join(" x ", query.Numbers.Select(Format));
            if (query.Family == null && query.Words.Count > 0 && query.Words[0] == query.Text.Trim().ToUpperInvariant())
                return query.Text.Trim();
            string head = query.Family == null && query.Words.Count > 0 ? query.Words[0]
                : query.PrefixIsStrict && query.Prefix != null ? query.Prefix
                : FamilyWords(query.Family);
            return sizes.Length == 0 ? head : head + " " + sizes;
        }

        /// <summary>The shape in words, singular and plural, for the families whose sizes say it plainly.</summary>
        public static (string One, string Many)? ShapeWords(ProfileQuery query)
        {
            string Sizes(IEnumerable<double> values) => string.Join(" x ", values.Select(Format));

            var numbers = query.Numbers;
            if (numbers.Count == 0) return null;
            // Two sizes, or three whose first two are equal, read as a square section or equal
            // angle: RHS with 100 and 5 gives "100 x 100 x 5 square hollow section". 100 x 50 x 5
            // gives a rectangular or unequal one. A tube is described with one or two sizes and a
            // round bar with exactly one; other counts give null.
            switch (query.Family)
            {
                case Rhs:
                    if (numbers.Count == 2 || numbers.Count == 3 && numbers[0] == numbers[1])
                        return WithPlural(Sizes(new[] { numbers[0], numbers[0], numbers[numbers.Count - 1] }) + " square hollow section");
                    if (numbers.Count == 3)
                        return WithPlural(Sizes(numbers) + " rectangular hollow section");
                    return null;
                case Angle:
                    if (numbers.Count == 2 || numbers.Count == 3 && numbers[0] == numbers[1])
                        return WithPlural(Sizes(new[] { numbers[0], numbers[0], numbers[numbers.Count - 1] }) + " equal angle");
                    if (numbers.Count == 3)
                        return WithPlural(Sizes(numbers) + " unequal angle");
                    return null;
                case Chs:
                    if (numbers.Count <= 2)
                        return WithPlural(Sizes(numbers) + " circular hollow section");
                    return null;
                case RoundBar:
                    if (numbers.Count == 1)
                        return WithPlural(Sizes(numbers) + " mm round bar");
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Names the caller marked as lacking a lip get the lip note instead of their meaning.
        /// </summary>
        private static string ParametricList(IReadOnlyList<string> names, HashSet<string> lipless, IReadOnlyDictionary<string, string> meanings = null)
            => string.Join(", ", names.Select(n => lipless.Contains(n)
                ? n + " (the name carries no lip size: check the lip with obdedor_get_profile_properties)"
                : WithMeaning(n, meanings)));

        private static string WithMeaning(string name, IReadOnlyDictionary<string, string> meanings)
            => meanings != null && meanings.TryGetValue(name, out string meaning) ? name + " (" + meaning + ")" : name;

        /// <summary>
        /// Each shorter overload passes null for what it leaves out, ending in the full Message
        /// below.
        /// </summary>
        public static string Message(ProfileQuery query, IReadOnlyList<ProfileSearchHit> hits,
            IReadOnlyList<string> validatedParametric, string nameItself)
            => Message(query, hits, validatedParametric, nameItself, null);

        public static string Message(ProfileQuery query, IReadOnlyList<ProfileSearchHit> hits,
            IReadOnlyList<string> validatedParametric, string nameItself, IReadOnlyCollection<string> namesWithoutLip)
            => Message(query, hits, validatedParametric, nameItself, namesWithoutLip, null);

        public static string Message(ProfileQuery query, IReadOnlyList<ProfileSearchHit> hits,
            IReadOnlyList<string> validatedParametric, string nameItself, IReadOnlyCollection<string> namesWithoutLip,
            IReadOnlyDictionary<string, string> meanings)
            => Message(query, hits, validatedParametric, nameItself, namesWithoutLip, meanings, null);

        public static string Message(ProfileQuery query, IReadOnlyList<ProfileSearchHit> hits,
            IReadOnlyList<string> validatedParametric, string nameItself, IReadOnlyCollection<string> namesWithoutLip,
            IReadOnlyDictionary<string, string> meanings, IReadOnlyList<string> rectangleCandidates)
        {
            // The rectangle note, when there is one, always follows the main text.
            string outcome = MessageWithNames(query, hits, validatedParametric, nameItself, namesWithoutLip, meanings);
            string rectangle = RectangleCandidateNote(rectangleCandidates, meanings);
            return rectangle == null ? outcome : outcome.Length == 0 ? rectangle : outcome + " " + rectangle;
        }

        /// <summary>
        /// Null or empty candidates give no note. Several are joined with " / " and take the plural
        /// verb.
        /// </summary>
        public static string RectangleCandidateNote(IReadOnlyList<string> names, IReadOnlyDictionary<string, string> meanings)
        {
            if (names == null || names.Count == 0) return null;
            string listed = string.Join(" / ", names.Select(n => WithMeaning(n, meanings)));
            return "Also a candidate: " + listed + " " + (names.Count == 1 ? "validates" : "validate")
                + " as Tekla's solid rectangle, a SOLID block (a timber section or a solid bar), not a rolled or hollow steel section: "
                + "only for timber (with a timber material) or a solid bar. For a steel member take a steel section of these sizes, "
                + "and ask the engineer when unsure which is meant.";
        }

        /// <summary>Names found by name only are listed apart, with no claim about their family or sizes.</summary>
        private static string MessageWithNames(ProfileQuery query, IReadOnlyList<ProfileSearchHit> hits,
            IReadOnlyList<string> validatedParametric, string nameItself, IReadOnlyCollection<string> namesWithoutLip,
            IReadOnlyDictionary<string, string> meanings)
        {
            // At most six name-only hits are listed. They are removed from the hits MessageCore
            // sees, so they never count as size matches or near misses.
            var byName = hits.Where(h => h.Match == "name only").Select(h => h.Name).Take(6).ToList();
            string note = byName.Count == 0 ? null : "Matched by name only (family and sizes not confirmed): "
                + string.Join(", ", byName) + "; read their sizes with obdedor_get_profile_properties.";
            string outcome = MessageCore(query, hits.Where(h => h.Match != "name only").ToList(),
                validatedParametric, nameItself, namesWithoutLip, meanings, byName.Count > 0);
            return note == null ? outcome : outcome.Length == 0 ? note : outcome + " " + note;
        }

        /// <summary>
        /// Writes the reply for the first case that applies, in order: size matches, the typed name
        /// being valid itself, validated parametric names, then near misses by family. Only the
        /// opening sentence about nameItself can come before any of them.
        /// </summary>
        private static string MessageCore(ProfileQuery query, IReadOnlyList<ProfileSearchHit> hits,
            IReadOnlyList<string> validatedParametric, string nameItself, IReadOnlyCollection<string> namesWithoutLip,
            IReadOnlyDictionary<string, string> meanings, bool foundByName)
        {
            // A blank name is treated as no name.
            nameItself = string.IsNullOrWhiteSpace(nameItself) ? null : nameItself;
            var lipless = new HashSet<string>(namesWithoutLip ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var parts = new List<string>();
            string described = Describe(query);
            if (nameItself != null) parts.Add("'" + nameItself + "' is itself a valid name in this catalog.");

            // Only the first six matches are printed.
            var matching = hits.Where(h => h.Match == "exact" || h.Match == "given sizes match").Select(h => h.Name).ToList();
            if (matching.Count > 0)
            {
                bool anyExact = hits.Any(h => h.Match == "exact");
                var shape = ShapeWords(query);

                // A validated parametric name with the family's plain prefix leads over library names.
                string plainName = query.Prefix == null ? validatedParametric.FirstOrDefault(n => HasPlainPrefix(n, query.Family)) : null;
                if (plainName != null && !matching.Any(n => HasPlainPrefix(n, query.Family)))
                {
                    parts.Add(plainName + " is the plain name of a " + described + " and validates in this catalog. Library names of the same size: "
                        + string.Join(", ", matching.Take(6)) + ".");
                    var others = validatedParametric.Where(n => !string.Equals(n, plainName, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (others.Count > 0) parts.Add("Other parametric names that validate: " + ParametricList(others, lipless) + ".");
                    return string.Join(" ", parts);
                }

                string listed = string.Join(", ", matching.Take(6));
                // The shape phrase replaces the family phrase only when no hit is exact and the
                // query had no prefix or a generic one. "SHS 100x5" with size matches only then
                // reads as "... is a 100 x 100 x 5 square hollow section".
                if (!anyExact && shape.HasValue && (query.Prefix == null || GenericPrefixes.Contains(query.Prefix)))
                    parts.Add(matching.Count == 1
                        ? listed + " is a " + shape.Value.One + " in this catalog."
                        : listed + " are " + shape.Value.Many + " in this catalog.");
                else
                    parts.Add("Matching " + described + ": " + listed + ".");

                if (validatedParametric.Count > 0)
                    parts.Add("Parametric names that also validate: " + ParametricList(validatedParametric, lipless, meanings) + ".");
                return string.Join(" ", parts);
            }

            // A valid typed name with no size matches gets no further advice, so the reply ends
            // there.
            if (nameItself != null) return string.Join(" ", parts);

            if (validatedParametric.Count > 0)
            {
                // Parametric names are split by whether the caller marked them as lacking a lip;
                // both groups go into one sentence.
                var withLip = validatedParametric.Where(v => !lipless.Contains(v)).ToList();
                var withoutLip = validatedParametric.Where(lipless.Contains).ToList();
                var clauses = new List<string>();
                if (withLip.Count > 0)
                    clauses.Add("the parametric name " + string.Join(" / ", withLip.Select(n => WithMeaning(n, meanings))) + " validates in this catalog");
                if (withoutLip.Count > 0)
                    clauses.Add(string.Join(" / ", withoutLip) + " " + (withoutLip.Count == 1 ? "validates" : "validate")
                        + " (the name carries no lip size: check the lip with obdedor_get_profile_properties)");
                parts.Add("For " + described + ", " + string.Join("; ", clauses)
                    + " (a parametric name; no fixed library profile has these sizes). Use it, and confirm its dimensions with obdedor_get_profile_properties.");
                return string.Join(" ", parts);
            }

            // sameFamily holds every remaining label except other family; at this point that means
            // the nearest-size, same-series and unconfirmed rows.
            var sameFamily = hits.Where(h => h.Match != "other family").ToList();
            var otherFamily = hits.Where(h => h.Match == "other family").ToList();
            // When the only hits were name-only ones, this returns an empty string, and
            // MessageWithNames prints the name-only note alone.
            if (sameFamily.Count == 0 && otherFamily.Count == 0 && foundByName) return string.Empty;

            if (sameFamily.Count > 0 && query.Family == null)
                parts.Add("Nothing in this catalog is " + described + ". The nearest by size (any family) are "
                    + string.Join(", ", sameFamily.Take(5).Select(h => h.Name)) + ". Ask the engineer before using one.");
            else if (sameFamily.Count > 0)
                parts.Add("No " + described + " in this catalog. The nearest of the same family are "
                    + string.Join(", ", sameFamily.Take(5).Select(h => h.Name)) + ". Ask the engineer before using another size.");
            else if (otherFamily.Count > 0)
                parts.Add("No " + FamilyWords(query.Family)
                    + (query.PrefixIsStrict && query.Prefix != null ? " (series " + query.Prefix + ")" : string.Empty)
                    + " in this catalog at all. The nearest by size are in OTHER families: "
                    + string.Join(", ", otherFamily.Take(5).Select(h => h.Name + " (" + FamilyWords(h.Family) + ")"))
                    + ". Another family is a design change: ask the engineer before substituting any of them.");
            else
                parts.Add("Nothing in this catalog matches " + described + ". Ask the engineer for the profile name.");

            // Every near-miss or no-match reply ends with this warning; the earlier returns leave
            // it out.
            parts.Add("Do not substitute another family (e.g. a UPN for a cold-formed C) without asking.");
            return string.Join(" ", parts);
        }
    }
}
