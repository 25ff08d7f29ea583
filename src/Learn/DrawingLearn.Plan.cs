using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    // The parts that can be reasoned about without Tekla. Kept
    // together so the card and the test look at one answer, and so a
    // case can be tried without a model open.
    public static class DrawingLearnPlan
    {
        public const int DefaultDeepPerFamily = 8;
        public const int MaxDeepPerFamily = 200;
        public static readonly TimeSpan RefreshContinueFor = TimeSpan.FromHours(6);

        // How the drawing mark names a drawing: an optional type letter
        // G A W C M, a space, and the drawing's name. One grammar for the
        // card and the test.
        public static (string DrawingType, string Mark) ParseMark(string text)
        {
            string rest = text.Trim();
            string type = null;
            // The letter must be followed by whitespace, so a mark such as "A12" is not split into
            // type A and mark 12.
            var letter = System.Text.RegularExpressions.Regex.Match(rest, @"^([GgAaWwCcMm])\s+(.+)$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (letter.Success)
            {
                type = letter.Groups[1].Value.ToUpperInvariant();
                rest = letter.Groups[2].Value;
            }
            // Brackets and case are dropped, so "[b1]" and "B1" give the same mark "B1".
            return (type, rest.Trim().Trim('[', ']').Trim().ToUpperInvariant());
        }

        // Whether a pattern - an optional drawing type letter and a
        // mark - names a drawing. A type given with the mark must be the
        // drawing's own; without one, the mark alone decides.
        public static bool MarkMatches(string pattern, string drawingType, string drawingMark)
        {
            (string type, string mark) = ParseMark(pattern);
            // The drawing's own mark goes through the same parsing, so a letter prefix or brackets
            // on either side do not stop a match.
            return (type == null || type == drawingType)
                && mark == ParseMark(drawingMark).Mark;
        }

        // The drawings that get the full read: every drawing of type G,
        // and a bounded sample of each other family, in spread order.
        // The rest are still found and produced, but cost only a header.
        public static HashSet<string> DeepChoice(
            IEnumerable<(string Guid, string Type, string Title, string Mark, string DrawingType)> drawings,
            int perFamily)
        {
            var deep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A family is a pair of Type and Title; a drawing type G family is read in full
            // whatever its size.
            foreach (var group in drawings.GroupBy(d => (d.Type, d.Title)))
            {
                // Numeric order, not as returned ("10" before "2"), so
                // the sample is spread over the whole family.
                var ordered = group.OrderBy(d => System.Text.RegularExpressions.Regex.Replace(d.Mark,
                    @"\d+", m => m.Value.PadLeft(8, '0'),
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant),
                    StringComparer.Ordinal).ToList();
                // A perFamily of zero or less sends only families of type G, and families with no
                // drawings, through this branch; every other family gets no deep reads.
                if (group.Key.Type == "G" || ordered.Count <= perFamily)
                {
                    deep.UnionWith(ordered.Select(d => d.Guid));
                    continue;
                }
                // Picks evenly spaced indices: for 20 drawings and perFamily 8 they are 0, 2, 5,
                // 7, 10, 12, 15, 17. i * Count / perFamily is always below Count, and each step is
                // at least one because Count exceeds perFamily.
                for (int i = 0; i < perFamily; i++)
                {
                    deep.Add(ordered[i * ordered.Count / perFamily].Guid);
                }
            }
            return deep;
        }

        // A rebuild started less than RefreshContinueFor ago is
        // continued: everything it has read is kept, so a run stopped
        // partway through is finished by the next one rather than begun
        // again from nothing. Otherwise a new run begins.
        public static DrawingProfileStore.ReadoutFile ForRefresh(DrawingProfileStore.ReadoutFile loaded, bool refresh, DateTime nowUtc)
        {
            if (!refresh)
            {
                return loaded;
            }
            DrawingProfileStore.RefreshRun under = loaded.Refresh;
            if (under != null
                && DateTime.TryParse(under.StartedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime started)
                && nowUtc >= started && nowUtc - started <= RefreshContinueFor)
            {
                // A drawing read in this pass, whether the rebuild got
                // to it or a question did first.
                var read = new HashSet<string>(under.Guids, StringComparer.OrdinalIgnoreCase);
                var continuing = new DrawingProfileStore.ReadoutFile { Refresh = under };
                // Only readings made within this run are carried over; older readings are dropped,
                // so each is read again.
                foreach (var kept in loaded.Items.Where(i => read.Contains(i.Key)))
                {
                    continuing.Items[kept.Key] = kept.Value;
                }
                return continuing;
            }
            return new DrawingProfileStore.ReadoutFile
            {
                Refresh = new DrawingProfileStore.RefreshRun
                {
                    StartedUtc = nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                }
            };
        }

        // One drawing read in this pass, whether the rebuild produced
        // it or a question did first. Each guid appears once.
        public static void NoteRead(DrawingProfileStore.ReadoutFile file, string guid)
        {
            DrawingProfileStore.RefreshRun under = file.Refresh;
            // Without a run in progress nothing is recorded, so reads made outside a rebuild are
            // not counted.
            if (under != null && !under.Guids.Contains(guid, StringComparer.OrdinalIgnoreCase))
            {
                under.Guids.Add(guid);
            }
        }

        // Nothing chosen is left without a reading: clear the mark, so
        // the tool's own reads stop counting as work done.
        public static void EndRefresh(DrawingProfileStore.ReadoutFile file)
        {
            file.Refresh = null;
        }

        // What the drawing says, trimmed to a length the profile can
        // read. Formatted text (rtf) is not cut mid-element: it is
        // named instead.
        public static string TextForProfile(string text, int maxLength)
        {
            string trimmed = text.Trim();
            // The check is done on the trimmed text, so leading whitespace before {\rtf still
            // counts as formatted.
            return trimmed.StartsWith(@"{\rtf", StringComparison.Ordinal) ? "(formatted text)"
                : trimmed.Length > maxLength ? trimmed.Substring(0, maxLength)
                : trimmed;
        }

        // Whether a reading already made still stands: same version,
        // and deep where deep is wanted. A shallow reading is kept
        // while the drawing is not chosen.
        public static bool StillGood(DrawingReadout kept, string modifiedUtc, bool wantDeep)
        {
            return kept != null
                && string.Equals(kept.ModifiedUtc, modifiedUtc, StringComparison.Ordinal)
                && (kept.Deep || !wantDeep);
        }

        // A mark's content elements, joined into one text.
        //
        // Joining with spaces keeps the value a field contributes from
        // running into its neighbour, and texts are quoted, so two
        // different content arrangements join to different strings:
        //   field "unit" + text "003"   -> "unit '003'"
        //   field "unit 0" + text "003" -> "unit 0 '003'"
        public static string MarkContentText(IEnumerable<(string Kind, string Text)> elements)
        {
            return string.Join(" ", elements
                .Where(e => (e.Kind == "field" || e.Kind == "text" || e.Kind == "other")
                    && e.Text.Trim().Length > 0)
                .Select(e => e.Kind == "text" ? "'" + e.Text.Trim() + "'" : e.Text.Trim()));
        }
    }

    public sealed class DrawingReadTiming
    {
        public const string Resolve = "resolve";
        public const string Sheet = "sheet";
        public const string Count = "count";
        public const string ViewList = "view list";
        public const string ViewProps = "view props";
        public const string Marks = "marks";
        public const string ContentCount = "content count";
        public const string Related = "related";
        public const string Dimensions = "dimensions";
        public const string Texts = "texts";
        public const string Main = "main part";
        public const string Members = "members";

        public int Views { get; set; }
        public int ViewsMarked { get; set; }
        public int ViewsContent { get; set; }
        public int MarksSeen { get; set; }
        public int RelatedLookups { get; set; }
        public int DimensionSets { get; set; }
        public int DimensionSegments { get; set; }
        public int MemberIds { get; set; }
        public int MemberIdsRead { get; set; }

        public TeklaMcpServer.Structure.PhaseClock Clock { get; } = new TeklaMcpServer.Structure.PhaseClock();

        public string Text()
        {
            // Invariant culture keeps the numbers free of locale digit grouping.
            string summary = string.Format(CultureInfo.InvariantCulture,
                "views {0} (marks {1}, content {2}), marks {3}, related {4}, dimension sets {5} ({6} segments), member ids {7} ({8} read)",
                Views, ViewsMarked, ViewsContent, MarksSeen, RelatedLookups,
                DimensionSets, DimensionSegments, MemberIds, MemberIdsRead);
            string phases = TeklaMcpServer.Structure.PhaseClock.Text(Clock.Phases);
            // With no phases timed, only the counts are returned, with no leading separator.
            return phases.Length == 0 ? summary : phases + "; " + summary;
        }
    }
}
