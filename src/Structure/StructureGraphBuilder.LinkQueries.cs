using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    public static partial class StructureGraphBuilder
    {
        private sealed partial class Links
        {
            /// <summary>True when both members meet at <paramref name="point"/> along a chain of
            /// tool-declared connections that stays within a few metres of the shared
            /// point — welds, bolt groups, components and assembly links. The hops along the way
            /// may be parts that carry no coordinate at all: a seat plate between a column and a
            /// beam, say, contributes no centre for the walk to work with. A hop without a centre
            /// cannot be proven far, so it is stepped through; the limit
            /// <paramref name="memberNear"/> sets still applies to every member.</summary>
            public bool LinkedLocally(int a, int b, double[] point, Func<int, bool> memberNear)
            {
                var seen = new HashSet<int> { a };
                var queue = new List<int> { a };
                // Breadth-first search limited to six hops, so parts joined only through a longer
                // chain count as not linked even when the model does join them.
                for (int hop = 0; hop < 6 && queue.Count > 0; hop++)
                {
                    var next = new List<int>();
                    foreach (int p in queue)
                    foreach (int q in Neighbours(p).Concat(ComponentPeers(p)))
                    {
                        // b is accepted as soon as it is reached, before the seen and distance
                        // checks, so b itself never has to pass memberNear.
                        if (q == b) return true;
                        if (!seen.Add(q)) continue;
                        // Members must pass memberNear. A non-member is dropped only when its
                        // centre is known and lies more than 1500 from the point; a part with no
                        // centre is still walked through.
                        if (_members.Contains(q)
                                ? !memberNear(q)
                                : _centres.TryGetValue(q, out var qc) && Distance(qc, point) > 1500.0)
                            continue;
                        next.Add(q);
                    }
                    queue = next;
                }
                return false;
            }

            // The other parts a component shares with a part.
            private IEnumerable<int> ComponentPeers(int id)
            {
                // A null PrimaryId becomes the part itself and is then filtered out, so a
                // component with no primary adds only its other parts.
                return ComponentsOf(id)
                    .SelectMany(c => new[] { c.PrimaryId ?? id }.Concat(c.SecondaryIds))
                    .Where(x => x != id);
            }

            /// <summary>The bolt groups that join a detail of one member to a detail of the other
            /// without gripping either member itself: their total bolt count and the label of the
            /// bolt size that carries the most bolts.</summary>
            public (int nBolts, string label)? PlateToPlate(int a, int b, double[] near = null, double radius = 500.0)
            {
                // The non-member parts welded to a member or sharing its assembly.
                HashSet<int> detailsOf(int member)
                {
                    var found = new HashSet<int>();
                    if (_welds.TryGetValue(member, out var welds))
                        foreach (var w in welds)
                        {
                            // Each weld is taken to have both ends set. Whichever end is not this
                            // member is the other part.
                            int other = w.MainId == member ? w.SecondaryId.Value : w.MainId.Value;
                            if (!_members.Contains(other)) found.Add(other);
                        }
                    if (_assemblyParts.TryGetValue(member, out var parts))
                        found.UnionWith(parts.Where(s => !_members.Contains(s)));
                    return found;
                }

                var fromA = detailsOf(a);
                var fromB = detailsOf(b);
                // Filtering applies only to a three-coordinate point. Details with no known centre
                // are kept.
                if (near != null && near.Length == 3)
                {
                    fromA.RemoveWhere(id => _centres.TryGetValue(id, out var c) && Distance(c, near) > radius);
                    fromB.RemoveWhere(id => _centres.TryGetValue(id, out var c) && Distance(c, near) > radius);
                }
                // A detail reachable from both members is removed from both sides, so it cannot be
                // counted as the plate on either end.
                var common = new HashSet<int>(fromA.Where(fromB.Contains));
                fromA.ExceptWith(common);    // a detail reached from both members
                fromB.ExceptWith(common);
                // Each member needs at least one detail that is its own, or there is no
                // plate-to-plate joint.
                if (fromA.Count == 0 || fromB.Count == 0) return null;
                // The group is found from A's details and must grip a detail of B but neither
                // member. The same group can be reached through several details, so it is
                // de-duplicated by Id.
                var groups = fromA.SelectMany(id => _bolts.TryGetValue(id, out var gs) ? gs : new List<LearnBolt>())
                                  .Where(g => !g.PartIds.Contains(a) && !g.PartIds.Contains(b)
                                              && g.PartIds.Any(fromB.Contains))
                                  .GroupBy(g => g.Id).Select(g => g.First()).ToList();
                if (groups.Count == 0) return null;
                // Group by the label we are about to attach and take the one carrying the most bolts.
                string label = groups
                    .GroupBy(g => DesignRules.BoltLabel(g.Size, g.Standard), StringComparer.Ordinal)
                    .OrderByDescending(s => s.Sum(x => x.Bolts)).ThenBy(s => s.Key, StringComparer.Ordinal).First().Key;
                return (groups.Sum(g => g.Bolts), label);
            }

            /// <summary>The bolt groups, bolts and welds among two members and the details around
            /// them within <paramref name="radius"/> of <paramref name="point"/>, whether both
            /// members share an assembly, whether those connections chain them together, and the
            /// details that were collected on the way.</summary>
            public (int groups, int bolts, int welds, bool sameAssembly, bool linked, List<int> reached) Between(
                int a, int? b, IReadOnlyCollection<int> details, double[] point, double radius,
                bool allowUnknownCentre = false, bool physicalOnly = false)
            {
                var set = new HashSet<int> { a };
                if (b.HasValue) set.Add(b.Value);
                var reached = new List<int>();
                if (details != null)
                {
                    set.UnionWith(details);
                }
                else
                {
                    var queue = set.ToList();
                    for (int hop = 0; hop < 2 && queue.Count > 0; hop++)
                    {
                        var next = new List<int>();
                        foreach (int p in queue)
                        foreach (int q in Neighbours(p, !physicalOnly))
                        {
                            // No member other than a and b is added, so the walk never spreads
                            // into a third member.
                            if (set.Contains(q) || _members.Contains(q)) continue;
                            // With a known centre, the part must lie within radius. Without one,
                            // it is admitted only when allowUnknownCentre is set.
                            if (_centres.TryGetValue(q, out var qc) ? Distance(qc, point) > radius : !allowUnknownCentre)
                                continue;
                            set.Add(q);
                            reached.Add(q);
                            next.Add(q);
                        }
                        queue = next;
                    }
                }

                var welds = set.SelectMany(id => _welds.TryGetValue(id, out var ws) ? ws : new List<LearnWeld>())
                               .Where(w => set.Contains(w.MainId.Value) && set.Contains(w.SecondaryId.Value))
                               .GroupBy(w => w.Id).Select(g => g.First()).ToList();
                var bolts = set.SelectMany(id => _bolts.TryGetValue(id, out var gs) ? gs : new List<LearnBolt>())
                               .Where(g => g.PartIds.Count(set.Contains) >= (g.PartIds.Distinct().Count() == 1 ? 1 : 2))
                               .GroupBy(g => g.Id).Select(g => g.First()).ToList();

                // Assembly names are compared without regard to case. Without b this is always
                // false.
                bool sameAssembly = b.HasValue
                                    && _assembly.TryGetValue(a, out var assemblyA)
                                    && _assembly.TryGetValue(b.Value, out var assemblyB)
                                    && string.Equals(assemblyA, assemblyB, StringComparison.OrdinalIgnoreCase);

                // Union-find over the collected parts. find halves the path as it climbs.
                var parent = set.ToDictionary(i => i, i => i);
                int find(int x)
                {
                    for (; parent[x] != x; x = parent[x])
                        parent[x] = parent[parent[x]];
                    return x;
                }
                void union(int x, int y)
                {
                    // Parts outside the set are ignored, so a connection cannot link through them.
                    if (parent.ContainsKey(x) && parent.ContainsKey(y))
                        parent[find(x)] = find(y);
                }

                foreach (var w in welds)
                    union(w.MainId.Value, w.SecondaryId.Value);
                foreach (var g in bolts)
                {
                    var gripped = g.PartIds.Where(set.Contains).Distinct().ToList();
                    for (int i = 1; i < gripped.Count; i++)
                        union(gripped[0], gripped[i]);
                }
                // When physicalOnly is set, links to a main part are skipped and only welds and
                // bolts join parts.
                foreach (int id in physicalOnly ? new List<int>() : set.ToList())
                    if (_main.TryGetValue(id, out int main) && main != id && set.Contains(main))
                        union(id, main);

                bool linked = b.HasValue && find(a) == find(b.Value);
                return (bolts.Count, bolts.Sum(g => g.Bolts), welds.Count, sameAssembly, linked, reached);
            }

            public IEnumerable<int> TouchingParts(int id)
            {
                // A part can be reached through several welds, bolts or assembly entries, so
                // repeats are removed.
                return Neighbours(id).Distinct();
            }

            public int? MainPartOf(int id)
            {
                return _main.TryGetValue(id, out int main) ? main : (int?)null;
            }

            // Every part joined to a part by a weld or a bolt group and, unless left out, by its
            // assembly and its main part.
            private IEnumerable<int> Neighbours(int id, bool withAssembly = true)
            {
                if (_welds.TryGetValue(id, out var welds))
                    foreach (var w in welds)
                        yield return w.MainId == id ? w.SecondaryId.Value : w.MainId.Value;
                if (_bolts.TryGetValue(id, out var bolts))
                    foreach (int p in bolts.SelectMany(g => g.PartIds).Where(p => p != id))
                        yield return p;
                // When withAssembly is false, only welds and bolt groups count as neighbours.
                if (!withAssembly) yield break;
                if (_assemblyParts.TryGetValue(id, out var parts))
                    foreach (int p in parts)
                        yield return p;
                if (_main.TryGetValue(id, out int main) && main != id)
                    yield return main;
            }
        }
    }
}
