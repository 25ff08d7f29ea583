using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>What the tool read from the open model, and nothing more.</summary>
    /// <remarks>
    /// Bolt-standard texts, profiles and material grades arrive as counts per name,
    /// beside the project's country and region and the model's unit.
    /// </remarks>
    public sealed record ExecutionEvidence(
        string Country,
        string Region,
        IReadOnlyDictionary<string, int> BoltStandards,
        IReadOnlyDictionary<string, int> Profiles,
        IReadOnlyDictionary<string, int> Materials,
        string Units = null)
    {
        public static readonly ExecutionEvidence Empty = new ExecutionEvidence(
            null, null,
            new Dictionary<string, int>(),
            new Dictionary<string, int>(),
            new Dictionary<string, int>());
    }

    /// <summary>A suggestion for the execution standard, never a decision.</summary>
    /// <remarks>
    /// <paramref name="Suggestion"/> is "en1090-2", "aisc303", or null when the tool
    /// declines to suggest. Confidence is "high", "medium", "low", or "none".
    /// <paramref name="Evidence"/> is the account of what was read and how it decided,
    /// in reading order.
    /// </remarks>
    public sealed record ExecutionSuggestion(
        string Suggestion,
        string Confidence,
        IReadOnlyList<string> Evidence);

    /// <summary>
    /// Suggests the execution standard a blueprint should assume from what a model says:
    /// project info, bolt standards, profile catalogs, material grades, units.
    /// </summary>
    public static class ExecutionStandardDetector
    {
        public const string En = "en1090-2";
        public const string Aisc = "aisc303";

        // A group of evidence names a standard only when it leans this strongly (80%).
        private const double Lean = 0.8;

        /// <summary>
        /// A country value normalized for the country test: case, outer space, and tonos
        /// are evidence of nothing about which execution tradition a model sits in
        /// ("Ελλάδα" and "ΕΛΛΆΔΑ" are the same Greek spelling), while blanks inside a
        /// name are data, so the inner whitespace is only squeezed to one space.
        /// </summary>
        internal static string CountryKey(string text)
        {
            // Lower-casing comes before the FormD split so accented capitals fold like their small
            // letters; the outer trim runs before anything else, so a blank country always yields
            // an empty key.
            string folded = (text ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(folded.Length);
            foreach (char ch in folded)
            {
                // Dropping non-spacing marks removes tonos and other accents, so "Ελλάδα" and
                // "ελλαδα" give the same key, and "Österreich" gives "osterreich".
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                // A final sigma is not a third spelling to a reader of the value.
                sb.Append(ch == 'ς' ? 'σ' : ch);
            }
            // Recomposing to FormC leaves any letters that still carry marks in one form before
            // the sets are searched; the inner runs of whitespace become a single space, so
            // "united   states" still matches.
            return Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormC), @"\s+", " ");
        }

        /// <summary>Reads the evidence; a dead source arrives as nothing, with its note.</summary>
        public static ExecutionSuggestion Detect(ExecutionEvidence evidence)
        {
            List<string> notes = new List<string>();
            List<string> votes = new List<string>();
            bool mixed = false;

            // Project Info country.
            string country = (evidence.Country ?? string.Empty).Trim();
            string countryLean = null;
            string countryKey = CountryKey(country);
            // The country is tested as a key in both sets, but the note quotes the trimmed text as
            // it was entered.
            if (EnCountries.Contains(countryKey)) countryLean = En;
            else if (AiscCountries.Contains(countryKey)) countryLean = Aisc;
            if (country.Length == 0)
            {
                notes.Add("The project info has no country; it gives no hint.");
            }
            else if (countryLean == null)
            {
                notes.Add("Country '" + country + "' has no default execution standard here; it gives no hint.");
            }
            else
            {
                // Only a recognised country votes; an unknown or empty country adds a note and
                // nothing else.
                notes.Add("Country '" + country + "' points to " + ExecutionStandards.Words(countryLean) + ".");
                votes.Add(countryLean);
            }

            // Bolt standards of the model's bolt groups.
            Vote("bolt standards", evidence.BoltStandards, ClassifyBolt, "bolt groups", notes, votes, ref mixed);

            // Profiles.
            Vote("profiles", evidence.Profiles, ClassifyProfile, "members", notes, votes, ref mixed);

            // Material grades.
            Vote("material grades", evidence.Materials, ClassifyMaterial, "members", notes, votes, ref mixed);

            // Units: a hint only, never a vote of its own.
            string unit = evidence.Units;
            // "ft" is taken as an inch-family unit too; this only adds a note and never changes a
            // vote or the confidence.
            if (unit != null && (unit.Trim().ToLowerInvariant() == "inch"
                || unit.Trim().ToLowerInvariant() == "inches"
                || unit.Trim().ToLowerInvariant() == "in"
                || unit.Trim().ToLowerInvariant() == "ft"))
                notes.Add("The model works in inches; that leans to AISC practice, but it does not vote alone.");

            if (votes.Count == 0)
            {
                notes.Add("No suggestion: nothing in the model points one way.");
                return new ExecutionSuggestion(null, "none", notes);
            }
            if (mixed)
            {
                notes.Add("No suggestion: the evidence is mixed.");
                return new ExecutionSuggestion(null, "none", notes);
            }
            // A single vote of each kind already counts as disagreement, even when every group on
            // its own leaned clearly.
            if (votes.Distinct().Count() > 1)
            {
                notes.Add("No suggestion: the groups of evidence disagree.");
                return new ExecutionSuggestion(null, "none", notes);
            }
            // Once the lists pass the check above, every vote names the same standard, so the
            // count is the number of groups that agreed. The country, bolt, profile and material
            // groups give at most four votes; units never vote.
            int distinct = votes.Count;
            // Four or three agreeing groups give "high", two give "medium", and one alone gives
            // "low".
            string confidence = distinct >= 3 ? "high" : distinct == 2 ? "medium" : "low";
            return new ExecutionSuggestion(votes[0], confidence, notes);
        }

        private static string Cap(string s)
        {
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// A bolt-standard text as one standard's shape, or null when it is neither or both.
        /// Text that merely mentions a number ("300W of lighting") is no bolt standard, and
        /// "10.9" is never classified: it is a strength class both standards allow.
        /// </summary>
        internal static string ClassifyBolt(string name)
        {
            string n = (name ?? string.Empty).Trim();
            if (n.Length == 0) return null;
            // Both patterns are tested so a text holding numbers from both standards gives null
            // and no vote.
            bool en = EnBolt.IsMatch(n);
            bool aisc = AiscBolt.IsMatch(n);
            if (en && !aisc) return En;
            if (aisc && !en) return Aisc;
            return null;
        }

        /// <summary>A profile name as one standard's catalog shape, or null.</summary>
        internal static string ClassifyProfile(string name)
        {
            // Every space is removed, so "W 12x26" is read as "W12x26"; the AISC regex has no \s,
            // so it needs this.
            string n = (name ?? string.Empty).Trim().Replace(" ", string.Empty);
            if (n.Length == 0) return null;
            // AISC is tested first, and its pattern needs a "<digits>x<digit>" shape, so a bare
            // "HE200" or "L50" falls through to the EN test.
            if (AiscProfile.IsMatch(n)) return Aisc;
            if (EnProfile.IsMatch(n)) return En;
            return null;
        }

        /// <summary>A material grade as one standard's notation, or null.</summary>
        internal static string ClassifyMaterial(string name)
        {
            string n = (name ?? string.Empty).Trim();
            if (n.Length == 0) return null;
            // As with bolts, a grade that fits both notations is left unclassified rather than
            // given to either side.
            bool en = EnMaterial.IsMatch(n);
            bool aisc = AiscMaterial.IsMatch(n);
            if (en && !aisc) return En;
            if (aisc && !en) return Aisc;
            return null;
        }

        private static void Vote(string name, IReadOnlyDictionary<string, int> counts,
            Func<string, string> classify, string unit,
            List<string> notes, List<string> votes, ref bool mixed)
        {
            int en = 0, aisc = 0, other = 0;
            foreach (var kv in counts)
            {
                string key = kv.Key;
                int count = kv.Value;
                // Zero or negative counts are skipped, so they add to no tally, not even to
                // "other".
                if (count <= 0) continue;
                string standard = classify(key);
                if (standard == En) en += count;
                else if (standard == Aisc) aisc += count;
                else other += count;
            }
            // Names that fit neither standard, or both, never enter the share; only EN and AISC
            // matches do.
            int decided = en + aisc;
            if (decided == 0)
            {
                // An empty dictionary and one whose names all classify as neither give different
                // notes; either way the group casts no vote and does not set mixed.
                notes.Add(counts.Count == 0
                    ? "No " + name + " were read."
                    : string.Format("None of the {0} ({1} {2}) is typical of one standard.", name, other, unit));
                return;
            }
            int major = Math.Max(en, aisc);
            // With 8 EN and 2 AISC the share is 8/10 = 0.8, which reaches Lean and votes EN; 7 and
            // 3 give 0.7, which marks the evidence mixed.
            if ((double)major / decided >= Lean)
            {
                // A tie cannot reach 0.8, so the ">=" here only chooses between sides that are
                // already unequal.
                string standard = en >= aisc ? En : Aisc;
                notes.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1} of {2} {3} are typical of {4} practice.",
                    Cap(name), major, decided, unit, standard == En ? "EN" : "AISC"));
                votes.Add(standard);
            }
            else
            {
                notes.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: mixed ({1} EN-typical, {2} AISC-typical {3}).", Cap(name), en, aisc, unit));
                // A mixed group stops the whole suggestion, even when every other group agrees.
                mixed = true;
            }
        }

        /// <summary>
        /// Country names, native spellings and codes of the EN/Eurocode tradition.
        /// </summary>
        private static readonly HashSet<string> EnCountries = new HashSet<string>(
            new string[]
            {
                "austria","at","aut","belgium","be","bel","bulgaria","bg","bgr","croatia","hr","hrv",
                "cyprus","cy","cyp","czechia","czech republic","cz","cze","denmark","dk","dnk",
                "estonia","ee","est","finland","fi","fin","france","fr","fra","germany","deutschland",
                "de","deu","greece","hellas","gr","grc","hungary","hu","hun","ireland","ie","irl",
                "italy","it","ita","latvia","lv","lva","lithuania","lt","ltu","luxembourg","lu","lux",
                "malta","mt","mlt","netherlands","the netherlands","holland","nl","nld","poland","pl","pol",
                "portugal","pt","prt","romania","ro","rou","slovakia","sk","svk","slovenia","si","svn",
                "spain","es","esp","sweden","se","swe","iceland","is","isl","liechtenstein","li","lie",
                "norway","no","nor","united kingdom","uk","gb","gbr","great britain","england","scotland",
                "wales","northern ireland","switzerland","ch","che","turkey","turkiye","tr","tur",
                "serbia","rs","srb","north macedonia","mk","mkd","albania","al","alb","bosnia and herzegovina",
                "ba","bih","montenegro","me","mne",
                "ελλαδα","ελλασ","ελληνικη δημοκρατια","κυπροσ"
                , "osterreich","oesterreich","belgie","belgique","belgien","българия","hrvatska","cesko","ceska republika",
                "danmark","eesti","suomi","allemagne","germania","italia","magyarorszag","eire","latvija","lietuva",
                "letzebuerg","nederland","polska","romania","slovensko","slovenija","espana","sverige","island",
                "norge","schweiz","suisse","svizzera","србија","srbija","shqiperia","crna gora","bosna i hercegovina",
                "grece","griechenland","grecia"
            },
            StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> AiscCountries = new HashSet<string>(
            new string[]
            {
                "united states","united states of america","usa","us","u.s.","u.s.a.","america","puerto rico","pr","pri",
                "ηπα","estados unidos","etats-unis","vereinigte staaten","stati uniti"
            },
            StringComparer.OrdinalIgnoreCase);

        // EN: ISO/DIN bolt, nut and washer standard numbers, and the HV high-strength marking.
        private static readonly System.Text.RegularExpressions.Regex EnBolt = new System.Text.RegularExpressions.Regex(
            @"(?<![0-9])(4014|4016|4017|4032|7990|15048|14399|8765|8676|933|931|6914|6915|6916)(?![0-9])|\bHV\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Each designation is matched with or without a space or hyphen after the letter, such as
        /// "A325", "A 325" or "A-325".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex AiscBolt = new System.Text.RegularExpressions.Regex(
            @"\bA\s*-?\s*(325|490|307|449|563)|\bF\s*-?\s*(3125|1852|2280|436|844)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly System.Text.RegularExpressions.Regex EnProfile = new System.Text.RegularExpressions.Regex(
            @"^(IPE|IPN|UPE|UPN|HEA|HEB|HEM|HE|HD|HL|UB|UC|UBP|PFC|SHS|RHS|CHS|RSJ)\s*[0-9]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly System.Text.RegularExpressions.Regex AiscProfile = new System.Text.RegularExpressions.Regex(
            @"^(W|WT|M|S|HP|MC|C|HSS|PIPE|ST|MT|L)[0-9]+(\.[0-9]+)?[xX][0-9]",
            RegexOptions.CultureInvariant);

        private static readonly System.Text.RegularExpressions.Regex EnMaterial = new System.Text.RegularExpressions.Regex(
            @"^(S\s*(185|235|275|355|420|450|460)|Fe\s*(360|430|510)|EN\s*10025)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Anchored at the start of the grade, and no further digit may follow the number.
        private static readonly System.Text.RegularExpressions.Regex AiscMaterial = new System.Text.RegularExpressions.Regex(
            @"^(ASTM\s*)?A\s*-?\s*(36|529|572|588|709|913|992|500|501|53|1085|242|618)(?![0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
