using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pure comparison layer for <c>compare_copy_to_source</c>. It compares the welds, bolts and
    /// part links of a copied set with those of its source, using a copy-to-source id map. There
    /// are no model and no Tekla references here, so the reconciliation is easy to pin with unit tests.
    /// </summary>
    public static class CopyAttachmentCheck
    {
        /// <summary>Maps an id in the copied set to its source id; an id the clone kept is unchanged.</summary>
        public static int MapBack(int id, IReadOnlyDictionary<int, int> copyToSource)
        {
            int source;
            return copyToSource.TryGetValue(id, out source) ? source : id;
        }

        /// <summary>
        /// Makes the joint key independent of weld direction: (7,3) and (3,7) both become (3,7), so
        /// main and secondary welds on one joint are counted together.
        /// </summary>
        private static (int low, int high) Key(int x, int y) => x <= y ? (x, y) : (y, x);

        /// <summary>
        /// Compares the copy's welds, mapped back to source ids, with the source's welds. It returns
        /// the surplus welds, the deficits on joints whose source parts were all copied, and the
        /// welds on joints the source never had.
        /// </summary>
        public static WeldReconciliation ReconcileWelds(
            IReadOnlyCollection<WeldLink> source,
            IReadOnlyCollection<WeldLink> copy,
            IReadOnlyDictionary<int, int> copyToSource,
            IReadOnlyCollection<int> sourceParts)
        {
            // Holds the source ids that have at least one copy. An id found here but not among the
            // map's keys is an original part, not a copy.
            var copiedHere = new HashSet<int>(copyToSource.Values);
            var sources = new HashSet<int>(sourceParts);

            var wanted = new Dictionary<(int low, int high), int>();
            var sourceOrient = new Dictionary<(int main, int sec), int>();
            // Duplicate rows for one weld id count once, and the first row wins. The copy side is
            // deduplicated the same way, so repeated rows never look like surplus.
            foreach (var w in source.GroupBy(w => w.WeldId).Select(g => g.First()))
            {
                var k = Key(w.MainId, w.SecondaryId);
                wanted[k] = wanted.TryGetValue(k, out var c) ? c + 1 : 1;
                // The directed count is kept beside the undirected one, so a surplus pick can tell
                // which orientation the copy has too many of.
                var ok = (w.MainId, w.SecondaryId);
                sourceOrient[ok] = sourceOrient.TryGetValue(ok, out var oc) ? oc + 1 : 1;
            }

            // A copy weld is marked Cross when either end is still an original part that was
            // itself copied, so the weld points back into the source instead of at the copy.
            var mapped = copy.GroupBy(w => w.WeldId).Select(g => g.First())
                .Select(w => new
                {
                    Weld = w,
                    Main = MapBack(w.MainId, copyToSource),
                    Secondary = MapBack(w.SecondaryId, copyToSource),
                    Cross = (!copyToSource.ContainsKey(w.MainId) && copiedHere.Contains(w.MainId))
                         || (!copyToSource.ContainsKey(w.SecondaryId) && copiedHere.Contains(w.SecondaryId)),
                }).ToList();

            var surplus = new List<SurplusWeld>();
            var countDiffs = new List<AttachmentCountDifference>();

            foreach (var g in mapped
                .GroupBy(m => Key(m.Main, m.Secondary))
                .OrderBy(g => g.Key.low).ThenBy(g => g.Key.high))
            {
                int produced = g.Count();
                // No wanted entry leaves required at 0. Such joints get no per-weld surplus
                // ranking, because there is no source count to trim down to.
                if (!wanted.TryGetValue(g.Key, out var required) || required == 0)
                {
                    // The source has no weld on this joint: every such weld between two copied parts is a cross weld.
                    foreach (var m in g.Where(m => copyToSource.ContainsKey(m.Weld.MainId) && copyToSource.ContainsKey(m.Weld.SecondaryId)))
                    {
                        surplus.Add(new SurplusWeld(m.Weld.WeldId, m.Weld.MainId, m.Weld.SecondaryId, g.Key.low, g.Key.high,
                            Swapped: false, Cross: false, Misbound: true));
                    }

                    // Welds on this joint that touch a part outside the copy are reported as an unexpected count.
                    int othersCopied = g.Count(m => !copyToSource.ContainsKey(m.Weld.MainId) || !copyToSource.ContainsKey(m.Weld.SecondaryId));
                    if (othersCopied > 0) countDiffs.Add(new AttachmentCountDifference([g.Key.low, g.Key.high], 0, othersCopied));
                    continue;
                }
                // Shortfalls are handled by the deficit pass below, so this loop only trims
                // excess.
                if (produced <= required) continue;

                var pool = g.ToList();
                var orientCount = pool.GroupBy(m => (m.Main, m.Secondary)).ToDictionary(x => x.Key, x => x.Count());
                // Removes exactly produced minus required welds. For example, 3 welds on a joint
                // the source welds once gives 2 surplus entries.
                for (int i = 0; i < produced - required; i++)
                {
                    // prefer the cross-referencing one, then the duplicated orientation, then the newest id
                    var victim = pool.OrderByDescending(m => m.Cross)
                        .ThenByDescending(m => orientCount[(m.Main, m.Secondary)] >
                                                (sourceOrient.TryGetValue((m.Main, m.Secondary), out var at) ? at : 0))
                        .ThenByDescending(m => m.Weld.WeldId).First();
                    // Recomputed for the chosen weld, after ranking, so the flag matches the
                    // orientation count at the moment it was picked.
                    bool dup = orientCount[(victim.Main, victim.Secondary)] >
                                (sourceOrient.TryGetValue((victim.Main, victim.Secondary), out var at0) ? at0 : 0);
                    surplus.Add(new SurplusWeld(victim.Weld.WeldId, victim.Weld.MainId, victim.Weld.SecondaryId, g.Key.low, g.Key.high,
                        Swapped: dup, Cross: victim.Cross, Misbound: false));
                    pool.Remove(victim);
                    // The pool and orientation count shrink after each pick. Without this, the
                    // same weld or a stale orientation excess would decide the next pick.
                    orientCount[(victim.Main, victim.Secondary)]--;
                }
            }

            var deficits = new List<AttachmentCountDifference>();
            var produceByKey = mapped
                .GroupBy(m => Key(m.Main, m.Secondary))
                .ToDictionary(g => g.Key, g => g.Count());

            foreach (var kv in wanted.OrderBy(p => p.Key.low).ThenBy(p => p.Key.high))
            {
                // A joint counts only if every end that is a source part was copied and at least
                // one end was copied. A partly copied joint is not expected to be welded on the
                // copy.
                bool copiedDependentSide = (!sources.Contains(kv.Key.low) || copiedHere.Contains(kv.Key.low))
                    && (!sources.Contains(kv.Key.high) || copiedHere.Contains(kv.Key.high))
                    && (copiedHere.Contains(kv.Key.low) || copiedHere.Contains(kv.Key.high));
                if (!copiedDependentSide) continue; // only joints whose source parts were all copied
                // A joint the copy never produced leaves produced at 0, so the full source count
                // is reported missing.
                produceByKey.TryGetValue(kv.Key, out var produced);
                if (produced < kv.Value)
                    deficits.Add(new AttachmentCountDifference([kv.Key.low, kv.Key.high], kv.Value, produced));
            }
            return new WeldReconciliation(surplus, deficits, countDiffs);
        }

        /// <summary>
        /// Among copied bolts that share a <see cref="BoltLink.Signature"/>, keeps one and returns the
        /// ids of the others. The kept bolt has the fewest parts that are sources of the copy, then
        /// maps back (<see cref="MapBack"/>) to a source bolt's part set, then shares the most parts
        /// with a source set, then has the lowest id.
        /// </summary>
        public static List<int> DuplicateBolts(
            IReadOnlyCollection<BoltLink> source,
            IReadOnlyCollection<BoltLink> copy,
            IReadOnlyDictionary<int, int> copyToSource)
        {
            // Distinct part ids per source bolt. The sorted, comma-joined form is the set key, for
            // example "3,7,9".
            var sourceSets = source.Select(b => b.PartIds.Distinct().ToList()).ToList();
            var sourceKeys = new HashSet<string>(sourceSets.Select(s => string.Join(",", s.Distinct().OrderBy(i => i))));
            var drop = new List<int>();
            foreach (var g in copy.GroupBy(b => b.BoltId).Select(g => g.First())
                .Where(b => b.Signature != null)
                .GroupBy(b => b.Signature))
            {
                // A signature with a single bolt has nothing to dedupe.
                if (g.Count() < 2) continue;
                var copiedSources = new HashSet<int>(copyToSource.Values);
                var scored = g.Select(b =>
                {
                    // Part ids are mapped back to source ids before they are compared with the
                    // source sets, so a copied bolt can match the source bolt it came from.
                    var mapped = b.PartIds.Select(id => MapBack(id, copyToSource)).Distinct().ToList();
                    return new
                    {
                        b,
                        UntouchedCopiedParts = b.PartIds.Count(id => !copyToSource.ContainsKey(id) && copiedSources.Contains(id)),
                        MapsToSourceSet = sourceKeys.Contains(string.Join(",", mapped.OrderBy(i => i))),
                        MaxSharedWithSourceSet = sourceSets.Count == 0 ? 0 : sourceSets.Max(s => s.Intersect(mapped).Count()),
                    };
                })
                .OrderBy(x => x.UntouchedCopiedParts) // fewest parts that are themselves sources of the copy
                .ThenByDescending(x => x.MapsToSourceSet) // the copy carries this bolt back to its source's set
                .ThenByDescending(x => x.MaxSharedWithSourceSet) // failing that, its closest source-set match
                .ThenBy(x => x.b.BoltId) // deterministic, old id kept
                .ToList();
                // The group has at least two bolts here, so the first ranked bolt always exists.
                // Every other bolt id in the group is dropped.
                int keep = scored[0].b.BoltId;
                drop.AddRange(g.Select(b => b.BoltId).Where(id => id != keep));
            }
            return drop;
        }

        /// <summary>
        /// Part-level re-bind: for a part linked to at least one copied part, yields each linked
        /// source part that has exactly one copy, when that copy is not linked too. The result
        /// names the part, the source partner and the copy it should be linked to instead.
        /// </summary>
        public static List<CrossRebind> CrossLinks(
            IEnumerable<(int partId, IReadOnlyList<int> linked)> links,
            IReadOnlyDictionary<int, int> copyToSource)
        {
            // Only sources copied exactly once are kept. With copies 101 and 102 both mapping to
            // source 5, source 5 is left out because its target is ambiguous.
            var uniqueSourceForCopy = copyToSource
                .GroupBy(kv => kv.Value).Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First().Key);
            var result = new List<CrossRebind>();
            foreach (var (partId, linked) in links)
            {
                // only parts linked to at least one copied part are candidates
                if (!linked.Any(copyToSource.ContainsKey)) continue;
                foreach (var partner in linked.Distinct())
                {
                    if (copyToSource.ContainsKey(partner)) continue; // the partner is itself a copy
                    if (!uniqueSourceForCopy.TryGetValue(partner, out int wantedPartner)) continue;
                    // The part already links to the copy, so no re-bind is needed.
                    if (linked.Contains(wantedPartner)) continue;
                    result.Add(new CrossRebind(partId, partner, wantedPartner));
                }
            }
            return result;
        }

        /// <summary>
        /// The bolt side of the same check. Part sets are compared after mapping the copy back
        /// to source ids: surplus sets on the copy, and deficits on sets whose source parts
        /// were all copied.
        /// </summary>
        public static List<AttachmentCountDifference> CompareBolts(
            IReadOnlyCollection<BoltLink> source,
            IReadOnlyCollection<BoltLink> copy,
            IReadOnlyDictionary<int, int> copyToSource,
            IReadOnlyCollection<int> sourceParts)
        {
            var copiedHere = new HashSet<int>(copyToSource.Values);
            var allSources = new HashSet<int>(sourceParts);

            // Source bolts are grouped by sorted distinct part set. The count is how many bolts
            // the copy should have on that set.
            var wanted = source.GroupBy(b => b.BoltId).Select(g => g.First())
                .GroupBy(b => string.Join(",", b.PartIds.Distinct().OrderBy(i => i)))
                .ToDictionary(g => g.Key, g => (ids: g.First().PartIds.Distinct().OrderBy(i => i).ToList(), count: g.Count()));
            var made = copy.GroupBy(b => b.BoltId).Select(g => g.First())
                .Select(b => b.PartIds.Select(id => MapBack(id, copyToSource)).Distinct().OrderBy(i => i).ToList())
                .GroupBy(ids => string.Join(",", ids))
                .ToDictionary(g => g.Key, g => (ids: g.First(), count: g.Count()));

            var result = new List<AttachmentCountDifference>();
            // Ordinal order keeps the output deterministic. It sorts strings, not numbers, so
            // "10,2" comes before "9".
            foreach (var kv in made.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // A set the source lacks leaves required as default, with a count of 0, so every
                // copy bolt on it is surplus.
                wanted.TryGetValue(kv.Key, out var required);
                if (kv.Value.count > required.count)
                    result.Add(new AttachmentCountDifference(kv.Value.ids, required.count, kv.Value.count));
            }
            foreach (var kv in wanted.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var ids = kv.Value.ids;
                // This is the same rule as for weld joints: every source part in the set was
                // copied, and at least one part was copied.
                bool copiedDependent = ids.All(id => !allSources.Contains(id) || copiedHere.Contains(id))
                    && ids.Any(copiedHere.Contains);
                // A set the copy never made gives a produced count of 0.
                made.TryGetValue(kv.Key, out var produced);
                if (copiedDependent && produced.count < kv.Value.count)
                    result.Add(new AttachmentCountDifference(ids, kv.Value.count, produced.count));
            }
            return result;
        }
    }
}
