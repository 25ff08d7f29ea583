/*
 * Finds the bolt groups in a Tekla model that match a request's criteria, then counts them into a
 * histogram, lists one page of them, or selects them in the model view, depending on the request's
 * action. Find takes its objects from Source, which follows the request's scope (current
 * selection, saved filter, GUID list or whole model), reads each bolt group into a record with
 * Read, and tests the group criteria while watching a time budget. Part names and profiles cost a
 * batch read, so ReadParts fetches them afterwards, and only for matched entries that need them.
 * Counters for skipped, unreadable and re-read groups are shared between these steps, as is a
 * capped list of notes, and all of them end up in the result. FillFromApi reuses Read to answer
 * property lookups for a single group outside the search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Finds bolt groups by their properties and selects (or lists) what matched.
    /// </summary>
    public static class BoltSearchOperations
    {
        /// <summary>
        /// Used only as the tool label in the summary log line that Find writes.
        /// </summary>
        private const string FindBoltGroupsToolName = "obdedor_find_bolt_groups";
        /// <summary>
        /// Only the first three read failures get a note each; past that, one note with the total
        /// is added after the scan.
        /// </summary>
        private const int MaxUnreadableNotes = 3;
        /// <summary>
        /// Compared against the shared skipped counter, so GUID resolution notes stop once five
        /// objects have been skipped.
        /// </summary>
        private const int MaxUnresolvedNotes = 5;
        /// <summary>
        /// Progress is reported after every 250 scanned groups, e.g. at 250, 500 and 750.
        /// </summary>
        private const int ReportEvery = 250;
        /// <summary>
        /// A select call throws above this many matches, before anything is handed to Tekla, so the
        /// current selection is kept.
        /// </summary>
        private const int MaxSelect = 50000;
        /// <summary>
        /// Bucket cap passed to BoltSearch.Histogram for the count action.
        /// </summary>
        private const int MaxBuckets = 300;

        /// <summary>
        /// Scans the model, reads each bolt group in the set, and keeps those matching the criteria.
        /// The filter matching lives in <see cref="BoltSearch"/>.
        /// </summary>
        public static FindBoltGroupsResultDto Find(Model model, BoltSearchRequest request, Microsoft.Extensions.Logging.ILogger logger)
        {
            // Times the whole call, including the source fetch and the part reads; its total feeds
            // the logged rate and the result.
            Stopwatch watch = Stopwatch.StartNew();
            var notes = new List<string>();
            using SummaryContext summaryModelName = request.Action == "list" ? SummaryContext.Begin(model, request.Limit) : null;
            // Shared counters: skipped lumps together non-bolt objects, unreadable groups and
            // unresolved GUIDs, while unreadable and reselected feed their own notes.
            int reselected = 0;
            int unreadable = 0;
            int skipped = 0;
            int scanned = 0;
            // Stays null when the source size cannot be read, and always for the filter scope;
            // progress then reports a flat 50%.
            int? totalInScope = null;
            // Set only when the time budget ends the scan. Null means the scan was complete, which
            // the select action requires.
            string stoppedReason = null;
            var boltGroupEntries = new List<Entry>();

            ModelQueryOperations.WithAutoFetch(() =>
            {
                // Source can throw a validation exception before any scanning starts, e.g. for an
                // empty selection or an unknown filter name.
                IEnumerable<ModelObject> objects = Source(model, request, logger, notes, ref skipped, out totalInScope);
                ToolProgress.Percent(5, "bolt groups fetched; checking them");

                // This clock starts after the source is fetched, so fetch time does not count
                // against TimeBudget, though it does count in watch.
                var budget = Stopwatch.StartNew();
                foreach (ModelObject modelObject in objects)
                {
                    // Checked before each object, so a group already being read is finished first;
                    // the break then marks the result incomplete.
                    if (budget.Elapsed >= request.TimeBudget)
                    {
                        // E.g. a 30-second budget yields "time budget (30 s)".
                        stoppedReason = $"time budget ({request.TimeBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} s)";
                        break;
                    }

                    // Selection, filter and GUID sources can hold other object types. Those are
                    // counted as skipped but not as scanned.
                    if (modelObject is not BoltGroup group)
                    {
                        skipped++;
                        continue;
                    }
                    // scanned includes groups that then fail to read, so it counts every bolt
                    // group reached.
                    scanned++;

                    Entry entry;
                    try
                    {
                        // Read may reload the group through Select when its bulk data looks empty,
                        // and it counts that in reselected.
                        entry = Read(group, ref reselected);
                    }
                    catch (Exception ex)
                    {
                        // A failure counts as both unreadable and skipped. Only the first three
                        // failures get a note carrying the exception message.
                        unreadable++;
                        skipped++;
                        if (unreadable <= MaxUnreadableNotes)
                        {
                            notes.Add($"Bolt group {group.Identifier.ID} could not be read ({ex.Message}).");
                        }
                        continue;
                    }

                    // Only the group-level criteria are tested here, because part names and
                    // profiles have not been read yet.
                    if (BoltSearch.MatchesGroup(entry.Record, request.Criteria))
                    {
                        boltGroupEntries.Add(entry);
                    }

                    // With 1,000 groups in scope, scanning 250 reports 5 + (int)(80.0 * 250 /
                    // 1000) = 25%, and the last one reports 85%. An unknown total gives 50%.
                    if (scanned % ReportEvery == 0)
                    {
                        ToolProgress.Percent(
                            totalInScope is > 0
                                ? 5 + (int)(80.0 * scanned / totalInScope.Value)
                                : 50,
                            $"{scanned} bolt groups checked, {boltGroupEntries.Count} match so far");
                    }
                }

                return 0;
            });

            // The part test needs the bolted parts, which are read only for what matched.
            List<Entry> matching = boltGroupEntries;
            // ReadParts sets PartsRead on every entry it handles, so the list branch below will
            // not read those parts a second time.
            if (request.Criteria.HasPartCriterion)
            {
                ToolProgress.Percent(85, "reading the bolted parts' names and profiles");
                ReadParts(model, boltGroupEntries);
                matching = boltGroupEntries
                    .Where(e => BoltSearch.MatchesParts(e.Record, request.Criteria))
                    .ToList();
            }

            // E.g. seven failures give the three detailed notes from the loop plus this one with
            // the total of 7.
            if (unreadable > MaxUnreadableNotes)
            {
                notes.Add($"{unreadable} bolt groups in all could not be read and were skipped.");
            }
            if (reselected > 0)
            {
                notes.Add($"{reselected} bolt group(s) came from the bulk read without their settings or bolts" +
                          " and were read again one by one.");
            }

            // Completeness depends only on the time budget; skipped or unreadable objects do not
            // make a result incomplete.
            bool complete = stoppedReason == null;
            // Summed over the final matches, after any part filter, from each record's Count.
            int boltTotal = matching.Sum(e => e.Record.Count);
            string selector = BoltSearch.Describe(request.Criteria);
            string scope = ScopeText(request);
            // A stopped scan reads e.g. "the scan STOPPED at the time budget (30 s) after 1,200
            // bolt group(s) of 5,000 in the whole model, so these numbers cover only those"; the
            // "of" part appears only when the total is known.
            string note = complete
                ? $"{Count(scanned)} bolt group(s) checked in {scope}"
                : $"the scan STOPPED at the {stoppedReason} after {Count(scanned)} bolt group(s)" +
                  (totalInScope is int all ? $" of {Count(all)}" : string.Empty) +
                  $" in {scope}, so these numbers cover only those";

            // Each action fills only its own outputs; the rest stay null or false in the result.
            IReadOnlyList<BoltHistogramBucketDto> buckets = null;
            string grouped = null;
            int? boltsCounted = null;
            IReadOnlyList<BoltSearchRowDto> rows = null;
            int? returned = null;
            bool truncated = false;
            int? selected = null;

            string message;
            switch (request.Action)
            {
                case "list":
                {
                    // Ordering by id makes a given offset map to the same rows whenever the set of
                    // matches is the same.
                    List<Entry> ordered = matching.OrderBy(e => e.Record.Id).ToList();
                    (int offset, int returnedListed, int? next, bool isTruncated) page = BoltSearch.Page(ordered.Count, request.Offset, request.Limit);

                    // Included here because the details are listed below anyway, and
                    // skipping them leaves their Part block empty - it reads as if the
                    // bolts were bolted to nothing.
                    List<Entry> forRows = ordered.GetRange(page.offset, page.returnedListed);
                    // Entries whose parts were already read for the part test are left out, so
                    // each entry's parts are read at most once.
                    ReadParts(model, forRows.Where(e => !e.PartsRead).ToList());

                    // The positions are looked up only for the rows on this page. A lookup failure
                    // leaves that row's At unset.
                    foreach (Entry entry in forRows)
                    {
                        try
                        {
                            entry.Record.At = summaryModelName?.Locate(entry.Group);
                        }
                        catch (Exception)
                        {
                            // Best effort: the row is still listed, just without its positions.
                        }
                    }
                    rows = forRows.Select(e => ToRow(e.Record)).ToList();
                    returned = page.next;
                    truncated = page.isTruncated;
                    // E.g. offset 100 with 50 rows gives "rows 101-150 listed (by id)". An offset
                    // past the end gives zero rows and the first wording.
                    string shown = page.returnedListed == 0
                        ? $"no rows from offset {Count(request.Offset)}"
                        : $"rows {Count(page.offset + 1)}-{Count(page.offset + page.returnedListed)} listed (by id)";
                    message = $"{Count(matching.Count)} bolt group(s) match {selector} ({note}); {shown}" +
                              (page.isTruncated ? $", more follow: call again with offset={returned}." : ".");
                    break;
                }

                case "select":
                {
                    // Thrown before any change, so an incomplete scan leaves the Tekla selection
                    // as it was.
                    if (!complete)
                    {
                        throw new ModelEditValidationException(
                            $"Nothing was selected: {note}. Selecting only the groups checked " +
                            "would leave the rest out while looking complete; narrow the source " +
                            "(scope=selection, filterName) or raise timeBudgetSeconds.");
                    }
                    // Also checked before any selecting, so an oversized match set leaves the
                    // selection unchanged.
                    if (matching.Count > MaxSelect)
                    {
                        throw new ModelEditValidationException(
                            $"{Count(matching.Count)} bolt groups match {selector}, more than the " +
                            $"{Count(MaxSelect)} one call selects; nothing was selected. Narrow the filters.");
                    }
                    // With no matches, Select is never called and selected is reported as 0.
                    if (matching.Count == 0)
                    {
                        selected = 0;
                        message = $"No bolt group matches {selector} ({note}); the Tekla selection was left as it was.";
                        break;
                    }

                    ToolProgress.Percent(92, $"selecting {matching.Count} bolt groups");
                    // ModelObjectSelector.Select takes an ArrayList, so the matched groups are
                    // copied into one.
                    var picked = new ArrayList(matching.Count);
                    foreach (Entry entry in matching)
                    {
                        picked.Add(entry.Group);
                    }
                    bool ok = new Tekla.Structures.Model.UI.ModelObjectSelector().Select(picked);
                    if (!ok)
                    {
                        throw new InvalidOperationException(
                            $"Tekla refused to select the {matching.Count} matching bolt groups " +
                            "(ModelObjectSelector.Select returned false).");
                    }
                    // The count is read back from Tekla and falls back to the match count if that
                    // read fails. When the two differ, the message adds the real selection size.
                    selected = ReadSelectionCount() ?? matching.Count;
                    message = $"Selected {Count(matching.Count)} bolt group(s) ({Count(boltTotal)} bolts) matching {selector} in Tekla ({note})." +
                              (selected == matching.Count ? string.Empty : $" The Tekla selection now holds {Count(selected.Value)} object(s).");
                    break;
                }

                default: // count
                {
                    // Any action other than list or select takes this branch.
                    List<string> by = request.GroupBy;
                    // Histogram returns the buckets, capped at MaxBuckets, along with the number
                    // of bolts they cover through the out parameter.
                    buckets = BoltSearch.Histogram(
                        matching.Select(e => e.Record),
                        by,
                        MaxBuckets,
                        out int bolts);
                    // This step changes something only when the grouping includes "standard" and a
                    // bolt catalog can be read.
                    buckets = MarkCatalogStandards(buckets, by, notes); // catalog check
                    boltsCounted = bolts;
                    grouped = BoltSearch.HistogramText(by, buckets, bolts);
                    message = $"{Count(matching.Count)} bolt group(s) ({Count(boltTotal)} bolts) match {selector} ({note}). " +
                              $"By {string.Join(", ", by)}: {grouped}.";
                    break;
                }
            }

            // The count covers non-bolt objects, unreadable groups and unresolved GUIDs together.
            if (skipped > 0)
            {
                notes.Add($"{skipped} object(s) of the source were not bolt groups or could not be read, and were skipped.");
            }
            ToolProgress.Percent(100, "done");

            long elapsedMilliseconds = watch.ElapsedMilliseconds;
            // Groups per second: 1,500 groups in 2,000 ms gives 750.0. Below 1 ms the scanned
            // count itself is used, which avoids dividing by zero.
            double rate = elapsedMilliseconds > 0 ? Math.Round(scanned * 1000.0 / elapsedMilliseconds, 1) : scanned;
            logger.LogInformation(
                "{Tool}({Action}, {Scope}): {Scanned} bolt group(s) in {Elapsed} ms ({Rate}/s), {Matched} matched, {Reselected} re-read, complete={Complete}.",
                FindBoltGroupsToolName, request.Action, request.Scope, scanned, elapsedMilliseconds, rate, matching.Count, reselected, complete);

            // Offset and Limit are reported only for list, GroupBy only for count, and notes only
            // when there is at least one.
            return new FindBoltGroupsResultDto(
                request.Action,
                request.Scope,
                selector,
                scanned,
                matching.Count,
                boltTotal,
                complete,
                stoppedReason,
                totalInScope,
                request.Action == "count" ? request.GroupBy : null,
                buckets,
                grouped,
                boltsCounted,
                rows,
                request.Action == "list" ? request.Offset : null,
                request.Action == "list" ? request.Limit : null,
                returned,
                truncated,
                selected,
                skipped,
                notes.Count > 0 ? notes : null,
                elapsedMilliseconds,
                rate,
                message);
        }

        // ---- sources ------------------------------------------------------

        private static IEnumerable<ModelObject> Source(
            Model model, BoltSearchRequest request, Microsoft.Extensions.Logging.ILogger logger, List<string> notes, ref int skipped, out int? total)
        {
            // total stays null unless the source's size is known.
            total = null;
            switch (request.Scope)
            {
                case "selection":
                {
                    // Reads what is selected in the Tekla model view at the time of the call.
                    ModelObjectEnumerator selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                    // If the size cannot be read, Size returns null rather than 0, so the scan
                    // goes ahead with an unknown total.
                    total = Size(selected);
                    if (total == 0)
                    {
                        throw new ModelEditValidationException(
                            "scope=selection, but nothing is selected in the Tekla model view. " +
                            "Select the objects first, or omit scope for the whole model.");
                    }
                    return Enumerate(selected);
                }

                case "filter":
                {
                    string name = request.FilterName;
                    // The name is matched case-insensitively against two filter lists, one read
                    // with false and one with true. Because of ||, the second list is read only
                    // when the first has no match.
                    bool matches = SelectionFilterOperations.ListSelectionFilters(model, logger, false).Filters
                            .Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                        || SelectionFilterOperations.ListSelectionFilters(model, logger, true).Filters
                            .Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (!matches)
                    {
                        throw new ModelEditValidationException(
                            $"No saved selection filter named '{name}' was found (obdedor_list_filters lists them); " +
                            "Tekla would match nothing for an unknown name.");
                    }
                    try
                    {
                        // Only the GetObjectsByFilterName call sits inside this try. Enumerate is
                        // an iterator, so its MoveNext calls run later, in Find's loop.
                        ModelObjectEnumerator objects = model.GetModelObjectSelector().GetObjectsByFilterName(name);
                        // The filter scope has no known total, so progress falls back to the flat
                        // 50%.
                        total = null;
                        return Enumerate(objects);
                    }
                    catch (Exception ex)
                    {
                        throw new ModelEditValidationException($"Tekla rejected filter name '{name}': {ex.Message}");
                    }
                }

                case "guids":
                {
                    var resolved = new List<ModelObject>();
                    // A null GUID list counts as empty. That gives a total of 0 and an empty scan
                    // without an error, unlike the selection scope.
                    foreach (string guid in request.Guids ?? new List<string>())
                    {
                        // Each GUID that fails to resolve counts as skipped, and the first ones
                        // get a note carrying the resolver's failure text.
                        ModelObject modelObject = ModelEditOperations.Resolve(model, guid, out string failure);
                        if (modelObject == null)
                        {
                            skipped++;
                            if (skipped <= MaxUnresolvedNotes)
                            {
                                notes.Add($"{guid}: {failure}");
                            }
                            continue;
                        }
                        resolved.Add(modelObject);
                    }
                    // The total counts only the GUIDs that resolved.
                    total = resolved.Count;
                    return resolved;
                }

                default: // whole model
                {
                    // Only BoltGroup objects are requested, so this scope should yield no non-bolt
                    // objects to skip.
                    ModelObjectEnumerator all = model.GetModelObjectSelector()
                        .GetAllObjectsWithType(new[] { typeof(BoltGroup) });
                    total = Size(all);
                    return Enumerate(all);
                }
            }
        }

        /// <summary>The enumerator's size, or null when it cannot be read.</summary>
        private static int? Size(ModelObjectEnumerator enumerator)
        {
            try
            {
                return enumerator.GetSize();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lazy and skips null entries. Objects are pulled one at a time by Find's loop, which lets
        /// the time budget stop the scan partway through.
        /// </summary>
        private static IEnumerable<ModelObject> Enumerate(ModelObjectEnumerator enumerator)
        {
            while (enumerator.MoveNext())
            {
                if (enumerator.Current != null)
                {
                    yield return enumerator.Current;
                }
            }
        }

        // ---- reading ------------------------------------------------------

        /// <summary>Reads the bolt-group properties only. The parts need one per part, so they are read after the filter, for the matches alone.</summary>
        private static Entry Read(BoltGroup g, ref int reselected)
        {
            // A blank standard or an empty position list is taken as a sign the group came back
            // incomplete. The group is then reloaded with Select and its positions read again, and
            // only a successful Select is counted.
            ArrayList positions = g.BoltPositions;
            if (string.IsNullOrWhiteSpace(g.BoltStandard) || positions == null || positions.Count == 0)
            {
                if (((ModelObject)g).Select())
                {
                    reselected++;
                }
                positions = g.BoltPositions;
            }
            // A group whose GUID is empty gets an empty string instead of the all-zero GUID text.
            var rec = new BoltGroupRecord
            {
                Id = g.Identifier.ID,
                Guid = g.Identifier.GUID == Guid.Empty ? string.Empty : g.Identifier.GUID.ToString(),
                Type = g.GetType().Name,
                Standard = (g.BoltStandard ?? string.Empty).Trim(),
                Size = g.BoltSize,
                Tolerance = g.Tolerance,
                Site = g.BoltType == BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE,
                Count = positions?.Count ?? 0,
                BoltsIncluded = g.Bolt,
            };
            // A BoltCircle that reports no positions falls back to its rounded NumberOfBolts, e.g.
            // 7.6 becomes 8.
            if (rec.Count == 0 && g is BoltCircle circle && circle.NumberOfBolts > 0)
            {
                rec.Count = (int)Math.Round(circle.NumberOfBolts);
            }
            // Anything assigned before a failure here is kept, and everything after it stays at
            // its default.
            try
            {
                rec.HoleType = BoltHoleMapping.TypeName(g);
                rec.SlotX = g.SlottedHoleX;
                rec.SlotY = g.SlottedHoleY;
            }
            catch (Exception)
            {
                // An enum value this build does not know leaves the field empty rather than failing the row.
            }

            // The bolted parts by role. A part id can repeat, so they are kept distinct per group.
            var collected = new List<(string Role, ModelObject Part)>();
            // Parts are gathered in the order part to bolt to, part to be bolted, then the others.
            // An exception stops the gathering and keeps whatever was collected so far.
            try
            {
                Add("partToBoltTo", g.PartToBoltTo);
                Add("partToBeBolted", g.PartToBeBolted);
                foreach (ModelObject part in g.OtherPartsToBolt?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                {
                    Add("otherPart", part);
                }
            }
            catch (Exception)
            {
            }
            // At this point a part carries only its role and id; ReadParts fills in the name and
            // profile later.
            rec.Parts = collected
                .Select(p => new BoltSearchPart { Role = p.Role, Id = p.Part.Identifier.ID })
                .ToList();

            return new Entry(rec, g, collected);

            // The first role seen for an id wins: a part that is both partToBoltTo and an other
            // part is kept once, as partToBoltTo. A missing part or an id of 0 is dropped.
            void Add(string role, ModelObject part)
            {
                int id = part?.Identifier?.ID ?? 0;
                if (id > 0 && !collected.Any(p => p.Part.Identifier.ID == id))
                {
                    collected.Add((role, part));
                }
            }
        }

        /// <summary>
        /// Reads the name and profile of the bolted parts, once for each distinct part.
        /// </summary>
        private static void ReadParts(Model model, IReadOnlyList<Entry> entries)
        {
            // These three build one deduplicated part list across all entries. indexById maps a
            // part id to its position in distinct and partObjects, so both batch reads can be
            // looked up by that same index.
            var distinct = new List<Tekla.Structures.Identifier>();
            var partObjects = new List<ModelObject>();
            var indexById = new Dictionary<int, int>();
            foreach (Entry entry in entries)
            {
                foreach ((string _, ModelObject part) in entry.PartRefs)
                {
                    if (!indexById.ContainsKey(part.Identifier.ID))
                    {
                        indexById[part.Identifier.ID] = distinct.Count;
                        distinct.Add(part.Identifier);
                        partObjects.Add(part);
                    }
                }
            }

            List<string> names = null;
            List<string> profiles = null;
            if (distinct.Count > 0)
            {
                // One batch read per property instead of one read per part. Text looks each result
                // up by index and returns null when a list is null or too short.
                names = DesignLearnOperations.Strings(model, partObjects, distinct, "NAME");
                profiles = DesignLearnOperations.Strings(model, partObjects, distinct, "PROFILE");
            }

            // Every entry is marked read, even one with no parts or with null result lists.
            foreach (Entry entry in entries)
            {
                foreach (BoltSearchPart part in entry.Record.Parts)
                {
                    if (indexById.TryGetValue(part.Id, out int i))
                    {
                        part.Name = Text(names, i);
                        part.Profile = Text(profiles, i);
                    }
                }
                entry.PartsRead = true;
            }
        }

        /// <summary>
        /// Returns null for a missing list, an index past its end, or a blank value; anything else
        /// is trimmed.
        /// </summary>
        private static string Text(List<string> values, int i) =>
            values == null || i >= values.Count || string.IsNullOrWhiteSpace(values[i]) ? null : values[i].Trim();

        /// <summary>
        /// Any failure returns null, and Find then uses the match count in its place.
        /// </summary>
        private static int? ReadSelectionCount()
        {
            try
            {
                return new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects().GetSize();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Size and tolerance are rounded to three decimals, the bolt type becomes "site" or
        /// "workshop", and the DTO receives the negation of BoltsIncluded.
        /// </summary>
        private static BoltSearchRowDto ToRow(BoltGroupRecord r) => new BoltSearchRowDto(
            r.Id,
            r.Guid,
            r.Type,
            r.Standard,
            Math.Round(r.Size, 3),
            r.Count,
            Math.Round(r.Tolerance, 3),
            r.Site ? "site" : "workshop",
            r.HoleType,
            r.Slotted,
            !r.BoltsIncluded,
            r.Parts.Select(p => new BoltSearchPartDto(p.Role, p.Id, p.Name, p.Profile)).ToList(),
            r.At);

        /// <summary>
        /// Used in messages. Any unrecognised scope reads as the whole model, just as Source's
        /// default case scans the whole model.
        /// </summary>
        private static string ScopeText(BoltSearchRequest request)
        {
            return request.Scope switch
            {
                "selection" => "the Tekla selection",
                "filter" => $"the selection filter '{request.FilterName}'",
                "guids" => "the given objects",
                _ => "the whole model",
            };
        }

        /// <summary>
        /// Invariant grouping, e.g. 12345 becomes "12,345".
        /// </summary>
        private static string Count(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Marks each standard bucket with whether the bolt catalog knows that name,
        /// and adds a note on the standards it does not hold.
        /// </summary>
        private static IReadOnlyList<BoltHistogramBucketDto> MarkCatalogStandards(
            IReadOnlyList<BoltHistogramBucketDto> histogram, IReadOnlyList<string> by, List<string> notes)
        {
            // Without a "standard" grouping or without buckets, the histogram is returned as it
            // came in.
            if (!by.Contains("standard") || histogram.Count == 0)
            {
                return histogram;
            }
            List<BoltCatalogEntry> catalog = BoltCatalogOperations.TryRead();
            if (catalog == null || catalog.Count == 0)
            {
                return histogram; // No catalog, nothing to compare against.
            }
            var index = new BoltCatalogIndex(catalog);

            // Buckets with an empty standard are left as they are; the others become copies with
            // InCatalog set.
            List<BoltHistogramBucketDto> marked = histogram.Select(b =>
            {
                string name = b.Values.TryGetValue("standard", out string value) ? value : string.Empty;
                return name.Length > 0 ? b with { InCatalog = index.HasStandard(name) } : b;
            }).ToList();

            // Unknown standards are deduplicated case-insensitively. The note includes what a scan
            // of the Tekla environments folder finds for them.
            var unknown = marked.Where(b => b.InCatalog == false)
                .Select(b => b.Values["standard"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (unknown.Count > 0)
            {
                string mapping = BoltEnvironmentScan.EnvironmentsFolder(TeklaRuntimeDiagnostics.TeklaBinPath);
                notes.Add(BoltCatalogHint.HistogramNote(unknown, BoltEnvironmentScan.Find(mapping, unknown)));
            }
            return marked;
        }

        /// <summary>
        /// Fills the unread properties that the bolt group's API fields can answer,
        /// and returns the names it filled.
        /// </summary>
        internal static List<string> FillFromApi(
            Tekla.Structures.Model.BoltGroup g, Dictionary<string, object> properties, List<string> unread)
        {
            var filled = new List<string>();
            // Returns an empty list, without reading the group, when nothing is unread or no
            // unread name maps to an API field.
            if (unread.Count == 0 || !unread.Any(n => BoltSearch.ApiFieldFor(n) != null))
            {
                return filled;
            }
            BoltGroupRecord rec;
            try
            {
                // scratch takes the reselect count, which is not reported here, although Read can
                // still call Select on the group.
                var scratch = 0;
                rec = Read(g, ref scratch).Record;
            }
            catch (Exception)
            {
                return filled;
            }
            // The loop runs over a copy because unread shrinks inside it. Each filled name is
            // removed from unread and written into properties, replacing any existing value.
            foreach (string name in unread.ToList())
            {
                string field = BoltSearch.ApiFieldFor(name);
                if (field == null)
                {
                    continue;
                }
                properties[name] = BoltSearch.ApiFieldValue(rec, field);
                unread.Remove(name);
                filled.Add(name);
            }
            return filled;
        }

        /// <summary>A bolt group with its record and its bolted parts.</summary>
        private sealed class Entry
        {
            /// <summary>
            /// Ties the record to the live group, which the select and locate steps use, and to the
            /// part objects that ReadParts batch-reads. PartsRead starts as false.
            /// </summary>
            public Entry(BoltGroupRecord record, BoltGroup group, List<(string, ModelObject)> parts)
            {
                Record = record;
                Group = group;
                PartRefs = parts;
            }

            public BoltGroupRecord Record { get; }
            public BoltGroup Group { get; }
            public List<(string Role, ModelObject Part)> PartRefs { get; }
            public bool PartsRead { get; set; }
        }
    }
}
