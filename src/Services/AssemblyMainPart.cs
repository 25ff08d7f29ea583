using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    // Assembly drawing: the main part should be the assembly's longest member part.
    // 
    // Tekla orients a drawing's views along the axes of its MAIN part. If the main
    // part is not the longest member, the views follow the local axes of the shorter
    // part and the longer member stands inclined in most of its views. The advisor
    // warns on that and offers to make the longest part the main part before the
    // drawing is made.
    // 
    // This class holds the change-independent part of that check: given the main part,
    // the longest member part and, optionally, the part the user's prompt names as the
    // intended one, decide whether there is anything to ask, and how the caller's
    // question reads. It takes plain facts (no Tekla types) so the decision and its
    // wording are unit-testable without a Tekla session; the caller fills the facts
    // from the model and folds the answer into its changes.
    public static class AssemblyMainPart
    {
        // A member part counts as "longer" for the check only if it beats the main part
        // by more than a margin; a hair-thin difference (or two parts of equal length)
        // is not grounds to switch the main part. The margin is the larger of the
        // absolute floor and the relative share, so a 3 mm gap between two 300 mm parts
        // does not count, while a 300 mm gap on a 4 m girder does.
        public const double MinLongerMm = 50.0;
        public const double MinLongerShare = 0.05;

        // The answer words the advisor recognises on a re-run.
        public const string AsIs = "asIs";

        public const string SetMain = "setMain";

        public const string Cancel = "cancel";

        // The caller's post-change note: changing the main part leaves the assembly
        // numbering and the assembly's drawing out of date.
        public const string AfterChangeNote = "The assembly mark may change at the next numbering (not run here), and the assembly's drawing should be updated after it.";

        // The longest member part of an assembly: among the members, the one with the
        // greatest main-axis length; lengths the model could not compute do not count,
        // and a tie goes to the lowest model ID so the pick is deterministic. Null when
        // the assembly has no member with a computable length.
        public static AssemblyPartLength Longest(IEnumerable<AssemblyPartLength> parts)
        {
            // The filter drops zero, negative, NaN and infinite lengths, so an assembly whose
            // lengths are all unknown yields null rather than an arbitrary part.
            return parts
                .Where(p => p.IsMember && p.LengthMm > 0 && !double.IsNaN(p.LengthMm) && !double.IsInfinity(p.LengthMm))
                .OrderByDescending(p => p.LengthMm)
                .ThenBy(p => p.Id)
                .FirstOrDefault();
        }

        // Does `longer` beat `than` by more than the clear gap (the larger of
        // MinLongerMm and MinLongerShare of `than`)?
        public static bool ClearlyLonger(double longer, double than)
        {
            // Worked numbers: than = 300 gives bar = max(50, 15) = 50; than = 4000 gives bar =
            // max(50, 200) = 200. A negative `than` is clamped so the share never drops below
            // zero.
            var bar = Math.Max(MinLongerMm, MinLongerShare * Math.Max(0, than));
            // Strictly greater, so a gap exactly equal to the bar does not count.
            return longer - than > bar;
        }

        // Decide whether the advisor should ask about the main part. Null means stay
        // silent: no main part, or the main part is not clearly shorter than the
        // longest member and no secondary member part was given.
        public static MainPartIssue Decide(AssemblyMainPartFacts facts)
        {
            var main = facts.Main;
            if (main == null)
            {
                return null;
            }

            var parts = facts.Parts;

            // The longest member among the assembly's parts and the main part itself
            // (the main part counts among the members, so a tie keeps it the main part).
            var longest = Longest(parts.Concat(new[] { main }));
            // A member must clear ClearlyLonger, not just be longest, so a main part 3000 mm long
            // against a 3040 mm member stays silent (gap 40 mm, bar 150 mm).
            var mainNotLongest = longest != null && longest.Id != main.Id
                && ClearlyLonger(longest.LengthMm, main.LengthMm);

            var given = facts.Given;
            // A given part that is the main part itself, or not a member, raises nothing on its
            // own.
            var givenIsSecondary = given != null && given.Id != main.Id && given.IsMember;

            if (!mainNotLongest && !givenIsSecondary)
            {
                return null;
            }

            // The part offered by the question: the longest one when there is a clearer
            // longest part, otherwise the part the caller itself named as the intended
            // main part.
            var candidate = mainNotLongest ? longest : given;
            return new MainPartIssue(main, longest, given, mainNotLongest, givenIsSecondary, candidate);
        }

        // "PROFILE name (ID n, L mm)" - the profile and the part name when the model
        // has them (e.g. "625x1404 pilaari"), and "part" when it has neither.
        public static string Describe(AssemblyPartLength part)
        {
            var wordParts = new[] { part.Profile, part.Name }
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.Trim());
            var words = string.Join(" ", wordParts);

            return (words.Length == 0 ? "part" : words)
                + " (ID " + part.Id.ToString(CultureInfo.InvariantCulture) + ", " + Mm(part.LengthMm) + ")";
        }

        // One sentence on why the main part is being questioned: the clearer-longest-part
        // reason, or the secondary-part-given reason when the given part is not the main
        // part.
        public static string Reason(MainPartIssue issue)
        {
            var main = Describe(issue.Main);
            if (issue.MainNotLongest)
            {
                var longest = issue.Longest;
                if (longest != null)
                {
                    // Only one of theGiven and alsoGiven can be non-empty, since they test
                    // opposite Id conditions.
                    var theGiven = issue.GivenIsSecondary && issue.Given != null && issue.Given.Id == longest.Id
                        ? " (the part you gave)"
                        : string.Empty;
                    var alsoGiven = issue.GivenIsSecondary && issue.Given != null && issue.Given.Id != longest.Id
                        ? "; the part you gave, " + Describe(issue.Given) + ", is a secondary too"
                        : string.Empty;
                    return "The main part is " + main + ", but the longest member is " + Describe(longest) + theGiven + alsoGiven
                        + ": the drawing views follow the main part, so the longer member is drawn inclined.";
                }
            }

            // Reached when the main part is not clearly shorter, or when Longest is null; Decide
            // only returns an issue then if the given part is a secondary, so Given is set here.
            return "The part you gave, " + Describe(issue.Given) + ", is only a secondary; the main part is " + main
                + ", and the drawing views follow the main part.";
        }

        // The question wording: the same reason sentence, ending in the three-way
        // choice, so it stands on its own.
        public static string Question(MainPartIssue issue, string kind)
        {
            // `kind` is inserted verbatim, so it should read naturally before the word "drawing".
            return Reason(issue) + " Create the " + kind + " drawing as is, make " + Describe(issue.Candidate)
                + " the main part first (a model change, committed: the assembly numbering is then out of date, and Tekla"
                + " makes the drawing only after the numbering is run), or cancel?";
        }

        // The answer words plus the label a host can show next to each. Ordered so the
        // first choice is the conservative one and the last is Cancel.
        public static (List<string>, List<string>) Choices(MainPartIssue issue)
        {
            // The order of answers must match the order of labels; a host pairs them by index.
            var answers = new List<string> { AsIs, SetMain, Cancel };
            var labels = new List<string>
            {
                "Create the drawing as is",
                "Make " + Describe(issue.Candidate) + " the main part first",
                "Cancel: create nothing"
            };
            return (answers, labels);
        }

        // The one-line form - "main part X; longest member Y" (plus the given part when
        // it is a secondary too).
        public static string Line(MainPartIssue issue)
        {
            var line = "main part " + Describe(issue.Main);
            var longest = issue.Longest;
            if (longest != null && longest.Id != issue.Main.Id)
            {
                line += "; longest member " + Describe(longest);
            }

            // Skips the given part when it is the longest member, which the previous clause
            // already named.
            if (issue.GivenIsSecondary && issue.Given != null && (issue.Longest == null || issue.Given.Id != issue.Longest.Id))
            {
                line += "; given part " + Describe(issue.Given) + " is a secondary";
            }

            return line;
        }

        // The guidance for a caller's own question UI: the reason, then the exact
        // follow-up calls.
        public static string Note(MainPartIssue issue)
        {
            return Reason(issue)
                + " To orient it to " + Describe(issue.Candidate)
                + ", with the user's yes: obdedor_add_to_assembly(mainPart=" + issue.Main.Guid
                + ", parts=[" + issue.Candidate.Guid + "], setMain=true, commit=true), run the numbering (the assembly"
                + " mark may change), then obdedor_create_drawing again with replace=true.";
        }

        // Argument checks for obdedor_add_to_assembly(setMain). Null when the combination is
        // fine. A setMain change takes ONE part (the new main part, with mainPart
        // optionally listed too), so more than two parts are refused, and
        // asSubAssemblies does not apply when changing the main part only.
        public static string SetMainArgumentProblem(bool setMain, int? partsGiven, bool asSubAssemblies)
        {
            if (!setMain)
            {
                return null;
            }

            if (asSubAssemblies)
            {
                return "asSubAssemblies does not apply with setMain=true (it changes the main part only). Nothing was changed.";
            }

            // An unknown count (null) passes; two are allowed because mainPart itself may be
            // listed alongside the new main part.
            if (partsGiven.HasValue && partsGiven.Value > 2)
            {
                return "setMain=true takes ONE part in parts (the new main part; mainPart may be listed too), not "
                    + partsGiven.Value.ToString(CultureInfo.InvariantCulture) + ". Nothing was changed.";
            }

            return null;
        }

        // Pick the part to make the main part from the guids given for obdedor_add_to_assembly
        // and the model IDs they resolved to: a single guid is taken as it is;
        // otherwise exactly one guid must resolve to something besides the current
        // main part. The deciding factor is the RESOLVED id, not the listed order.
        // Returns the picked guid (null when there is nothing to pick) and a
        // client-facing message for an ambiguous list.
        public static string PickNewMain(IReadOnlyList<string> ids, IReadOnlyList<int?> resolvedIds, int mainPartId, out string problem)
        {
            problem = null;
            // A single guid is returned even if it resolves to the current main part or to
            // nothing.
            if (ids.Count == 1)
            {
                return ids[0];
            }

            // resolvedIds must be index-aligned with ids and at least as long. A guid that did not
            // resolve (null) never equals mainPartId, so it counts as an "other".
            var others = ids.Where((_, i) => resolvedIds[i] != mainPartId).ToList();
            if (others.Count == 1)
            {
                return others[0];
            }

            problem = "setMain=true needs exactly ONE part (besides mainPart) to make the main part; got "
                + others.Count.ToString(CultureInfo.InvariantCulture) + ". Nothing was changed.";
            return null;
        }

        private static string Mm(double length)
        {
            // Infinity passes this check and prints as the invariant infinity symbol, not "length
            // unknown".
            if (double.IsNaN(length) || length <= 0)
            {
                return "length unknown";
            }

            // Rounds to the whole millimetre, with banker's rounding at .5 by Math.Round's
            // default.
            return Math.Round(length).ToString("0", CultureInfo.InvariantCulture) + " mm";
        }
    }
}
