using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Finds clashes without the clash engine's whole-scope run. Objects are sorted by box, pairs
    /// whose boxes overlap become candidates, and each candidate is measured on its own. Each
    /// object and each measured pair spends one item from a shared budget.
    /// </summary>
    internal static class PairwiseClashes
    {
        /// <summary>
        /// A selection larger than this is refused when it is read. Listed guids are not checked
        /// against it here.
        /// </summary>
        public const int MaxObjects = 2000;
        /// <summary>
        /// Once this many candidates are collected, the sweep stops and the result is marked
        /// truncated.
        /// </summary>
        public const int MaxCandidatePairs = 20000;
        /// <summary>
        /// Overlaps whose smallest side is at most this are treated as contact, not a clash. For
        /// example, a 0.3 mm sliver is dropped and a 0.6 mm one is kept.
        /// </summary>
        public const double ContactTolerance = 0.5;

        internal static TeklaMcpServer.Models.ClashCheckResultDto Run(
            Tekla.Structures.Model.Model model,
            ClashCheckRequest rq,
            System.Threading.CancellationToken ct,
            System.Diagnostics.Stopwatch clock,
            System.Collections.Generic.List<string> warnings)
        {
            return GlobalPlane.Run(model,
                () =>
                {
                    var acc = new ClashReportInput(rq, clock, warnings);
                    acc.Method = "pairwise";
                    acc.SelectionRestored = null;

                    // Listed guids take precedence over the selection. Guids that are not found
                    // are collected in NotFound and quoted in the error when nothing resolves.
                    var objects = rq.Guids != null
                        ? ClashCheckOperations.ResolveAll(model, rq.Guids, acc.NotFound)
                        : ReadSelectionObjects();

                    if (objects.Count == 0)
                    {
                        throw new System.ArgumentException(rq.Guids != null
                            ? "None of the given objects exist in the model, so nothing was checked: "
                              + string.Join("; ", System.Linq.Enumerable.Take(acc.NotFound, 10))
                            : "Nothing is selected in the Tekla model view. Select the objects to check, or pass guids.");
                    }
                    acc.ObjectsChecked = objects.Count;

                    // One budget spans the objects and the per-pair round trips as one whole.
                    var budget = new ItemTimeBudget(MaxObjects + MaxCandidatePairs, System.TimeSpan.FromSeconds(rq.TimeoutSeconds));
                    string status = "completed";

                    // A pair is always stored with its smaller id first, so "1 to 2" and
                    // "2 to 1" are one clash, not two.
                    var measured = new System.Collections.Generic.List<(int Id, Box Box, Tekla.Structures.Model.ModelObject Object)>(objects.Count);
                    var unsolid = new System.Collections.Generic.List<string>();
                    foreach (Tekla.Structures.Model.ModelObject obj in objects)
                    {
                        int id = obj.Identifier.ID;
                        // The id is recorded in scope before the cancellation and budget checks.
                        // The object being handled when the run stops is therefore still counted
                        // in scope.
                        acc.ScopeIds.Add(id);
                        acc.Objects[id] = obj;

                        if (ct.IsCancellationRequested) { status = "cancelled"; break; }
                        // The budget size is MaxObjects + MaxCandidatePairs items. The object loop
                        // can therefore exhaust the time, but never the item count on its own.
                        if (!budget.TryTakeItem()) { status = "timedOut"; break; }

                        var box = ClashReport.BoxOf(obj);
                        if (box.HasValue)
                        {
                            measured.Add((id, box.Value, obj));
                        }
                        else
                        {
                            unsolid.Add($"{obj.GetType().Name} {id}");
                        }
                    }
                    if (unsolid.Count > 0)
                    {
                        warnings.Add($"{unsolid.Count} object(s) have no solid to check (only parts, bolt groups and reinforcement do) and were "
                            + "skipped: " + string.Join(", ", System.Linq.Enumerable.Take(unsolid, 10))
                            + (unsolid.Count > 10 ? ", ..." : string.Empty));
                    }

                    // A bolt group and the parts it bolts are joined by design, their
                    // solids overlapping where they meet, so those pairs are skipped
                    // rather than listing every joint as a clash.
                    var boltedPairsToSkip = new System.Collections.Generic.HashSet<(int, int)>();
                    foreach (var item in measured)
                    {
                        if (item.Object is Tekla.Structures.Model.BoltGroup boltGroup)
                        {
                            foreach (int partId in BoltedPartIds(boltGroup))
                            {
                                boltedPairsToSkip.Add((System.Math.Min(item.Id, partId), System.Math.Max(item.Id, partId)));
                            }
                        }
                    }

                    // Sorting by MinX is what lets the inner loop stop at the first box that
                    // starts past box i's MaxX. For example, for box i spanning x 0..100, a box j
                    // starting at x 120 ends the scan, and so does every box after it.
                    var sweep = measured.OrderBy(b => b.Box.MinX).ToList();
                    var candidates = new System.Collections.Generic.List<(int Small, int Large)>();
                    bool pairCapHit = false;
                    int boltedSkipped = 0;
                    // Once the cap is hit the rest of the sweep is thrown away by this
                    // flag: C# has no labelled break, so a `break` only leaves the
                    // inner loop.
                    bool abandon = false;
                    for (int i = 0; i < sweep.Count && !abandon; i++)
                    {
                        for (int j = i + 1; j < sweep.Count; j++)
                        {
                            if (sweep[j].Box.MinX > sweep[i].Box.MaxX)
                            {
                                break; // every later box starts past this one ends
                            }
                            // Overlapping in x only narrows the candidates. The full three-axis
                            // intersection decides.
                            if (sweep[i].Box.Intersect(sweep[j].Box) == null)
                            {
                                continue;
                            }
                            var pair = (System.Math.Min(sweep[i].Id, sweep[j].Id), System.Math.Max(sweep[i].Id, sweep[j].Id));
                            // Only a guid listed twice can produce this. The selection path
                            // already drops duplicate ids.
                            if (pair.Item1 == pair.Item2)
                            {
                                continue; // the same object offered twice
                            }
                            if (boltedPairsToSkip.Contains(pair))
                            {
                                boltedSkipped++;
                                continue;
                            }
                            // The cap is checked only after the self and bolted pairs are skipped,
                            // so those pairs never count toward it.
                            if (candidates.Count >= MaxCandidatePairs)
                            {
                                pairCapHit = true;
                                abandon = true;
                                break;
                            }
                            candidates.Add(pair);
                        }
                    }
                    if (pairCapHit)
                    {
                        acc.TruncatedReasons.Add(System.FormattableString.Invariant($"candidate pair cap ({MaxCandidatePairs:N0} box-overlapping pairs checked; more exist)"));
                    }

                    // The engine is handed one pair per call, never the whole scope.
#pragma warning disable CS0618
                    var engine = model.GetClashCheckHandler();
#pragma warning restore CS0618
                    int pairCalls = 0;
                    int refusedPairs = 0;
                    int volumeConfusions = 0;
                    int solidCheckErrors = 0;
                    string firstSolidError = null;
                    foreach (var pair in candidates)
                    {
                        // If the object loop already stopped on cancellation or timeout, no pair
                        // is measured at all.
                        if (status != "completed")
                        {
                            break;
                        }
                        if (ct.IsCancellationRequested) { status = "cancelled"; break; }
                        // Checked before the round trip the pair is about to spend.
                        if (!budget.TryTakeItem()) { status = "timedOut"; break; }

                        System.Collections.ArrayList measuredVolumes;
                        try
                        {
                            // The count rises before the call, so refused and failed pairs are
                            // included in it. The message detail later subtracts them to get the
                            // number actually measured.
                            pairCalls++;
                            measuredVolumes = engine.GetIntersectionBoundingBoxes(
                                acc.Objects[pair.Small].Identifier,
                                acc.Objects[pair.Large].Identifier);
                        }
                        catch (System.ArgumentException)
                        {
                            // A pair of object types the engine will not measure.
                            // Counted, not reported one by one.
                            refusedPairs++;
                            continue;
                        }
                        catch (System.Exception ex)
                        {
                            solidCheckErrors++;
                            if (firstSolidError == null)
                            {
                                firstSolidError = ex.Message;
                            }
                            continue;
                        }

                        var boxes = measuredVolumes
                            .OfType<Tekla.Structures.Geometry3d.AABB>()
                            .Select(ClashReport.ToBox)
                            .Where(v => ClashReport.SmallestSide(v) > ContactTolerance)
                            .ToList();
                        if (boxes.Count == 0)
                        {
                            continue; // boxes that only meet is not a clash
                        }

                        // GetIntersectionBoundingBoxes measures axis-aligned boxes, so two
                        // parts whose boxes overlap while their material does not would be
                        // reported as a clash. For two parts the volume is proved here: a
                        // box is dropped only when no line through it is inside both solids.
                        if (acc.Objects[pair.Small] is Tekla.Structures.Model.Part partSmall
                            && acc.Objects[pair.Large] is Tekla.Structures.Model.Part partLarge)
                        {
                            var solidSmall = SafeSolid(partSmall);
                            var solidLarge = SafeSolid(partLarge);
                            // If either solid cannot be read, the engine's boxes are kept
                            // unchecked rather than discarded.
                            if (solidSmall != null && solidLarge != null)
                            {
                                boxes = boxes.Where(box =>
                                {
                                    var overlap = SolidsOverlap(solidSmall, solidLarge, box);
                                    // A null result, where some line could not be measured, keeps
                                    // the box. Only a proven false drops it.
                                    return overlap != false;
                                }).ToList();
                                if (boxes.Count == 0)
                                {
                                    volumeConfusions++;
                                    continue;
                                }
                            }
                        }

                        // The reported size is the smallest side of the union of the surviving
                        // boxes, rounded to 0.1 mm.
                        var volume = ClashReport.Union(boxes);
                        var small = ClashReport.SmallestSide(volume);
                        acc.Records.Add(new ClashRecord("VOLUME", System.Math.Round(small, 1), pair.Small, pair.Large,
                            ClashReport.Location(volume, boxes.Count, "clashVolumes")));
                    }

                    if (refusedPairs > 0)
                    {
                        warnings.Add(
                            $"{refusedPairs} pair(s) were refused by Tekla as unsupported object types and were not checked.");
                    }
                    if (volumeConfusions > 0)
                    {
                        warnings.Add(
                            $"{volumeConfusions} part pair(s) overlap only as boxes (no line through the overlap is inside both solids), " +
                            "so they are not reported as clashes.");
                    }
                    if (solidCheckErrors > 0)
                    {
                        warnings.Add(
                            $"{solidCheckErrors} pair(s) could not be measured; the first error: {firstSolidError}");
                    }

                    acc.Status = status;
                    acc.Received = acc.Records.Count;
                    acc.Options = $"pairwise: {measured.Count} object(s) with a solid, {candidates.Count} candidate pair(s) with overlapping boxes, "
                        + $"{pairCalls} GetIntersectionBoundingBoxes call(s), {boltedSkipped} bolt-to-bolted-part pair(s) skipped, "
                        + System.FormattableString.Invariant($"contact tolerance {ContactTolerance} mm");
                    acc.PairCalls = pairCalls;
                    acc.PairsUnmeasured = refusedPairs + solidCheckErrors;
                    // The word is used only when some candidates were not reached. That happens
                    // only when the pair loop broke with status cancelled or timedOut.
                    string statusWord = status == "cancelled" ? "cancel" : "timeout";
                    // For example, with 10 candidates, 8 calls, 1 refused and 0 errors, the text
                    // reads "7 of them were measured (2 not reached before the ...)".
                    acc.MessageDetail = (pairCalls == candidates.Count && refusedPairs + solidCheckErrors == 0)
                        ? $" {candidates.Count} pair(s) had overlapping boxes and were measured."
                        : $" {candidates.Count} pair(s) had overlapping boxes; "
                          + $"{pairCalls - refusedPairs - solidCheckErrors} of them were measured"
                          + (pairCalls < candidates.Count ? $" ({candidates.Count - pairCalls} not reached before the {statusWord})." : ".");

                    // Post-processing gets its own budget, sized by the requested clash count. For
                    // example, MaxClashes 100 gives 900 items.
                    var postBudget = new ItemTimeBudget(rq.MaxClashes * 4 + 500, ClashReport.PostProcessBudget);
                    return ClashReport.Build(model, acc, postBudget);
                });
        }

        // All selected objects, in selection order, with nulls and duplicates skipped.
        // A selection of more than MaxObjects objects is refused.
        private static System.Collections.ArrayList ReadSelectionObjects()
        {
            // Refusing here, at the first object past MaxObjects, stops the read before the rest
            // of a large selection is enumerated.
            return ModelQueryOperations.WithAutoFetch(() =>
            {
                var objects = new System.Collections.ArrayList();
                var seen = new System.Collections.Generic.HashSet<int>();
                var enumerator = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                while (enumerator.MoveNext())
                {
                    var o = enumerator.Current;
                    // Duplicates are detected by model id, so the same object is kept once, at its
                    // first position.
                    if (o == null || !seen.Add(o.Identifier.ID))
                    {
                        continue;
                    }
                    // The check runs before the add, so exactly MaxObjects objects are accepted
                    // and the next distinct one throws.
                    if (objects.Count >= MaxObjects)
                    {
                        throw new System.ArgumentException(
                            "More than " + MaxObjects.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                            + " objects are selected, too many for method=pairwise. Use method=tekla, or select fewer objects.");
                    }
                    objects.Add(o);
                }
                return objects;
            });
        }

        // The parts a bolt group bolts together: its two connected parts plus any
        // others.
        private static System.Collections.Generic.IEnumerable<int> BoltedPartIds(Tekla.Structures.Model.BoltGroup bolt)
        {
            // Ids are filtered to positive values, and duplicates are harmless because the caller
            // adds them to a set.
            var ids = new System.Collections.Generic.List<int>();
            try
            {
                var partToBoltTo = bolt.PartToBoltTo?.Identifier;
                if (partToBoltTo != null && partToBoltTo.ID > 0)
                {
                    ids.Add(partToBoltTo.ID);
                }
                var partToBeBolted = bolt.PartToBeBolted?.Identifier;
                if (partToBeBolted != null && partToBeBolted.ID > 0)
                {
                    ids.Add(partToBeBolted.ID);
                }
                var otherParts = bolt.GetOtherPartsToBolt()
                    ?.OfType<Tekla.Structures.Model.ModelObject>()
                    ?? System.Linq.Enumerable.Empty<Tekla.Structures.Model.ModelObject>();
                foreach (var other in otherParts)
                {
                    if (other.Identifier.ID > 0)
                    {
                        ids.Add(other.Identifier.ID);
                    }
                }
            }
            catch
            {
                // A bolt group whose parts cannot be read is still checked; its overlap
                // with those parts is then reported rather than skipped.
            }
            return ids;
        }

        /// <summary>
        /// Returns null instead of throwing when the solid is missing, invalid or unreadable. The
        /// caller then keeps the engine's boxes for that pair.
        /// </summary>
        private static Tekla.Structures.Model.Solid SafeSolid(Tekla.Structures.Model.Part part)
        {
            try
            {
                var solid = part.GetSolid();
                return solid != null && solid.IsValid() ? solid : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        // Whether two solids really share material inside an overlap box, tested with
        // lines along each axis through a 7 × 7 grid across the box. True as soon as a
        // line runs inside both solids for more than the contact tolerance, false when
        // no line does, and null when some line could not be measured and none overlapped.
        internal static bool? SolidsOverlap(Tekla.Structures.Model.Solid a, Tekla.Structures.Model.Solid b, Box box)
        {
            bool unmeasured = false;
            double[] lo = { box.MinX, box.MinY, box.MinZ };
            double[] hi = { box.MaxX, box.MaxY, box.MaxZ };
            // Each grid point samples the centre of a cell, (i + 0.5) / 7 across the box. For a
            // box 70 mm wide, the lines cross at 5, 15, …, 65 mm. There are 3 × 49 = 147 lines per
            // box at most, each probed against both solids.
            for (int axis = 0; axis < 3; axis++)
            {
                int across1 = (axis + 1) % 3;
                int across2 = (axis + 2) % 3;
                const int steps = 7;
                for (int i = 0; i < steps; i++)
                {
                    for (int j = 0; j < steps; j++)
                    {
                        var point = new double[3];
                        point[across1] = lo[across1] + (hi[across1] - lo[across1]) * (i + 0.5) / steps;
                        point[across2] = lo[across2] + (hi[across2] - lo[across2]) * (j + 0.5) / steps;
                        var start = (double[])point.Clone();
                        var end = (double[])point.Clone();
                        // Extended 100 m past the box on both sides, so the line enters
                        // and leaves each solid.
                        start[axis] = lo[axis] - 100000.0;
                        end[axis] = hi[axis] + 100000.0;

                        var intervalsA = Intervals(a, start, end, axis);
                        var intervalsB = Intervals(b, start, end, axis);
                        // A line that cannot be read does not end the test. The remaining lines
                        // may still prove an overlap.
                        if (intervalsA == null || intervalsB == null)
                        {
                            unmeasured = true;
                            continue;
                        }
                        foreach (var ia in intervalsA)
                        {
                            foreach (var ib in intervalsB)
                            {
                                // Spans are compared pairwise. A shared length of exactly the
                                // tolerance does not count. For example, [0, 10] and [9.6, 20]
                                // share 0.4 mm and are not an overlap.
                                if (System.Math.Min(ia.Item2, ib.Item2) - System.Math.Max(ia.Item1, ib.Item1) > ContactTolerance)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return unmeasured ? (bool?)null : false;
        }

        // The spans of a line that lie inside a solid, as coordinates along the axis:
        // the hits are sorted, hits closer than 0.01 are merged, and they are paired
        // into entry and exit. Null when the hits cannot be read or do not pair up.
        private static System.Collections.Generic.List<(double, double)> Intervals(
            Tekla.Structures.Model.Solid solid, double[] start, double[] end, int axis)
        {
            var hits = SolidProbe.Hits(solid,
                new Tekla.Structures.Geometry3d.Point(start[0], start[1], start[2]),
                new Tekla.Structures.Geometry3d.Point(end[0], end[1], end[2]));
            if (hits == null)
            {
                return null;
            }
            // Only the coordinate along the line's own axis matters. The other two are fixed by
            // the grid point.
            var values = hits.Select(h => axis == 0 ? h.X : axis == 1 ? h.Y : h.Z).OrderBy(v => v).ToList();
            var distinct = new System.Collections.Generic.List<double>();
            foreach (var v in values)
            {
                // Merging near-equal hits removes the duplicate hit a line can report where it
                // crosses an edge or meets two faces at once.
                if (distinct.Count == 0 || v - distinct[distinct.Count - 1] > 0.01)
                {
                    distinct.Add(v);
                }
            }
            // An odd number of hits cannot be split into entry and exit pairs. The line is then
            // treated as unmeasured, not as empty.
            if (distinct.Count % 2 == 1)
            {
                return null;
            }
            var spans = new System.Collections.Generic.List<(double, double)>();
            for (int i = 0; i < distinct.Count; i += 2)
            {
                spans.Add((distinct[i], distinct[i + 1]));
            }
            return spans;
        }
    }
}
