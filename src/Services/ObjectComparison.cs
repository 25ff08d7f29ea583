/*
 * Compares two Tekla parts or assemblies, given by GUID or by the current model selection, and
 * reports where they differ. Compare resolves both objects and refuses when numbering is stale,
 * unless told to ignore it. It then builds a nested snapshot of each side: plain values,
 * dictionaries of doubles, and sorted keyed lists of cut parts, welds, bolt holes, reinforcements,
 * secondaries and sub-assemblies. Both snapshots share one ItemTimeBudget and one SnapshotState,
 * which records failed reads. DiffNodes walks the two snapshots together, pairing list items first
 * by exact key and then by group, and collects differences labelled by path up to a cap. Compare
 * then picks an identical, marks-only, inconclusive or differing result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Solid;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Holds no state between calls: everything a comparison accumulates lives in the SnapshotState
    /// and diff list created inside Compare.
    /// </summary>
    public static class ObjectComparison
    {
        /// <summary>
        /// Time limit given to the ItemTimeBudget. Once the budget reports it is exhausted, the
        /// builders return short lists and Compare reports the result as truncated.
        /// </summary>
        private static readonly TimeSpan MaxCompareDuration = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Callers use this as their default. BuildBoltHoles also uses it, independently of the
        /// caller's tolerance, as the distance under which a missed point is taken to be a given
        /// bolt position.
        /// </summary>
        public const double DefaultTolerance = 0.01;
        /// <summary>
        /// Once this many differences are collected, DiffNodes and DiffLists stop and set the
        /// truncated flag, so the message shows the count with a trailing "+", for example "200+".
        /// </summary>
        private const int MaxDifferences = 200;
        /// <summary>
        /// The top assembly is depth 0. Sub-assemblies down to depth 5 are snapshotted, but the
        /// children of a depth-5 assembly are not, and only a child that actually exists there sets
        /// DepthCapHit.
        /// </summary>
        private const int MaxAssemblyDepth = 5;

        // Upper bound on the model items (cut parts + welds + reinforcements + secondaries + sub-assemblies) a snapshot
        // will visit, so a pathologically large assembly cannot hang the comparison.
        private const int MaxItemsPerSnapshot = 2000;
        /// <summary>
        /// Only the first 20 read-error messages are kept. ReadErrorCount still counts every
        /// failure, so 25 failures give a count of 25 with 20 listed.
        /// </summary>
        private const int MaxReadErrorsListed = 20;

        /// <summary>
        /// Read in one batch as doubles for both parts and assemblies. Any name that does not come
        /// back as a double is left out of the snapshot dictionary, not stored as zero.
        /// </summary>
        private static readonly string[] PartDoubleReportProps = ["WEIGHT", "LENGTH", "WIDTH", "HEIGHT", "AREA", "VOLUME"];
        /// <summary>
        /// These weld values feed both the weld node and its match key, so two welds pair exactly
        /// only when all of them round alike.
        /// </summary>
        private static readonly string[] WeldDoubleReportProps = ["WELD_SIZE1", "WELD_SIZE2", "WELD_LENGTH1", "WELD_EFFECTIVE_THROAT"];
        /// <summary>
        /// These reinforcement values feed both the node and the match key, alongside the
        /// reinforcement name.
        /// </summary>
        private static readonly string[] ReinforcementDoubleReportProps = ["WEIGHT", "WEIGHT_TOTAL", "NUMBER", "LENGTH", "SIZE"];

        /// <summary>
        /// Key is the exact match key, built from values rounded to the tolerance. Group is a
        /// coarser key used by DiffLists' second pass to pair items whose exact keys differ but
        /// whose nodes compare equal. Welds use an empty Group, so any two unmatched welds may pair
        /// that way.
        /// </summary>
        private sealed record ListItem(string Key, Dictionary<string, object> Node, string Group = "");

        // The number of Tekla reads that came unreadable, with the operations that raised them, so Compare can report whether the
        // result is a real difference or a difference hidden by a read that failed.
        private sealed class SnapshotState
        {
            /// <summary>
            /// Side starts as "A"; Compare switches it to "B" before building the second snapshot.
            /// </summary>
            public SnapshotState(ItemTimeBudget budget, Model model)
            {
                Budget = budget;
                Model = model;
                // Side is the prefix of every read-error message, so the caller can tell which
                // object a failure came from.
                Side = "A";
                ReadErrors = new List<string>();
            }

            public ItemTimeBudget Budget { get; }
            public Model Model { get; }
            /// <summary>
            /// This flag is one-way: once set by either side it stays set for the rest of the
            /// comparison.
            /// </summary>
            public bool DepthCapHit { get; private set; }
            public string Side { get; set; }
            public List<string> ReadErrors { get; }
            public int ReadErrorCount { get; private set; }

            public void MarkDepthCapHit()
            {
                DepthCapHit = true;
            }

            /// <summary>
            /// Counts every failure but lists only the first MaxReadErrorsListed. Each listed
            /// message carries the side, what was being read, the object and the exception type and
            /// message.
            /// </summary>
            public void RecordReadError(ModelObject obj, string what, Exception ex)
            {
                ReadErrorCount++;
                if (ReadErrors.Count < MaxReadErrorsListed)
                {
                    ReadErrors.Add($"{Side}: could not read {what} of {DescribeObject(obj)}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Describing the failing object must not itself fail the report. If reading the identifier
        /// throws, only the type name is returned.
        /// </summary>
        private static string DescribeObject(ModelObject obj)
        {
            try
            {
                return $"{obj.GetType().Name} id {obj.Identifier.ID}";
            }
            catch
            {
                return obj.GetType().Name;
            }
        }

        /// <summary>
        /// A side's raw numbering fields for <see cref="MarkNote"/>, one entry per <see cref="CompareMarkNote.MarkProperties"/>
        /// - the trimmed value, or <c>null</c> where the read came back empty or threw, since the exception reads out
        /// exactly like a genuine empty value.
        /// </summary>
        internal static Dictionary<string, string> ReadMarkFields(ModelObject o)
        {
            // Ordinal keys, so property names match exactly as CompareMarkNote lists them.
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string property in CompareMarkNote.MarkProperties)
            {
                string value = null;
                try
                {
                    string raw = string.Empty;
                    // A false return and a blank value are both treated as no mark, so both become
                    // null.
                    if (o.GetReportProperty(property, ref raw) && !string.IsNullOrWhiteSpace(raw))
                    {
                        value = raw.Trim();
                    }
                }
                catch (Exception)
                {
                    value = null;                   // unreadable: reads as blank
                }
                // Every mark property gets an entry, even a null one, so both sides' dictionaries
                // carry the same key set.
                fields[property] = value;
            }
            return fields;
        }

        /// <summary>
        /// Builds one snapshot per side, diffs them, and turns the counts and flags into a single
        /// CompareResultDto. Identical is true only for a complete, error-free comparison with no
        /// differences. It is null when the snapshot was cut short or any read failed, and false
        /// otherwise.
        /// </summary>
        public static CompareResultDto Compare(Model model, string guidA, string guidB, bool ignoreNumbering, double tolerance, ILogger logger)
        {
            // Resolution comes first, so a bad GUID or a wrong selection throws before any type or
            // numbering check.
            var (a, b) = ResolveTwo(model, guidA, guidB);

            // Only Part and Assembly have snapshot builders; any other model object is rejected
            // here rather than in BuildSnapshot.
            if (!(a is Part || a is Assembly) || !(b is Part || b is Assembly))
            {
                throw new ArgumentException("Both objects must be parts or assemblies (obdedor_compare_objects does not support welds, bolts, or reinforcements directly).");
            }

            // Skipped entirely when ignoreNumbering is set. Otherwise a stale mark on either side
            // returns a refused result with no differences.
            if (!ignoreNumbering && (!Operation.IsNumberingUpToDate(a) || !Operation.IsNumberingUpToDate(b)))
            {
                return new CompareResultDto(Status: "refused", Message: "Numbering is not up-to-date for one or both objects. Run Tekla's numbering first, or pass ignoreNumbering=true to compare anyway (position marks may then be stale/misleading).", Identical: null, Differences: null, TotalDifferences: 0, Truncated: false, TruncatedReason: null, ReadErrors: null, NumberingNote: null, MarksA: null, MarksB: null);
            }

            // The item limit applies to each snapshot separately, because ResetItems is called
            // between the two sides.
            var budget = new ItemTimeBudget(maxItems: MaxItemsPerSnapshot, maxDuration: MaxCompareDuration);
            var state = new SnapshotState(budget, model) { Side = "A" };
            var snapshotA = BuildSnapshot(a, tolerance, depth: 0, state: state);
            // Without this, side B would start with the items A already used and could be cut
            // short where A was not.
            budget.ResetItems();
            state.Side = "B";
            var snapshotB = BuildSnapshot(b, tolerance, depth: 0, state: state);

            var diffs = new List<CompareDiffDto>();
            bool truncated = false;
            // The path starts empty, so top-level differences read as "name" or "cutParts...", and
            // deeper ones are dotted on from there.
            DiffNodes(string.Empty, snapshotA, snapshotB, diffs, ref truncated, tolerance);

            var truncatedReasons = new List<string>();
            // Null means the budget was not exceeded; otherwise the text names what was being
            // counted.
            string budgetTruncation = budget.DescribeExceeded("cut parts + welds + reinforcements + secondaries + sub-assemblies");
            if (budgetTruncation != null)
                truncatedReasons.Add(budgetTruncation);
            if (state.DepthCapHit)
                truncatedReasons.Add($"sub-assemblies nested deeper than {MaxAssemblyDepth} level(s) were not compared");
            // Taken before the difference-cap reason is added, so it, like truncationDetail, means
            // only that a snapshot itself was incomplete, not that the list of differences was
            // capped.
            bool budgetHitWhileSnapshotting = truncatedReasons.Count > 0;
            string truncationDetail = string.Join(" and ", truncatedReasons);
            if (truncated)
                truncatedReasons.Add($"the {MaxDifferences}-difference cap was reached");
            // Counts all three causes: budget, depth cap and difference cap.
            bool isTruncated = truncatedReasons.Count > 0;
            string truncationReason = isTruncated ? string.Join(" and ", truncatedReasons) : null;

            logger.LogInformation("obdedor_compare_objects -> {DiffCount} difference(s) (truncated={Truncated}, reason={Reason}).",
                diffs.Count, isTruncated, truncationReason ?? "(none)");

            // A Tekla read that threw is swallowed and read as a null or a default, so a field that failed on one side may be
            // reported as a difference even when the two really match. Counted separately, this shows whether the
            // differences listed are real or whether the comparison was simply incomplete.
            var readErrors = state.ReadErrors;
            int readErrorCount = state.ReadErrorCount;
            if (readErrorCount > 0)
            {
                logger.LogWarning("obdedor_compare_objects: {Count} Tekla read(s) failed; the comparison is incomplete.", readErrorCount);
            }

            // Identical is declared only when nothing differs, neither snapshot was cut short and
            // no read failed. The mark fields are still read, and a note is appended only if
            // MarkNote finds them different.
            if (diffs.Count == 0 && !budgetHitWhileSnapshotting && readErrorCount == 0)
            {
                var (markNote, markFieldsA, markFieldsB) = MarkNote(model, a, b, onlyMarksDiffer: false, logger);
                return new CompareResultDto(Status: "ok", Message: "The two objects are identical within tolerance." + (markNote == null ? string.Empty : " " + markNote), Identical: true, Differences: Array.Empty<CompareDiffDto>(), TotalDifferences: 0, Truncated: false, TruncatedReason: null, ReadErrors: null, NumberingNote: markNote, MarksA: markFieldsA, MarksB: markFieldsB);
            }

            // Applies only to a complete, error-free comparison in which CompareMarkNote accepts
            // every difference path as a position mark. The result is then reported as differing
            // only in marks, with the note explaining them.
            if (!isTruncated && readErrorCount == 0 && CompareMarkNote.OnlyMarkDifferences(diffs.Select(d => d.Path).ToList()))
            {
                var (markNote, markFieldsA, markFieldsB) = MarkNote(model, a, b, onlyMarksDiffer: true, logger);
                string message = $"The two objects differ in {diffs.Count} place(s), all of them position marks." + (markNote == null ? string.Empty : " " + markNote);
                return new CompareResultDto(Status: "ok", Message: message, Identical: false, Differences: diffs, TotalDifferences: diffs.Count, Truncated: false, TruncatedReason: null, ReadErrors: null, NumberingNote: markNote, MarksA: markFieldsA, MarksB: markFieldsB);
            }

            // Marks the count as a lower bound whenever any truncation happened.
            string truncatedSuffix = isTruncated ? "+" : string.Empty;

            // A mark note names the fix for a difference that is only the position marks (the early return above, when nothing else
            // differs at all). With other differences also present, the note still describes the mark-side difference, so it goes
            // with the differences rather than being held back.
            string markNoteReal = null;
            Dictionary<string, string> markFieldsAReal = null, markFieldsBReal = null;
            // A mark note is only built when the comparison was complete and error-free and found
            // something. Otherwise the notes and fields stay null.
            if (!isTruncated && readErrorCount == 0 && diffs.Count > 0)
            {
                var (note, markA, markB) = MarkNote(model, a, b, onlyMarksDiffer: false, logger, otherDifferences: true);
                markNoteReal = note;
                markFieldsAReal = markA;
                markFieldsBReal = markB;
            }

            // Any incomplete snapshot or failed read makes the outcome unknown rather than
            // identical or different, even when no difference was found.
            if (budgetHitWhileSnapshotting || readErrorCount > 0)
            {
                bool? inconclusiveIdentical = null;
                var reasons = new List<string>();
                if (budgetHitWhileSnapshotting)
                    reasons.Add($"the comparison was cut short because {truncationDetail}");
                if (readErrorCount > 0)
                    reasons.Add($"{readErrorCount} read(s) from Tekla failed (see readErrors), so the comparison is incomplete and listed differences may be read failures rather than real differences");
                // For example, 3 differences with the budget exceeded give "The two objects differ
                // in 3+ place(s); however the comparison was cut short because ...", followed by
                // ". Identical is unknown."
                string inconclusiveMessage = (diffs.Count == 0
                    ? "No differences found, but"
                    : $"The two objects differ in {diffs.Count}{truncatedSuffix} place(s); however") + " " + string.Join(" and ", reasons) + ". Identical is unknown.";
                return new CompareResultDto(Status: "ok", Message: inconclusiveMessage, Identical: inconclusiveIdentical, Differences: diffs, TotalDifferences: diffs.Count, Truncated: isTruncated, TruncatedReason: truncationReason, ReadErrors: readErrorCount > 0 ? readErrors : null, NumberingNote: markNoteReal, MarksA: markFieldsAReal, MarksB: markFieldsBReal);
            }

            // Reached only with complete snapshots, no read errors and at least one difference,
            // possibly with the difference cap reached.
            string differMessage = $"The two objects differ in {diffs.Count}{truncatedSuffix} place(s).";
            if (markNoteReal != null)
            {
                return new CompareResultDto(Status: "ok", Message: differMessage + " " + markNoteReal, Identical: false, Differences: diffs, TotalDifferences: diffs.Count, Truncated: isTruncated, TruncatedReason: truncationReason, ReadErrors: null, NumberingNote: markNoteReal, MarksA: markFieldsAReal, MarksB: markFieldsBReal);
            }

            return new CompareResultDto(Status: "ok", Message: differMessage, Identical: false, Differences: diffs, TotalDifferences: diffs.Count, Truncated: isTruncated, TruncatedReason: truncationReason, ReadErrors: readErrorCount > 0 ? readErrors : null, NumberingNote: null, MarksA: null, MarksB: null);
        }

        /// <summary>
        /// Reads the numbering fields of both resolved objects and builds the <c>markNote</c> together with each side's fields.
        /// The note is <c>null</c> when the two mark sets are the same; the numbering settings are then not read.
        /// </summary>
        private static (string MarkNote, Dictionary<string, string> MarkFieldsA, Dictionary<string, string> MarkFieldsB) MarkNote(Model model, ModelObject a, ModelObject b, bool onlyMarksDiffer, ILogger logger, bool otherDifferences = false)
        {
            // Read afresh from the resolved objects rather than from the snapshots, so the note
            // does not depend on the snapshot's "pos" entries.
            Dictionary<string, string> fieldsA = ReadMarkFields(a);
            Dictionary<string, string> fieldsB = ReadMarkFields(b);
            // When the marks match, the numbering settings and log files are never touched.
            if (!CompareMarkNote.MarksDiffer(fieldsA, fieldsB))
            {
                return (null, fieldsA, fieldsB);
            }
            // If reading the settings fails, the failure is only logged at debug level, and the
            // note is built with null settings instead of failing the comparison.
            NumberingSettingsDto settings = null;
            try
            {
                string modelFolder = NumberingOperations.ModelFolder(model, logger);
                // The settings view is built from the last block of the model folder's numbering
                // log together with the raw settings.
                var (block, path, _) = NumberingLogFiles.LastBlock(modelFolder);
                settings = NumberingSettingsView.Build(NumberingOperations.ReadRawSettings(logger), block, preferApi: true, logFile: path);
            }
            catch (Exception e)
            {
                logger.LogDebug(e, "compare_objects: the numbering settings could not be read for the mark note.");
            }
            // Chooses the wording for marks that differ alongside other differences, or for marks
            // that differ on their own.
            string note = otherDifferences
                ? CompareMarkNote.DescribeWithOtherDifferences(fieldsA, fieldsB, settings)
                : CompareMarkNote.Describe(fieldsA, fieldsB, onlyMarksDiffer, settings);
            return (note, fieldsA, fieldsB);
        }

        private static (ModelObject A, ModelObject B) ResolveTwo(Model model, string guidA, string guidB)
        {
            // Whitespace-only GUIDs count as not given.
            bool hasA = !string.IsNullOrWhiteSpace(guidA), hasB = !string.IsNullOrWhiteSpace(guidB);
            if (!hasA && !hasB)
            {
                var selectedObjects = new List<ModelObject>();
                // With no GUIDs, the two objects come from the current selection in the Tekla UI,
                // in the order the selector enumerates them.
                ModelObjectEnumerator enumerator = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                while (enumerator.MoveNext() && selectedObjects.Count <= 2) selectedObjects.Add(enumerator.Current);
                if (selectedObjects.Count != 2) throw new ArgumentException($"Pass guidA and guidB, or select exactly two objects in the model first (found {selectedObjects.Count} currently selected).");
                return (selectedObjects[0], selectedObjects[1]);
            }
            // Giving exactly one GUID is an error rather than a mix of GUID and selection.
            if (!hasA || !hasB) throw new ArgumentException("Provide both guidA and guidB, or omit both to compare the current model selection (which must contain exactly two objects).");
            return (ResolveOrThrow(model, guidA), ResolveOrThrow(model, guidB));
        }

        private static ModelObject ResolveOrThrow(Model model, string guid)
        {
            // A GUID given in any accepted form (braces, no dashes) is passed on in the "D" form; anything else is passed on
            // trimmed but otherwise as given.
            string trimmed = (guid ?? string.Empty).Trim();
            // For example, a braced or dashless form parses and is passed on as the lowercase
            // dashed form. An all-zero GUID is not normalised and goes through trimmed as given.
            string normalised = Guid.TryParse(trimmed, out Guid parsed) && parsed != Guid.Empty
                ? parsed.ToString("D")
                : trimmed;
            // Resolve signals failure with null plus a message; the exception quotes the caller's
            // original input.
            return ModelEditOperations.Resolve(model, normalised, out string resolveError) ?? throw new ArgumentException($"'{guid}': {resolveError}");
        }

        /// <summary>
        /// Depth is only meaningful for assemblies; part snapshots do not recurse into further
        /// assemblies.
        /// </summary>
        private static Dictionary<string, object> BuildSnapshot(ModelObject obj, double tolerance, int depth, SnapshotState state) => obj switch
        {
            Part part => BuildPartSnapshot(part, tolerance, state),
            Assembly asm => BuildAssemblySnapshot(asm, tolerance, depth, state),
            _ => throw new ArgumentException("Unsupported object type for comparison: " + obj.GetType().Name),
        };

        /// <summary>
        /// The part's identity fields plus one list per kind of attached object. Each list builder
        /// checks the shared budget itself, so later lists may come back empty once an earlier one
        /// used up the budget.
        /// </summary>
        private static Dictionary<string, object> BuildPartSnapshot(Part part, double tolerance, SnapshotState state) => new()
        {
            ["type"] = part.GetType().Name,
            ["name"] = part.Name,
            ["profile"] = part.Profile?.ProfileString,
            ["material"] = part.Material?.MaterialString,
            ["class"] = part.Class,
            ["finish"] = part.Finish,
            ["pos"] = GetStringReportProperty(part, "PART_POS", state),
            ["reportProperties"] = ReadDoubleReportProperties(part, PartDoubleReportProps, state),
            ["userProperties"] = ReadUserProperties(part, state),
            ["cutParts"] = BuildCutParts(part, tolerance, state),
            ["welds"] = BuildWelds(part, tolerance, state),
            ["boltHoles"] = BuildBoltHoles(part, tolerance, state),
            ["reinforcements"] = BuildReinforcements(part, tolerance, state),
        };

        /// <summary>
        /// The main part gets a full part snapshot. Secondaries and sub-assemblies become keyed
        /// lists, with sub-assemblies nested one depth further.
        /// </summary>
        private static Dictionary<string, object> BuildAssemblySnapshot(Assembly assembly, double tolerance, int depth, SnapshotState state) => new()
        {
            ["type"] = "Assembly",
            ["name"] = assembly.Name,
            ["pos"] = GetStringReportProperty(assembly, "ASSEMBLY_POS", state),
            ["reportProperties"] = ReadDoubleReportProperties(assembly, PartDoubleReportProps, state),
            ["userProperties"] = ReadUserProperties(assembly, state),
            ["mainPart"] = assembly.GetMainPart() is Part mp ? BuildPartSnapshot(mp, tolerance, state) : null,
            ["secondaries"] = BuildSecondaries(assembly, tolerance, state),
            ["subassemblies"] = BuildSubassemblies(assembly, tolerance, depth, state),
        };

        private static List<ListItem> BuildCutParts(Part part, double tolerance, SnapshotState state)
        {
            var items = new List<ListItem>();
            // Once the budget is exhausted this returns an empty list. The other side may still
            // have items, so the resulting differences come with a truncation reason.
            if (state.Budget.Exhausted) return items;
            var enumerator = part.GetBooleans();
            if (enumerator == null) return items;
            // Computed once per part. If the part's coordinate system cannot be read, every cut's
            // relPos is null and its key ends in "null".
            Matrix toLocal = ToLocalMatrix(part, state);
            while (enumerator.MoveNext())
            {
                // A budget item is taken before the type check, so booleans that are skipped still
                // count against the budget.
                if (!state.Budget.TryTakeItem()) break;
                if (enumerator.Current is BooleanPart bp && bp.OperativePart is Part op)
                {
                    string profile = op.Profile?.ProfileString ?? string.Empty;
                    string type = bp.Type.ToString();
                    var relPos = ComputeRelativePosition(op, toLocal, state);
                    var node = new Dictionary<string, object> { ["profile"] = profile, ["type"] = type, ["relPos"] = relPos };
                    // With tolerance 0.5, a cut at (10.2, 0, 25) keys as "...|10,0,25", while one
                    // at 10.3 rounds to 10.5 and keys differently. DiffLists' group pass can still
                    // pair them, because 10.2 and 10.3 are within 0.5.
                    string key = $"{profile}|{type}|{FormatRelPos(relPos, tolerance)}";
                    // The group drops the position, so cuts that moved slightly but share profile
                    // and type can still be paired.
                    items.Add(new ListItem(key, node, $"{profile}|{type}"));
                }
            }
            // Ordinal sorting makes the list order, and so the order of differences, independent
            // of Tekla's enumeration order.
            items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
            return items;
        }

        private static List<ListItem> BuildWelds(Part part, double tolerance, SnapshotState state)
        {
            var items = new List<ListItem>();
            if (state.Budget.Exhausted) return items;
            var enumerator = part.GetWelds();
            if (enumerator == null) return items;
            // Weld positions are the weld's coordinate-system origin taken relative to this part,
            // like cut parts.
            Matrix toLocal = ToLocalMatrix(part, state);
            while (enumerator.MoveNext())
            {
                if (!state.Budget.TryTakeItem()) break;
                var weld = enumerator.Current;
                var reportValues = ReadDoubleReportProperties(weld, WeldDoubleReportProps, state);
                var relPos = ComputeRelativePosition(weld, toLocal, state);
                var node = new Dictionary<string, object> { ["reportProperties"] = reportValues, ["relPos"] = relPos };
                // Both the values and the position are rounded, so two welds with the same sizes
                // at the same place get the same key.
                string key = $"{FormatProps(reportValues, tolerance)}|{FormatRelPos(relPos, tolerance)}";
                items.Add(new ListItem(key, node, string.Empty));
            }
            items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
            return items;
        }

        /// <summary>
        /// The bolt groups the part carries, from <c>Part.GetBolts()</c>, each with its size, tolerance, hole type, the two slotted-hole
        /// lengths and the positions of its holes, measured in the part's own coordinate system.
        /// </summary>
        /// <remarks>
        /// Each group is counted once, by its identifier. Where the bolt axis can be worked out, the positions whose bolt misses the
        /// part are dropped; otherwise every position of the group is listed and the node says so.
        /// </remarks>
        private static List<ListItem> BuildBoltHoles(Part part, double tolerance, SnapshotState state)
        {
            var items = new List<ListItem>();
            if (state.Budget.Exhausted) return items;
            ModelObjectEnumerator enumerator;
            try
            {
                enumerator = part.GetBolts();
            }
            catch (Exception e)
            {
                state.RecordReadError(part, "bolt groups", e);
                return items;
            }
            if (enumerator == null) return items;

            Matrix toLocal = ToLocalMatrix(part, state);
            // Duplicates are skipped before a budget item is taken, so a repeated group costs
            // nothing.
            var counted = new HashSet<int>();
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is not BoltGroup group || !counted.Add(group.Identifier.ID)) continue;
                if (!state.Budget.TryTakeItem()) break;
                try
                {
                    // A group with no readable positions ends with an empty hole list and produces
                    // no item at all.
                    var positions = DetailOperations.ReadPositions(group) ?? new List<Point>();
                    bool axisWorkedOut = false;
                    List<Point> holePoints = positions;
                    if (positions.Count > 0)
                    {
                        var xs = new List<double>();
                        var ys = new List<double>();
                        // Only array and XY-list groups supply spacing lists; any other group type
                        // goes to DeriveFrame with empty lists.
                        if (group is BoltArray arrayGroup)
                        {
                            xs = BoltLayoutEditOperations.Distances(arrayGroup.GetBoltDistXCount(), arrayGroup.GetBoltDistX);
                            ys = BoltLayoutEditOperations.Distances(arrayGroup.GetBoltDistYCount(), arrayGroup.GetBoltDistY);
                        }
                        else if (group is BoltXYList listGroup)
                        {
                            xs = BoltLayoutEditOperations.Distances(listGroup.GetBoltDistXCount(), listGroup.GetBoltDistX);
                            ys = BoltLayoutEditOperations.Distances(listGroup.GetBoltDistYCount(), listGroup.GetBoltDistY);
                        }

                        BoltFrame derived = null;
                        try
                        {
                            derived = BoltLayoutEditOperations.DeriveFrame(state.Model, group, SolidProbe.ToVec3(group.FirstPosition), SolidProbe.ToVec3(group.SecondPosition), positions.Select(SolidProbe.ToVec3).ToList(), xs, ys);
                        }
                        catch (Exception)
                        {
                            // The axis could not be worked out for this group: all its positions are listed below.
                            derived = null;
                        }

                        if (derived != null)
                        {
                            Vector mainAxis = new Vector(derived.Axis.X, derived.Axis.Y, derived.Axis.Z);
                            // The hit test runs against this part only, and its first result
                            // decides which positions miss.
                            DetailOperations.BoltPartHits mainAxisHit = DetailOperations.BoltHitsPerPart(positions, [part], mainAxis, 5000).FirstOrDefault();
                            // An Unknown result is treated like an axis that could not be worked
                            // out: every position is kept and the note is added.
                            if (mainAxisHit != null && !mainAxisHit.Unknown)
                            {
                                axisWorkedOut = true;
                                // A position is dropped when it is the same point object as a
                                // missed point or lies within DefaultTolerance of one.
                                holePoints = positions.Where(p => !mainAxisHit.Missed.Any(m => ReferenceEquals(m, p) || Distance.PointToPoint(m, p) < DefaultTolerance)).ToList();
                            }
                        }
                    }

                    // Points are reported in the part's own frame, so two parts placed differently in the model compare alike.
                    if (holePoints.Count == 0) continue;
                    var coords = holePoints
                        .Select(p => toLocal == null ? p : toLocal.Transform(p))
                        .Select(p => FormattableString.Invariant($"{RoundToTolerance(p.X, Math.Max(tolerance, 0.5))},{RoundToTolerance(p.Y, Math.Max(tolerance, 0.5))},{RoundToTolerance(p.Z, Math.Max(tolerance, 0.5))}"))
                        .OrderBy(t => t, StringComparer.Ordinal)
                        .ToList();
                    var node = new Dictionary<string, object>
                    {
                        ["size"] = group.BoltSize,
                        ["tolerance"] = group.Tolerance,
                        ["holeType"] = group.HoleType.ToString(),
                        ["slotX"] = group.SlottedHoleX,
                        ["slotY"] = group.SlottedHoleY,
                        ["boltsIncluded"] = group.Bolt,
                        ["holes"] = coords.Count,
                        ["positions"] = string.Join(";", coords),
                    };
                    if (!axisWorkedOut)
                    {
                        node["note"] = "bolt axis not worked out: all the group's positions are listed";
                    }
                    // The key holds bolt size, tolerance, hole type and every rounded position, so
                    // groups pair exactly only when all holes coincide on the grid.
                    string key = FormattableString.Invariant($"M{group.BoltSize}+{group.Tolerance}|{node["holeType"]}|{node["positions"]}");
                    // The group is bolt size plus hole count, so a shifted group of the same size
                    // and count can still pair in the second pass.
                    items.Add(new ListItem(key, node, FormattableString.Invariant($"M{group.BoltSize}|{coords.Count}")));
                }
                catch (Exception e)
                {
                    // A failure in one group is recorded and only that group is skipped; the
                    // others are still listed.
                    state.RecordReadError(group, "bolt holes", e);
                }
            }
            items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
            return items;
        }

        private static List<ListItem> BuildReinforcements(Part part, double tolerance, SnapshotState state)
        {
            var items = new List<ListItem>();
            if (state.Budget.Exhausted) return items;
            var enumerator = part.GetReinforcements();
            if (enumerator == null) return items;
            // A budget item is taken only after MoveNext finds a next element, and the loop ends
            // as soon as the budget refuses one.
            while (enumerator.MoveNext() && state.Budget.TryTakeItem())
            {
                if (enumerator.Current is Tekla.Structures.Model.Reinforcement reinf)
                {
                    string name = reinf.Name ?? string.Empty;
                    var reportValues = ReadDoubleReportProperties(reinf, ReinforcementDoubleReportProps, state);
                    var node = new Dictionary<string, object> { ["name"] = name, ["reportProperties"] = reportValues };
                    // Paired by name plus rounded report values; the group is the name alone.
                    string key = $"{name}|{FormatProps(reportValues, tolerance)}";
                    items.Add(new ListItem(key, node, name));
                }
            }
            items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
            return items;
        }

        /// <summary>
        /// Each secondary is a full part snapshot, and all of its cuts, welds, holes and
        /// reinforcements also draw on the budget.
        /// </summary>
        private static List<ListItem> BuildSecondaries(Assembly assembly, double tolerance, SnapshotState state)
        {
            var items = new List<ListItem>();
            if (state.Budget.Exhausted) return items;
            var enumerator = assembly.GetSecondaries();
            if (enumerator == null) return items;
            // Secondary positions are taken relative to the assembly's coordinate system, not the
            // main part's.
            Matrix toLocal = ToLocalMatrix(assembly, state);
            foreach (ModelObject child in enumerator)
            {
                if (!state.Budget.TryTakeItem()) break;
                // Non-part children have already used a budget item when they are skipped.
                if (child is not Part partChild) continue;
                var node = BuildPartSnapshot(partChild, tolerance, state);
                var relPos = ComputeRelativePosition(partChild, toLocal, state);
                node["relPos"] = relPos;
                string profile = node["profile"] as string ?? string.Empty;
                string name = node["name"] as string ?? string.Empty;
                // Profile, name and rounded position make the exact key; profile and name alone
                // make the group.
                string key = $"{profile}|{name}|{FormatRelPos(relPos, tolerance)}";
                items.Add(new ListItem(key, node, $"{profile}|{name}"));
            }
            items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
            return items;
        }

        private static List<ListItem> BuildSubassemblies(Assembly assembly, double tolerance, int depth, SnapshotState state)
        {
            var items = new List<ListItem>();
            // At the cap no children are read. The cap is flagged only when children actually
            // exist, so a leaf assembly at depth 5 does not truncate the result.
            if (depth >= MaxAssemblyDepth)
            {
                if (HasSubAssembly(assembly))
                {
                    state.MarkDepthCapHit();
                }
                return items;
            }
            if (state.Budget.Exhausted) return items;
            var enumerator = assembly.GetSubAssemblies();
            if (enumerator == null) return items;
            foreach (ModelObject child in enumerator)
            {
                if (!state.Budget.TryTakeItem()) break;
                if (child is not Assembly subAsm) continue;
                // The recursion is one level deeper, and the nested assembly's own secondaries and
                // sub-assemblies also draw on the shared budget.
                var node = BuildAssemblySnapshot(subAsm, tolerance, depth + 1, state);
                string pos = node["pos"] as string ?? string.Empty;
                string name = node["name"] as string ?? string.Empty;
                // There is no position in the key, so same-named sub-assemblies with the same mark
                // pair in enumeration order after sorting.
                string key = $"{name}|{pos}";
                items.Add(new ListItem(key, node, name));
            }
            items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
            return items;
        }

        /// <summary>
        /// Only used at the depth cap, to decide whether anything was left out.
        /// </summary>
        private static bool HasSubAssembly(Assembly assembly)
        {
            try
            {
                var enumerator = assembly.GetSubAssemblies();
                if (enumerator == null) return false;
                foreach (object obj in enumerator)
                {
                    if (obj is Assembly) return true;
                }
                return false;
            }
            catch
            {
                // A failed check counts as having sub-assemblies, so the comparison is reported as
                // cut short rather than complete.
                return true;
            }
        }

        /// <summary>
        /// Returns null both when Tekla reports the property missing and when the read throws. Only
        /// the throw is recorded as a read error.
        /// </summary>
        private static string GetStringReportProperty(ModelObject obj, string name, SnapshotState state)
        {
            string value = string.Empty;
            try
            {
                return obj.GetReportProperty(name, ref value) ? value : null;
            }
            catch (Exception e)
            {
                state.RecordReadError(obj, $"report property {name}", e);
            }
            return null;
        }

        /// <summary>
        /// Any property not returned as a double is left out, so a value present on only one side
        /// appears as a difference with null on the other. If the call throws, the dictionary comes
        /// back empty and the failure is recorded.
        /// </summary>
        private static Dictionary<string, double> ReadDoubleReportProperties(ModelObject obj, IReadOnlyList<string> names, SnapshotState state)
        {
            var values = new Dictionary<string, double>(StringComparer.Ordinal);
            try
            {
                var keys = new ArrayList(names.ToArray());
                var values2 = new Hashtable();
                obj.GetDoubleReportProperties(keys, ref values2);
                foreach (string name in names)
                {
                    if (values2[name] is double d)
                    {
                        values[name] = d;
                    }
                }
            }
            catch (Exception e)
            {
                state.RecordReadError(obj, "report properties", e);
            }
            return values;
        }

        /// <summary>
        /// Doubles, ints and strings are kept as they are; anything else becomes its string form.
        /// An int 1 and a double 1.0 therefore differ, because LeafEquals applies the tolerance
        /// only to a pair of doubles.
        /// </summary>
        private static Dictionary<string, object> ReadUserProperties(ModelObject obj, SnapshotState state)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            try
            {
                var values2 = new Hashtable();
                obj.GetAllUserProperties(ref values2);
                foreach (DictionaryEntry entry in values2)
                {
                    values[entry.Key.ToString()] = entry.Value switch
                    {
                        double d => (object)d,
                        int i => (object)i,
                        string s => (object)s,
                        _ => (object)entry.Value?.ToString()
                    };
                }
            }
            catch (Exception e)
            {
                state.RecordReadError(obj, "user properties", e);
            }
            return values;
        }

        /// <summary>
        /// Builds a coordinate-system matrix that maps a point in the global frame into the parent's own local (origin-based) frame,
        /// or returns <c>null</c> when the parent's coordinate system cannot be read - in which case the child's relative position
        /// is reported as <c>null</c> (unknown) rather than as a fabricated absolute coordinate.
        /// </summary>
        private static Matrix ToLocalMatrix(ModelObject parent, SnapshotState state)
        {
            CoordinateSystem cs = SafeGetCoordinateSystem(parent, state);
            // Null propagates: ComputeRelativePosition then returns null for every child.
            return cs == null ? null : MatrixFactory.ToCoordinateSystem(cs);
        }

        /// <summary>
        /// Only the child's origin is compared, not its orientation. With the parent's origin at
        /// (1000,0,0) and axes aligned with global, a child origin at (1200,50,0) gives dx 200, dy
        /// 50, dz 0.
        /// </summary>
        private static Dictionary<string, object> ComputeRelativePosition(ModelObject child, Matrix toLocal, SnapshotState state)
        {
            if (toLocal == null) return null;
            CoordinateSystem cs = SafeGetCoordinateSystem(child, state);
            if (cs == null) return null;
            Point local = toLocal.Transform(cs.Origin);
            return new Dictionary<string, object>
            {
                ["dx"] = local.X,
                ["dy"] = local.Y,
                ["dz"] = local.Z
            };
        }

        /// <summary>
        /// A failed read is recorded and returns null, so the caller's position becomes unknown
        /// instead of throwing.
        /// </summary>
        private static CoordinateSystem SafeGetCoordinateSystem(ModelObject obj, SnapshotState state)
        {
            try
            {
                return obj.GetCoordinateSystem();
            }
            catch (Exception e)
            {
                state.RecordReadError(obj, "coordinate system", e);
            }
            return null;
        }

        /// <summary>
        /// A tolerance of zero or below, NaN or infinity leaves the value unchanged. With tolerance
        /// 0.5, 10.2 gives round(20.4) = 20, times 0.5, so 10.
        /// </summary>
        private static double RoundToTolerance(double value, double tolerance)
        {
            if (tolerance <= 0 || double.IsNaN(value) || double.IsInfinity(value)) return value;
            double rounded = Math.Round(value / tolerance) * tolerance;
            // Adding 0.0 turns -0.0 into +0.0, so -0.1 rounded at 0.5 formats as "0" rather than
            // "-0" and matches a key built from +0.1.
            return rounded + 0.0; // normalise -0.0
        }

        /// <summary>
        /// Keys are sorted so the text does not depend on dictionary order, for example
        /// "LENGTH=100,WEIGHT=12.5".
        /// </summary>
        private static string FormatProps(Dictionary<string, double> props, double tolerance) =>
            string.Join(",", props.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + RoundToTolerance(kv.Value, tolerance).ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// An unknown position formats as "null", so all items of the same kind with unknown
        /// positions share that key part. The casts rely on relPos coming from
        /// ComputeRelativePosition.
        /// </summary>
        private static string FormatRelPos(Dictionary<string, object> relPos, double tolerance) =>
            relPos == null ? "null" : FormattableString.Invariant($"{RoundToTolerance((double)relPos["dx"], tolerance)},{RoundToTolerance((double)relPos["dy"], tolerance)},{RoundToTolerance((double)relPos["dz"], tolerance)}");

        /// <summary>
        /// The two sides are walked by runtime type. Object dictionaries recurse per key, keyed
        /// lists go to DiffLists, double dictionaries compare per key with tolerance, and anything
        /// else is compared as a leaf. If the two sides have different shapes, such as a dictionary
        /// against null, they fall to the leaf case and the whole value is reported.
        /// </summary>
        private static void DiffNodes(string path, object a, object b, List<CompareDiffDto> diffs, ref bool truncated, double tolerance)
        {
            if (truncated || diffs.Count >= MaxDifferences)
            {
                truncated = true;
                return;
            }
            switch (a, b)
            {
                case (Dictionary<string, object> ad, Dictionary<string, object> bd):
                    // The union of both key sets in ordinal order. A key missing on one side
                    // reaches the leaf case as null and is reported unless both sides are null.
                    foreach (string key in new SortedSet<string>(ad.Keys.Concat(bd.Keys), StringComparer.Ordinal))
                    {
                        if (diffs.Count >= MaxDifferences) { truncated = true; return; }
                        ad.TryGetValue(key, out object av);
                        bd.TryGetValue(key, out object bv);
                        DiffNodes(Join(path, key), av, bv, diffs, ref truncated, tolerance);
                    }
                    break;
                case (List<ListItem> la, List<ListItem> lb):
                    DiffLists(path, la, lb, diffs, ref truncated, tolerance);
                    break;
                case (Dictionary<string, double> da, Dictionary<string, double> db):
                    foreach (string key in new SortedSet<string>(da.Keys.Concat(db.Keys), StringComparer.Ordinal))
                    {
                        if (diffs.Count >= MaxDifferences) { truncated = true; return; }
                        bool hasBoth = da.TryGetValue(key, out double av);
                        bool hasOther = db.TryGetValue(key, out double bv);
                        // A difference is added when the key exists on only one side, or when both
                        // sides have it and the values differ by more than the tolerance. The
                        // missing side is shown as null.
                        if (hasBoth != hasOther || (hasBoth && !DoublesEqual(av, bv, tolerance)))
                        {
                            diffs.Add(new CompareDiffDto(Join(path, key), hasBoth ? av.ToString(CultureInfo.InvariantCulture) : null, hasOther ? bv.ToString(CultureInfo.InvariantCulture) : null));
                        }
                    }
                    break;
                default:
                    if (!LeafEquals(a, b, tolerance)) diffs.Add(new CompareDiffDto(path, Stringify(a), Stringify(b)));
                    break;
            }
        }

        /// <summary>
        /// Pairs items in two passes and then reports the results. The first pass matches exact
        /// keys, pairing duplicates in order. The second pairs leftovers with equal Group whose
        /// nodes show no difference. Paired items are diffed under A's key; unpaired ones are
        /// reported as present on one side only.
        /// </summary>
        private static void DiffLists(string path, List<ListItem> a, List<ListItem> b, List<CompareDiffDto> diffs, ref bool truncated, double tolerance)
        {
            bool[] matchedB = new bool[b.Count];
            int[] matchA = new int[a.Count];
            for (int i = 0; i < a.Count; i++)
            {
                matchA[i] = -1;
                for (int j = 0; j < b.Count; j++)
                {
                    if (matchedB[j]) continue;
                    if (string.Equals(b[j].Key, a[i].Key, StringComparison.Ordinal))
                    {
                        matchA[i] = j; matchedB[j] = true; break;
                    }
                }
            }
            // closer-match pass: an unmatched A item whose Group equals an unmatched B item's Group with zero diffs pairs with it.
            for (int i = 0; i < a.Count; i++)
            {
                if (matchA[i] >= 0) continue;
                for (int j = 0; j < b.Count; j++)
                {
                    if (matchedB[j]) continue;
                    if (!string.Equals(b[j].Group, a[i].Group, StringComparison.Ordinal)) continue;
                    var probe = new List<CompareDiffDto>();
                    bool probeTruncated = false;
                    // The probe uses its own list, so trial comparisons never add to the real
                    // differences or the cap.
                    DiffNodes(string.Empty, a[i].Node, b[j].Node, probe, ref probeTruncated, tolerance);
                    // A pair found here has no differences, so when it is diffed again below it
                    // adds nothing. The exact keys still differ, so this pass absorbs small shifts
                    // across a rounding boundary.
                    if (probe.Count == 0 && !probeTruncated)
                    {
                        matchA[i] = j; matchedB[j] = true; break;
                    }
                }
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (diffs.Count >= MaxDifferences) { truncated = true; return; }
                var item = a[i];
                if (matchA[i] >= 0)
                {
                    // The path uses A's key even when B's key differs.
                    DiffNodes(Join(path, item.Key), item.Node, b[matchA[i]].Node, diffs, ref truncated, tolerance);
                }
                else
                {
                    // The whole unmatched node is written out through Stringify, with nested lists
                    // shown only as item counts.
                    diffs.Add(new CompareDiffDto(Join(path, item.Key), Stringify(item.Node), null));
                }
            }
            for (int j = 0; j < b.Count; j++)
            {
                if (diffs.Count >= MaxDifferences) { truncated = true; return; }
                if (!matchedB[j])
                {
                    diffs.Add(new CompareDiffDto(Join(path, b[j].Key), null, Stringify(b[j].Node)));
                }
            }
        }

        /// <summary>
        /// Equals treats NaN as equal to NaN and equal infinities as equal. Any other non-finite
        /// value differs. Finite values are equal when they differ by no more than the tolerance,
        /// inclusive: 10 and 10.5 are equal at tolerance 0.5.
        /// </summary>
        private static bool DoublesEqual(double a, double b, double tolerance)
        {
            if (a.Equals(b)) return true;
            if (double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(a) || double.IsInfinity(b)) return false;
            return Math.Abs(a - b) <= tolerance;
        }

        private static bool LeafEquals(object a, object b, double tolerance)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            if (a is double ad && b is double bd) return DoublesEqual(ad, bd, tolerance);
            // Strings and ints compare exactly; strings compare case-sensitively.
            return object.Equals(a, b);
        }

        /// <summary>
        /// Gives a readable value for a difference. Dictionaries are written with sorted keys, and
        /// lists only by their item count.
        /// </summary>
        private static string Stringify(object value) => value switch
        {
            null => null,
            Dictionary<string, object> d => "{" + string.Join(", ", d.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + Stringify(kv.Value))) + "}",
            Dictionary<string, double> dd => "{" + string.Join(", ", dd.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture))) + "}",
            List<ListItem> l => $"[{l.Count} item(s)]",
            double dv => dv.ToString(CultureInfo.InvariantCulture),
            bool bv => bv ? "true" : "false",
            _ => value.ToString()
        };

        /// <summary>
        /// Paths are dotted, for example "mainPart.cutParts.&lt;key&gt;.relPos.dx". Keys may
        /// themselves contain dots, such as "10.5", so a path cannot be split back on dots.
        /// </summary>
        private static string Join(string path, string key) => path.Length == 0 ? key : path + "." + key;
    }
}
