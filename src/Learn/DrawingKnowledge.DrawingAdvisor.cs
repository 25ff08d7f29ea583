using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// Reads a model's own drawings against the practice of their family and says how a new drawing would follow it.
    /// A family is drawings built the same way: type and name; a model's general arrangement drawings form one family.
    /// The advisor reports what the model printed, with the counts, and leaves the reading to the person.
    /// </summary>
    public static class DrawingAdvisor
    {
        /// <summary>A pattern needs this many drawings in its family.</summary>
        public const int MinFamilyForPattern = 5;

        /// <summary>The smallest count of marks or dimension sets every fully read drawing of a family must carry before one without any is noted.</summary>
        private const double NoneWorthNoting = 5;

        /// <summary>How far a level named in a GA's name may lie outside a printed plan's range and still count as shown.</summary>
        private const double LevelToleranceMm = 100;

        /// <summary>A run of letters this long or longer is checked for a likely misspelling.</summary>
        private const int MinWordForSpelling = 6;

        /// <summary>Building words to catch misspellings of.</summary>
        private static readonly HashSet<string> Vocabulary = new HashSet<string>(StringComparer.Ordinal)
        {
            "SECTION", "SECTIONS", "ELEVATION", "ELEVATIONS", "DETAIL", "DETAILS", "BUILDING", "BUILDINGS",
            "TRUSS", "TRUSSES", "PURLIN", "PURLINS", "COLUMN", "COLUMNS", "BRACING", "BRACINGS",
            "ANCHOR", "ANCHORS", "FOUNDATION", "FOUNDATIONS", "FLOOR", "FLOORS", "LEVEL", "LEVELS",
            "GIRDER", "GIRDERS", "FRAME", "FRAMES", "RAFTER", "RAFTERS", "HAUNCH", "HAUNCHES",
            "STAIR", "STAIRS", "PLATE", "PLATES", "MEZZANINE", "ASSEMBLY", "GENERAL", "ARRANGEMENT",
            "SECONDARY", "PRIMARY"
        };

        /// <summary>
        /// Every profile family matched by the family name, or by the part's assembly, name or profile. Empty when nothing matches.
        /// </summary>
        public static List<(DrawingFamily Family, string MatchedBy)> FindFamilies(DrawingProfile profile, string type, string family, DrawingMainPart part)
        {
            var found = new List<(DrawingFamily Family, string MatchedBy)>();

            // "GA" names the model's family of general arrangement drawings, whatever it is called.
            if (!string.IsNullOrWhiteSpace(family))
            {
                string wanted = family.Trim();
                bool isGa = string.Equals(wanted, "GA", StringComparison.OrdinalIgnoreCase);
                // With "GA", every family of type G matches, whatever its name; other text matches
                // a family by name, ignoring case. Because && binds tighter than ||, a family
                // named "GA" matches too.
                Add(profile.Families.Where(f => isGa && f.Type == "G" || string.Equals(f.Name, wanted, StringComparison.OrdinalIgnoreCase)), "the family name");
            }

            if (part != null)
            {
                // The assembly name only reaches assembly and cast unit families. Part name and
                // profile never reach a GA.
                Add(profile.Families.Where(f => (f.Type == "A" || f.Type == "C") && NameMatches(f, part.Assembly)), "the assembly name");
                Add(profile.Families.Where(f => f.Type != "G" && NameMatches(f, part.Name)), "the part name");
                Add(profile.Families.Where(f => f.Type != "G" && f.Profiles.Any(p => string.Equals(p.Name, part.Profile, StringComparison.OrdinalIgnoreCase))), "the profile");
            }
            return found;

            void Add(IEnumerable<DrawingFamily> families, string how)
            {
                // A family that an earlier match already took is not added again, so it keeps the
                // first reason found. The order of the Add calls sets which reason a family
                // reports.
                foreach (var f in families.Where(f => type == null || f.Type == type))
                    if (!found.Any(x => ReferenceEquals(x.Family, f)))
                        found.Add((f, how));
            }
        }

        internal static bool NameMatches(DrawingFamily f, string name)
            => !string.IsNullOrWhiteSpace(name) && string.Equals(f.Name, name.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>How a drawing like these would be set out, from the practice of its own model.</summary>
        public static DrawingSuggestion Suggest(DrawingProfile profile, DrawingFamily family, string matchedBy, DrawingMainPart part)
        {
            // A GA gets no scale or view set of its own; its sheets are listed from the profile instead.
            bool ga = family.Type == "G";
            var d = new DrawingSuggestion
            {
                Type = family.Type,
                Family = family.Name,
                MatchedBy = matchedBy,
                BasedOn = family.Count,
                Sheet = Choice(family.Sheets, family.Count),
                Scale = ga ? null : Choice(family.Scales, family.Count),
                Views = ga ? null : Choice(family.ViewSets, family.Count),
                Sections = family.Sections != null && family.Sections.Max > 0 ? family.Sections : null,
                Details = family.Details != null && family.Details.Max > 0 ? family.Details : null,
                Marks = family.Marks, DimensionSets = family.DimensionSets,
                ReadInFull = family.DeepRead,
                MarkContents = NullIfEmpty(family.MarkContents.Select(c => c.Name)),
                SettingsFiles = NullIfEmpty(family.SettingsFiles),
                ViewSettingsSeen = NullIfEmpty(family.ViewSettingsSeen.Select(c => $"{c.Name} ({c.Count} of {family.Count})")),
                Examples = NullIfEmpty(family.Examples)
            };
            if (ga)
            {
                // Each of the model's GA sheets with what is on them and at what scale.
                d.GaSheets = NullIfEmpty(profile.GaSheets.Select(GaSheetLine));
                d.GaScales = NullIfEmpty(profile.GaScales.Select(c => $"{c.Name} x{c.Count}"));
            }

            // A part with no length gives no sheet advice at all, rather than a message.
            d.SheetForLength = part?.LengthMm is double len ? SheetForLength(family, len) : null;

            if (family.Count < MinFamilyForPattern)
                d.Notes.Add($"Only {Word(family.Count)} of this family: too few to call anything a pattern.");
            if (family.Marks != null)
                d.Notes.Add($"Marks and dimension sets are a rough size from {Word(family.DeepRead)} read in full; a different sample moves them a lot. Read a number here as a size, not a target.");
            // The note is raised when half or more of the family was saved after creation: 3 of 6
            // counts, 2 of 5 does not.
            if (family.Count > 0 && family.EditedAfterCreate * 2 >= family.Count)
                d.Notes.Add($"{family.EditedAfterCreate} of {family.Count} were saved after they were created, so expect hand work after the settings. What the hand work was cannot be read.");
            if (family.SettingsFiles.Count == 0)
                d.Notes.Add(ga
                    ? "The model holds no saved GA settings, so this practice is in the sheets alone."
                    : $"No saved settings file describes itself as {family.Name}: sheet, scale and views have to be set some other way.");
            if (ga)
                d.Notes.Add("Creating a GA like these: obdedor_create_ga_drawing makes front, top, end and 3D views, plans at a level and elevations on a grid line (views objects), with splitBy for one sheet per phase, level or grid line; sections and details are not added by it (known-issues #284).");
            return d;
        }

        private static DrawingChoice Choice(List<DrawingNamedCount> counts, int total)
        {
            // An empty list or a zero total gives no choice, and this also guards the division
            // below.
            if (counts.Count == 0 || total == 0) return null;
            double share = (double)counts[0].Count / total;
            return new DrawingChoice
            {
                Value = counts[0].Name,
                Count = counts[0].Count,
                Of = total,
                Strength = total < MinFamilyForPattern ? "few drawings" : share >= 0.8 ? "settled" : share >= 0.6 ? "usual" : "no clear pattern",
                Others = NullIfEmpty(counts.Skip(1).Take(3).Select(c => $"{c.Name} {(int)Math.Round(100.0 * c.Count / total)}%"))
            };
        }

        /// <summary>What length says about the sheet, from the ranges of length each sheet of the family has carried.</summary>
        public static string SheetForLength(DrawingFamily family, double lengthMm)
        {
            string length = Mm(lengthMm);
            if (family.LengthBySheet.Count == 0)
                return $"No lengths were read for this family, so {length} mm says nothing about the sheet.";
            // Both ends of the range count. A length held by more than one sheet's range gets no
            // single sheet.
            var holds = family.LengthBySheet.Where(s => lengthMm >= s.MinMm && lengthMm <= s.MaxMm).ToList();
            if (holds.Count == 0)
            {
                // The list has at least one entry here, since the empty case returned above, so
                // First cannot throw.
                var longest = family.LengthBySheet.OrderByDescending(s => s.MaxMm).First();
                return $"No sheet of this family has carried {length} mm; the longest was {Mm(longest.MaxMm)} mm on {longest.Sheet}.";
            }
            if (holds.Count > 1)
                // Overlapping ranges: the same length has run to different sheets.
                return $"{length} mm lies in the ranges of {string.Join(", ", holds.Select(s => $"{s.Sheet} ({Mm(s.MinMm)}-{Mm(s.MaxMm)} mm)"))}: length does not decide the sheet here.";
            return $"{length} mm lies only in the range of {holds[0].Sheet} ({Mm(holds[0].MinMm)}-{Mm(holds[0].MaxMm)} mm, {holds[0].Count} drawing(s)).";
        }

        /// <summary>A saved GA sheet from the profile: mark, name, sheet and its kinds of view with their scales.</summary>
        private static string GaSheetLine(DrawingGaSheet sheet)
        {
            var kinds = sheet.Views.GroupBy(v => DrawingProfileBuilder.GaViewKind(v) + (v.Scale is double s ? " " + DrawingProfileBuilder.ScaleText(s) : string.Empty)).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key);
            return sheet.Mark + " " + sheet.Name + ": " + sheet.Sheet + ", " + string.Join(", ", kinds) + ".";
        }

        public static List<DrawingFinding> Check(IReadOnlyList<DrawingReadout> drawings, DrawingProfile profile)
            => Check(drawings, profile, null);

        public static List<DrawingFinding> Check(IReadOnlyList<DrawingReadout> drawings, DrawingProfile profile, IReadOnlyDictionary<string, int> shopWelds)
            => Check(drawings, profile, shopWelds, false);

        /// <summary>
        /// The model's own drawings, each checked and read against its family, plus the gaps in numbered GA sheet sets. Worst first.
        /// </summary>
        /// <param name="shopWelds">
        /// Shop welds keyed by drawing guid, from the model; null when the caller has none, which is not the same as zero.
        /// </param>
        /// <param name="partWeldMarks">Also expect weld marks from part drawings.</param>
        public static List<DrawingFinding> Check(IReadOnlyList<DrawingReadout> drawings, DrawingProfile profile, IReadOnlyDictionary<string, int> shopWelds, bool partWeldMarks)
        {
            var findings = new List<DrawingFinding>();
            foreach (var d in drawings)
                findings.AddRange(CheckOne(d, profile, shopWelds != null && shopWelds.TryGetValue(d.Guid, out int w) ? (int?)w : null, partWeldMarks));
            // Sheet sets are read across drawings, so they are checked once for the whole set.
            findings.AddRange(CheckSheetSets(drawings));
            // Orders findings by severity with problem first, then differs, then note. OrderBy is
            // stable, so findings of the same severity keep the order they were added in. A
            // severity outside the list gets index -1 and sorts ahead of all of them.
            return findings.OrderBy(f => Array.IndexOf(new[] { "problem", "differs", "note" }, f.Severity)).ToList();
        }

        public static List<DrawingFinding> CheckOne(DrawingReadout drawing, DrawingProfile profile)
            => CheckOne(drawing, profile, null);

        public static List<DrawingFinding> CheckOne(DrawingReadout drawing, DrawingProfile profile, int? shopWelds)
            => CheckOne(drawing, profile, shopWelds, false);

        /// <param name="shopWelds">Shop welds in the model for this drawing's main part; null when the caller did not supply them.</param>
        /// <param name="partWeldMarks">Also expect weld marks from part drawings; see <see cref="ShowsWeldMarks(DrawingReadout, bool)"/>.</param>
        public static List<DrawingFinding> CheckOne(DrawingReadout drawing, DrawingProfile profile, int? shopWelds, bool partWeldMarks)
        {
            var findings = new List<DrawingFinding>();
            void Add(string severity, string kind, string message) => findings.Add(new()
            {
                Drawing = drawing.Type + " " + drawing.Mark,
                Name = drawing.Name,
                Severity = severity,
                Kind = kind,
                Message = message
            });

            CheckStatus(drawing, Add);

            var printed = DrawingProfileBuilder.PrintedViews(drawing).ToList();
            // A drawing with no views at all is not reported here; only one whose views all sit
            // off the sheet.
            if (drawing.Views.Count > 0 && printed.Count == 0)
                Add("problem", "nothingPrints", $"All {drawing.Views.Count} view(s) are parked off the sheet, so nothing prints.");

            CheckNameAgainstLabels(drawing, printed, Add);
            if (drawing.Type == "G")
                CheckLevels(drawing, printed, Add);
            CheckWeldMarks(drawing, shopWelds, partWeldMarks, Add);

            // Misspellings in the drawing's name and in the labels of its printed views.
            var misspellings = new HashSet<string>(StringComparer.Ordinal);
            // The drawing name is checked along with each printed view's label. A null label
            // becomes empty so the regex still runs on it.
            foreach (var text in new[] { ("name", drawing.Name) }.Concat(printed.Select(v => ("view label", v.Label ?? string.Empty))))
                foreach (var (word, likely) in LikelyMisspelt(text.Item2))
                    if (misspellings.Add(word))  // once per drawing rather than once per print
                        Add("note", "spelling", $"'{word}' in the {text.Item1} '{text.Item2}' looks like {likely}.");

            if (profile != null)
                ComparePractice(drawing, profile, Add);

            return findings;
        }

        /// <summary>
        /// Whether the drawing shows weld marks at all, so an absence means something: assembly and cast unit drawings do,
        /// part drawings only when <paramref name="partWeldMarks"/> is set.
        /// </summary>
        public static bool ShowsWeldMarks(DrawingReadout drawing, bool partWeldMarks)
        {
            string t = drawing.Type;
            return t == "A" || t == "C" || (partWeldMarks && drawing.Type == "W");
        }

        public static bool ShowsWeldMarks(DrawingReadout drawing)
            => ShowsWeldMarks(drawing, false);

        /// <summary>
        /// The weld marks that print on the drawing's printed views. Null when nothing could be counted, which is not the same as zero.
        /// </summary>
        public static int? WeldMarksPrinted(DrawingReadout drawing)
        {
            // No counts at all means the drawing was never counted. That is returned as null, not
            // zero.
            if (drawing.Counts.Count == 0) return null;
            // A drawing-wide count of zero is a real zero, so the views need no further look.
            if (!drawing.Counts.TryGetValue("WeldMark", out int weldMarks) || weldMarks == 0) return 0;
            var printed = DrawingProfileBuilder.PrintedViews(drawing).ToList();
            // A per-view total is only trusted when every printed view has its content and weld mark count read.
            // Otherwise the sum could come out too low and look like a zero.
            if (printed.Count == 0 || !printed.All(v => v.Content?.WeldMarks != null)) return null;
            return printed.Sum(v => v.Content.WeldMarks.Value);
        }

        public static bool NeedsWeldCount(DrawingReadout drawing)
            => NeedsWeldCount(drawing, false);

        /// <summary>Whether <see cref="CheckOne(DrawingReadout, DrawingProfile, int?, bool)"/> could say something about this drawing's weld marks had the model been read for welds.</summary>
        public static bool NeedsWeldCount(DrawingReadout drawing, bool partWeldMarks)
        {
            return ShowsWeldMarks(drawing, partWeldMarks)
                && drawing.Main?.ModelId > 0
                && WeldMarksPrinted(drawing) == 0
                && drawing.Status is not ("OriginalPartDeleted" or "AllPartsDeleted");  // no part left to count
        }

        public static bool WeldCountNotPossible(DrawingReadout drawing)
            => WeldCountNotPossible(drawing, false);

        /// <summary>Whether the drawing names a part the model no longer has, so no count was possible at all (not that one would have read zero).</summary>
        public static bool WeldCountNotPossible(DrawingReadout drawing, bool partWeldMarks)
        {
            // A main part is named but has no model id, which means the part is gone from the
            // model.
            return ShowsWeldMarks(drawing, partWeldMarks) && drawing.Main != null && drawing.Main.ModelId is null && WeldMarksPrinted(drawing) == 0;
        }

        /// <summary>
        /// A drawing that shows weld marks, but none printed, while the model says the part has shop welds.
        /// </summary>
        private static void CheckWeldMarks(DrawingReadout drawing, int? shopWelds, bool partWeldMarks, Action<string, string, string> add)
        {
            // Says nothing when shop welds are unknown (null) or zero, or when the drawing kind
            // does not show weld marks. It also says nothing unless the printed count is exactly
            // zero; a null count means the marks could not be counted.
            if (shopWelds is not > 0 || !ShowsWeldMarks(drawing, partWeldMarks) || WeldMarksPrinted(drawing) != 0) return;
            string part = drawing.Type == "W" ? "part has" : "assembly has";
            add("note", "weldMarks",
                $"The {part} {shopWelds} shop weld(s); the drawing shows no weld marks. " +
                "Weld marks come from the drawing's weld mark settings when it is created or updated (the API cannot insert them): " +
                "recreate or update the drawing with settings that show them, or show hidden ones with obdedor_drawing_display action=show. " +
                "See tekla://knowledge/drawing-tools, Weld marks.");
        }

        /// <summary>A drawing that is not up to date: a problem when parts were deleted, a note otherwise.</summary>
        private static void CheckStatus(DrawingReadout drawing, Action<string, string, string> add)
        {
            string status = drawing.Status;
            if (string.IsNullOrEmpty(status) || status == "DrawingIsUpToDate") return;
            string severity = status.IndexOf("Deleted", StringComparison.Ordinal) >= 0
                ? "problem"
                : "note";
            string issued = drawing.Issued ? " It is issued." : string.Empty;
            add(severity, "status", $"Tekla says {status}.{issued}");
        }

        /// <summary>
        /// A numbered word in the drawing's name that the printed view labels carry only with other numbers.
        /// </summary>
        private static void CheckNameAgainstLabels(DrawingReadout drawing, List<DrawingViewReadout> printed, Action<string, string, string> add)
        {
            var labels = printed.Select(v => v.Label).Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => (Label: l, Words: NumberedWords(l))).ToList();
            foreach (var (word, number) in NumberedWords(drawing.Name))
            {
                var holding = labels.Where(l => l.Words.Any(w => w.Word == word)).ToList();
                // Raised only when some printed label uses the word and none of those labels uses
                // it with the name's number. A word no label carries at all stays silent.
                if (holding.Count > 0 && !holding.Any(l => l.Words.Any(w => w.Word == word && w.Number == number)))
                    add("problem", "nameAndLabel", $"The name says {word} {number:00} but the sheet prints '{holding[0].Label}'.");
            }
        }

        /// <summary>
        /// A GA named at a level that none of its printed plans shows, within <see cref="LevelToleranceMm"/>.
        /// </summary>
        private static void CheckLevels(DrawingReadout drawing, List<DrawingViewReadout> printed, Action<string, string, string> add)
        {
            // Only printed plans with both ends of their depth range known are usable. Without any
            // such plan, the level check says nothing.
            var plans = printed.Where(p => p.Facing == "plan" && p.FromZ != null && p.ToZ != null).ToList();
            if (plans.Count == 0) return;
            foreach (double level in LevelsInName(drawing.Name))
                if (!plans.Any(p => level >= p.FromZ - LevelToleranceMm && level <= p.ToZ + LevelToleranceMm))
                    add("note", "level", $"The name gives the level {Mm(level)} mm but no printed plan shows it (they show {string.Join(", ", plans.Select(p => Mm(p.FromZ.Value) + " to " + Mm(p.ToZ.Value)).Distinct())}).");
        }

        /// <summary>
        /// Differences this drawing makes from the rest of its family in its model, reported with the counts that show them.
        /// </summary>
        private static void ComparePractice(DrawingReadout drawing, DrawingProfile profile, Action<string, string, string> add)
        {
            bool isGa = drawing.Type == "G";
            // Each model has one GA family, so a GA is matched by type alone. Other drawings are
            // matched by type and by name, ignoring case.
            var family = profile.Families.FirstOrDefault(f => f.Type == drawing.Type && (isGa || string.Equals(f.Name, drawing.Name, StringComparison.OrdinalIgnoreCase)));
            if (family == null)
            {
                add("note", "family", $"The practice of {profile.Model} has no family {drawing.Type} {drawing.Name} to compare with.");
                return;
            }
            // Too few drawings to call anything a pattern.
            if (family.Count < MinFamilyForPattern) return;

            void Differs(string kind, string word, List<DrawingNamedCount> counts, string own)
            {
                // Only a value held by at least 80% of the family is a pattern to depart from.
                if (own != null && counts.Count > 0 && counts[0].Count >= family.Count * 0.8 && own != counts[0].Name)
                    add("differs", kind, $"{word} {own}; {counts[0].Count} of {family.Count} in {profile.Model} use {counts[0].Name}.");
            }

            // When length explains a different sheet, a note is raised in place of "differs". The
            // same sheet is never reported twice.
            string whyLength = LengthExplainsSheet(family, drawing);
            if (whyLength != null)
                add("note", "sheet", $"Sheet {drawing.Sheet}; {family.Sheets[0].Count} of {family.Count} in {profile.Model} use {family.Sheets[0].Name}, but {whyLength}");
            else
                Differs("sheet", "Sheet", family.Sheets, drawing.Sheet);
            // A GA has no scale or view set to compare.
            if (!isGa)
            {
                Differs("scale", "Scale", family.Scales, DrawingProfileBuilder.MainScale(drawing) is double s ? DrawingProfileBuilder.ScaleText(s) : null);
                Differs("views", "Views", family.ViewSets, DrawingProfileBuilder.ViewSet(drawing));
            }

            if (drawing.ReadInFull)
            {
                var views = DrawingProfileBuilder.PrintedViews(drawing).Where(v => v.Content != null).Select(v => v.Content).ToList();
                // Only drawings read in full are checked, and only when every drawing read in full
                // in the family had at least 5 marks. A family whose smallest count is 4 never
                // calls an absence worth noting.
                if (views.Sum(c => c.MarksReal) == 0 && family.Marks is { Min: >= NoneWorthNoting })
                    add("note", "noMarks", $"No real marks; the {family.DeepRead} read in full each had at least {Mm(family.Marks.Min)}.");
                if (views.Sum(c => c.Dimensions?.Sets ?? 0) == 0 && family.DimensionSets is { Min: >= NoneWorthNoting })
                    add("note", "noDimensions", $"No dimensions; the {family.DeepRead} read in full each had at least {Mm(family.DimensionSets.Min)} sets.");
            }
        }

        /// <summary>
        /// Why this drawing's sheet may differ from the family's usual one, when every length on its sheet is shorter or
        /// longer than every length on the usual sheet. Null when length does not explain it.
        /// </summary>
        private static string LengthExplainsSheet(DrawingFamily family, DrawingReadout drawing)
        {
            // Applies only when the family's sheet is settled (80% or more) and this drawing uses
            // some other sheet.
            if (family.Sheets.Count == 0 || family.Sheets[0].Count < family.Count * 0.8 || drawing.Sheet == family.Sheets[0].Name) return null;
            var own = family.LengthBySheet.FirstOrDefault(s => s.Sheet == drawing.Sheet);
            var usual = family.LengthBySheet.FirstOrDefault(s => s.Sheet == family.Sheets[0].Name);
            if (own == null || usual == null) return null;
            // The two ranges must not overlap. If they do, length cannot explain the sheet, and
            // the result is null.
            if (own.MaxMm < usual.MinMm) return $"every {own.Sheet} here is shorter (up to {Mm(own.MaxMm)} mm) than every {usual.Sheet} (from {Mm(usual.MinMm)} mm), so length may explain it.";
            if (own.MinMm > usual.MaxMm) return $"every {own.Sheet} here is longer (from {Mm(own.MinMm)} mm) than every {usual.Sheet} (up to {Mm(usual.MaxMm)} mm), so length may explain it.";
            return null;
        }

        /// <summary>
        /// Gaps in numbered GA sheet sets: a kind of sheet that one number of a series carries and another number does not.
        /// </summary>
        public static List<DrawingFinding> CheckSheetSets(IReadOnlyList<DrawingReadout> drawings)
        {
            var findings = new List<DrawingFinding>();
            // The first numbered word of a GA's name is its series; what remains of the name is the kind of sheet.
            foreach (var series in drawings.Where(d => d.Type == "G").SelectMany(d => NumberedWords(d.Name).Take(1).Select(w => (d, w.Word, w.Number, Kind: SheetKind(d.Name, w.Word)))).GroupBy(s => s.Word))
            {
                var groups = series.GroupBy(s => s.Number).OrderBy(g => g.Key).ToList();
                // A series with a single number has nothing to compare against.
                if (groups.Count < 2) continue;
                foreach (var group in groups)
                    foreach (var other in from g in groups where g.Key != @group.Key from o in g where !@group.Any(s => s.Kind == o.Kind) select o)
                        findings.Add(new()
                        {
                            Drawing = $"{series.Key} {group.Key:00}",
                            Severity = "note",
                            Kind = "sheetSet",
                            Message = $"{series.Key} {group.Key:00} has no sheet like '{other.d.Name}' (G {other.d.Mark})."
                        });
            }
            return findings;
        }

        /// <summary>A drawing's name minus its series and number, so two sheets of one series differ only in what this leaves.</summary>
        private static string SheetKind(string name, string word)
            => Regex.Replace(Regex.Replace(name.ToUpperInvariant(), word + @"[ _-]*\d+", " ", RegexOptions.CultureInvariant), @"[\s_-]+", " ", RegexOptions.CultureInvariant).Trim();

        /// <summary>Words with their number, where the number is not part of a level or a coordinate.</summary>
        public static List<(string Word, int Number)> NumberedWords(string text)
        {
            var found = new List<(string Word, int Number)>();
            // The lookbehind stops a word being taken from inside a longer code. The lookahead
            // keeps "GRID 12.5" and "LEVEL 3:" out. Leading zeros are dropped, so "SHEET_007"
            // reads as SHEET 7, and a word needs three letters or more.
            foreach (Match m in Regex.Matches(text.ToUpperInvariant(), @"(?<![A-Z0-9])([A-Z]{3,})[ _-]*0*(\d{1,3})(?![\d:.])", RegexOptions.CultureInvariant))
                found.Add((m.Groups[1].Value, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
            return found;
        }

        /// <summary>Levels (mm) written into a name as +4000 or -2550 (signed, in millimetres, or in metres with a decimal point).</summary>
        public static List<double> LevelsInName(string name)
        {
            var levels = new List<double>();
            // A level counts only when it carries a sign and is either three or more digits or
            // written with a decimal point. So "+4000" gives 4000, "-2.55" gives -2550 mm, and
            // "+12" is ignored. The guards on each side keep signed numbers inside longer tokens
            // out.
            foreach (Match m in Regex.Matches(name, @"(?<![\w.])[+-](\d+\.\d+|\d{3,})(?![\w.])", RegexOptions.CultureInvariant))
            {
                double v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (m.Groups[1].Value.IndexOf('.') >= 0) v *= 1000;  // written in metres
                // The sign is read from the match itself, because the captured group holds only
                // the digits.
                levels.Add(m.Value[0] == '-' ? -v : v);
            }
            return levels;
        }

        /// <summary>
        /// Words of six letters or more outside the vocabulary, each with the vocabulary word one edit or transposition away:
        /// "SECONDART" is SECONDARY. Shorter runs, and words no vocabulary word is near, pass untouched.
        /// </summary>
        public static List<(string Word, string Likely)> LikelyMisspelt(string text)
        {
            var found = new List<(string Word, string Likely)>();
            foreach (Match m in Regex.Matches(text.ToUpperInvariant(), @"[A-Z]+", RegexOptions.CultureInvariant))
            {
                string word = m.Value;
                if (word.Length < MinWordForSpelling || Vocabulary.Contains(word)) continue;
                string near = Vocabulary.Where(v => OneEditApart(word, v)).OrderBy(v => v, StringComparer.Ordinal).FirstOrDefault();
                if (near != null && !found.Any(f => f.Word == word)) found.Add((word, near));
            }
            return found;
        }

        /// <summary>True when the strings differ by one letter added, dropped or replaced, or by one adjacent transposition.</summary>
        internal static bool OneEditApart(string a, string b)
        {
            // A length gap of more than one can never be one edit. Equal strings are not a
            // misspelling, so they return false here, before any trimming.
            if (Math.Abs(a.Length - b.Length) > 1 || a == b) return false;
            int i = 0;
            while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
            int j = a.Length, k = b.Length;
            // Trims the shared ending but never walks back past i. Without that limit, "TRUSSS"
            // against "TRUSS" would let the two trims overlap, and the counts left over would go
            // negative.
            while (j > i && k > i && a[j - 1] == b[k - 1]) { j--; k--; }
            int aRest = j - i, bRest = k - i;
            // One letter or none left on each side means one letter was added, dropped or
            // replaced. For example, "BRACNG" against "BRACING" leaves 0 and 1.
            if (aRest <= 1 && bRest <= 1) return true;
            // Reached when exactly two characters are left in each string after the shared start
            // and end are trimmed. It is true only when those two are swapped, so "SECONDRAY"
            // against "SECONDARY" gives true, but "SECONDXZY" against "SECONDARY" gives false.
            return aRest == 2 && bRest == 2 && a[i] == b[i + 1] && a[i + 1] == b[i];
        }

        /// <summary>The family kinds the model holds fewer drawings of than is worth comparing against, for the line the check does not carry.</summary>
        public static string NotCompared(IReadOnlyList<DrawingReadout> drawings, DrawingProfile profile)
        {
            // GA drawings are grouped into one family whatever their names, to match how the check
            // compares them.
            var small = drawings.GroupBy(d => (d.Type, d.Type == "G" ? "GA" : d.Name))
                .Select(g => { var family = profile.Families.FirstOrDefault(f => f.Type == g.Key.Type && (g.Key.Type == "G" || string.Equals(f.Name, g.Key.Item2, StringComparison.OrdinalIgnoreCase))); return (g.Key.Type, g.Key.Item2, g.Count(), family?.Count ?? 0); })
                .Where(r => r.Item4 < MinFamilyForPattern).OrderByDescending(r => r.Item3).ToList();
            return small.Count == 0 ? null : $"Not compared with the practice of {profile.Model}, which holds too few to call a pattern: {string.Join(", ", small.Select(r => $"{r.Item3} {r.Type} {r.Item2} (it holds {r.Item4})"))}. Their count of zero differences means nothing.";
        }

        /// <summary>Findings that fit a budget of characters, in the order given, with how many were left out.</summary>
        public static (List<DrawingFinding> Shown, int Left) Fit(List<DrawingFinding> findings, int maxChars)
        {
            var shown = new List<DrawingFinding>();
            int chars = 0;
            foreach (var f in findings)
            {
                // The running total includes the finding that overshoots. The loop stops at the
                // first one that does not fit, rather than skipping it for smaller ones that come
                // later.
                chars += f.Message.Length + (f.Name?.Length ?? 0) + f.Drawing.Length + f.Kind.Length + 60;  // JSON keys, braces, separators
                if (chars > maxChars) break;
                shown.Add(f);
            }
            // The count left out includes everything after the first finding that did not fit.
            return (shown, findings.Count - shown.Count);
        }

        /// <summary>
        /// Rounds to whole millimetres with invariant digits, so 2549.6 reads as "2550".
        /// </summary>
        private static string Mm(double value) => value.ToString("0", CultureInfo.InvariantCulture);

        private static string Word(int count) => count == 1 ? "1 drawing" : $"{count.ToString(CultureInfo.InvariantCulture)} drawings";

        private static List<string> NullIfEmpty(IEnumerable<string> values)
        {
            var list = values.ToList();
            return list.Count > 0 ? list : null;
        }
    }
}
