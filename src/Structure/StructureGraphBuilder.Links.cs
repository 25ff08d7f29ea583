/*
 * Indexes a model's welds, bolts, connecting components, assemblies and part geometry from a learn
 * input and a joint scan, then answers whether two parts are fixed together. The Links constructor
 * builds every lookup map once, and the query methods read them without changing them. Most joint
 * tests are tied to a point and a reach, and a nullable result there means the place is unknown
 * rather than far. RodEndFixing, RodThroughHole and JoinedThroughAssembly count their successes in
 * public counters, while AnyJoin runs the same tests without counting. Two holder classes carry
 * state shared by the builder's other steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    public static partial class StructureGraphBuilder
    {
        /// <summary>
        /// True only when the part is known and DesignRules gives it the role "column"; an unknown
        /// id is not a column.
        /// </summary>
        static bool IsColumn(int id, Dictionary<int, LearnPart> parts)
        {
            LearnPart p;
            return parts.TryGetValue(id, out p) && DesignRules.RoleOf(p) == "column";
        }

        /// <summary>
        /// Shared state for one build, passed between the builder's steps; Parts and Links are set
        /// at creation, and the other collections start empty and are filled in later.
        /// </summary>
        sealed class BaseContext
        {
            public Links Links { get; init; }
            public Dictionary<int, LearnPart> Parts { get; init; } = new Dictionary<int, LearnPart>();
            public Dictionary<int, ScanMember> Members { get; } = new Dictionary<int, ScanMember>();
            public Dictionary<int, ScanDetail> Details { get; } = new Dictionary<int, ScanDetail>();
            public Dictionary<int, ScanBolt> ScanBolts { get; } = new Dictionary<int, ScanBolt>();
            public Dictionary<int, List<LearnBolt>> BoltsOfPart { get; } = new Dictionary<int, List<LearnBolt>>();
            public HashSet<(int First, int Second)> WeldPairs { get; } = new HashSet<(int, int)>();
            public List<LearnPart> Rods { get; } = new List<LearnPart>();
            public BaseContext() { }
        }

        /// <summary>
        /// Ids of parts kept out of the member set, sorted by kind, with All as their union as
        /// filled elsewhere; Envelope is a list and so may hold repeats and keeps order.
        /// </summary>
        sealed class MembersLeftOutSets
        {
            public HashSet<int> Cladding { get; } = new HashSet<int>();
            public HashSet<int> VerticalRods { get; } = new HashSet<int>();
            public HashSet<int> Sheets { get; } = new HashSet<int>();
            public List<int> Envelope { get; } = new List<int>();
            public HashSet<int> All { get; } = new HashSet<int>();
            public MembersLeftOutSets() { }
        }

        // The model's joints and assembly links indexed for lookup.
        sealed partial class Links
        {
            /// <summary>
            /// Assembly key per part id, compared case-insensitively wherever it is read.
            /// </summary>
            readonly Dictionary<int, string> _assembly;
            /// <summary>
            /// Part id to its assembly's main part; a main part maps to itself.
            /// </summary>
            readonly Dictionary<int, int> _main;
            readonly Dictionary<int, List<LearnWeld>> _welds = new Dictionary<int, List<LearnWeld>>();
            readonly Dictionary<int, List<LearnBolt>> _bolts = new Dictionary<int, List<LearnBolt>>();
            /// <summary>
            /// Main part id to its other parts, built by inverting _main without the self entries.
            /// </summary>
            readonly Dictionary<int, List<int>> _assemblyParts = new Dictionary<int, List<int>>();
            /// <summary>
            /// One centre per part, taken from the first scan detail with that id, else the
            /// midpoint of the part's ends.
            /// </summary>
            readonly Dictionary<int, double[]> _centres;
            readonly HashSet<int> _members;
            readonly List<LearnComponent> _components;
            readonly Dictionary<int, List<LearnComponent>> _componentsOf = new Dictionary<int, List<LearnComponent>>();
            /// <summary>
            /// Canonical display name per component key, so components of one type share a label
            /// however their names were spelt.
            /// </summary>
            readonly Dictionary<string, string> _typeNames;
            readonly Dictionary<int, LearnPart> _parts;
            /// <summary>
            /// Scan bolt positions and detail outlines, used before the input's own geometry in
            /// BoltNear and PartNear.
            /// </summary>
            readonly Dictionary<int, List<double[]>> _boltPoints = new Dictionary<int, List<double[]>>();
            readonly Dictionary<int, List<double[]>> _outlines = new Dictionary<int, List<double[]>>();
            /// <summary>
            /// Parts and bolts grouped by the component that created them, for ComponentNear.
            /// </summary>
            readonly Dictionary<int, List<int>> _componentParts = new Dictionary<int, List<int>>();
            readonly Dictionary<int, List<LearnBolt>> _componentBolts = new Dictionary<int, List<LearnBolt>>();
            public int RodEndsFixed { get; private set; }

            /// <summary>
            /// Builds every index in one pass over the input and scan; duplicate ids keep their
            /// first entry.
            /// </summary>
            public Links(LearnInput input, JointScan scan)
            {
                foreach (LearnWeld w in input.Welds)
                {
                    // Welds missing an end, or welding a part to itself, cannot link two parts and
                    // are left out; each kept weld is filed under both ends.
                    if (w.MainId is int a && w.SecondaryId is int b && a != b)
                    {
                        Add(_welds, a, w);
                        Add(_welds, b, w);
                    }
                }
                // Distinct stops a bolt listing a part twice from being filed twice under that
                // part.
                foreach (LearnBolt b in input.Bolts)
                    foreach (int part in b.PartIds.Distinct())
                        Add(_bolts, part, b);
                _assembly = scan.AssemblyKey;
                _main = scan.AssemblyMain;
                foreach (KeyValuePair<int, int> pair in scan.AssemblyMain.Where(kv => kv.Key != kv.Value))
                    Add(_assemblyParts, pair.Value, pair.Key);
                // The midpoint fallback gives a beam at (0,0,0)–(6000,0,0) the centre (3000,0,0);
                // parts without both three-value ends get no centre.
                _centres = scan.Details.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First().Centre);
                // A part with no detail has no centre; fall back to its ends, which only a beam has.
                foreach (LearnPart p in input.Parts.Where(p => !_centres.ContainsKey(p.Id)))
                    if (p.Start is { Length: 3 } && p.End is { Length: 3 })
                        _centres[p.Id] = new[] { (p.Start[0] + p.End[0]) / 2, (p.Start[1] + p.End[1]) / 2, (p.Start[2] + p.End[2]) / 2 };
                _members = scan.MemberIds;
                _parts = input.Parts.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
                // Components without a primary part are dropped here, so ComponentsOf and
                // ComponentsOn never see them.
                _components = input.Components.Where(c => c.PrimaryId != null).ToList();
                foreach (LearnComponent c in _components)
                    foreach (int part in (c.PrimaryId is int p ? new[] { p } : Array.Empty<int>()).Concat(c.SecondaryIds).Distinct())
                        Add(_componentsOf, part, c);
                // Among names sharing a key, the ordinal-first trimmed name wins, e.g. "Clip"
                // before "clip".
                _typeNames = input.Components.GroupBy(c => DesignRules.ComponentKey(c.Name, c.Number), StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Select(c => c.Name.Trim()).OrderBy(n => n, StringComparer.Ordinal).First(), StringComparer.Ordinal);
                // Only bolts with positions and outlines of three or more points are stored, so a
                // stored outline always forms a closed polygon.
                foreach (ScanBolt b in scan.Bolts.Where(b => b.Positions.Count > 0))
                    _boltPoints[b.Id] = b.Positions;
                foreach (ScanDetail d in scan.Details.Where(d => d.Outline.Count > 2))
                    _outlines[d.Id] = d.Outline;
                // ComponentId is checked non-null in the filter, so the null-forgiving Value
                // cannot fail.
                foreach (LearnPart p in input.Parts.Where(p => p.ComponentId != null))
                    Add(_componentParts, p.ComponentId!.Value, p.Id);
                foreach (LearnBolt b in input.Bolts.Where(b => b.ComponentId != null))
                    Add(_componentBolts, b.ComponentId!.Value, b);
            }

            // Joined if a fixing on the first part joins them, or the welds and bolts that
            // touch the parts near this point link one part to the other.
            public bool JoinedAt(int a, int b, double[] point, double reach)
            {
                // A one-fixing component on the first part decides the join at once, without
                // looking at the point.
                if (ComponentsOf(a).Any(c => DesignRules.OneFixing(c.Name))) return true;
                var set = new HashSet<int> { a, b };
                var frontier = new List<int> { a, b };
                // Grows the set at most two rings out from both parts, adding non-member
                // neighbours unless known to be far; parts of unknown place (PartNear null) are
                // let in.
                for (int ring = 0; ring < 2 && frontier.Count > 0; ring++)
                {
                    var next = new List<int>();
                    foreach (int id in frontier)
                        foreach (int n in Neighbours(id, false))
                            if (!set.Contains(n) && !_members.Contains(n) && PartNear(n, point, reach) != false)
                            {
                                set.Add(n);
                                next.Add(n);
                            }
                    frontier = next;
                }
                // Union-find over the gathered set: each weld or bolt whose ends both lie in the
                // set merges their groups.
                var parent = set.ToDictionary(i => i, i => i);
                foreach (int id in set)
                {
                    // A fresh empty list stands in when a part has no welds, so the loop needs no
                    // branch.
                    foreach (LearnWeld w in _welds.TryGetValue(id, out var ws) ? ws : new List<LearnWeld>())
                        if (w.MainId is int m && w.SecondaryId is int s && set.Contains(m) && set.Contains(s))
                            parent[Find(m)] = Find(s);
                    foreach (LearnBolt bolt in _bolts.TryGetValue(id, out var bs) ? bs : new List<LearnBolt>())
                    {
                        // A bolt through parts a, p and b merges all three by chaining each to the
                        // first; a bolt known to be away from the point is skipped, while one of
                        // unknown place still counts.
                        List<int> parts = bolt.PartIds.Where(set.Contains).Distinct().ToList();
                        if (parts.Count < 2 || BoltNear(bolt, point, reach) == false) continue;
                        for (int k = 1; k < parts.Count; k++) parent[Find(parts[0])] = Find(parts[k]);
                    }
                }
                // Example: a welded to plate p and p bolted to b, with p near the point, puts a
                // and b under one root, so the result is true.
                return Find(a) == Find(b);

                // Walks parent links to the root without path compression; the set holds few
                // parts, so the walks stay short.
                int Find(int x)
                {
                    while (parent[x] != x) x = parent[x];
                    return x;
                }
            }

            bool? BoltNear(LearnBolt b, double[] point, double reach)
            {
                // Scan positions take precedence over the bolt's own positions.
                List<double[]> pts = _boltPoints.TryGetValue(b.Id, out var known) ? known : b.Positions;
                if (pts is { Count: > 0 })
                    return pts.Any(x => x is { Length: 3 } && Distance(x, point) <= reach);
                // No positions and no three-value centre means the place is unknown, so null.
                if (b.Centre is not { Length: 3 } c) return null;
                // The spread widens the reach: a centre 120 away with spread 50 passes a reach of
                // 80, since 70 ≤ 80.
                return Distance(c, point) - b.Spread <= reach;
            }

            // Whether a part reaches the point: by its outline, its own line, or failing
            // both its centre. False where the part is outlined and not there.
            bool? PartNear(int id, double[] point, double reach)
            {
                // Edges wrap from the last outline point back to the first, so every side of the
                // polygon is tested.
                if (_outlines.TryGetValue(id, out var edges))
                    for (int i = 0; i < edges.Count; i++)
                        if (SegmentDistance(point, edges[i], edges[(i + 1) % edges.Count]) <= reach)
                            return true;
                // An outline that misses does not decide yet; the part's line and then its centre
                // can still place it near.
                if (_parts.TryGetValue(id, out var p) && p.Start is { Length: 3 } a && p.End is { Length: 3 } b)
                    return SegmentDistance(point, a, b) <= reach;
                if (_centres.TryGetValue(id, out var c)) return Distance(c, point) <= reach;
                // Only when every test failed and an outline existed is the answer a firm false;
                // with no geometry at all it is null.
                return edges is { Count: > 0 } ? false : null;
            }

            // Like PartNear, over a connector's own parts and bolts. False where known and
            // not there; null where none of them is known.
            bool? ComponentNear(int componentId, double[] point, double reach)
            {
                // Tracks whether any part or bolt had a known place, to tell "far" from "unknown".
                bool any = false;
                foreach (int part in _componentParts.TryGetValue(componentId, out var ps) ? ps : new List<int>())
                {
                    bool? near = PartNear(part, point, reach);
                    if (near is true) return true;
                    if (near.HasValue) any = true;
                }
                foreach (LearnBolt bolt in _componentBolts.TryGetValue(componentId, out var bs) ? bs : new List<LearnBolt>())
                {
                    bool? near = BoltNear(bolt, point, reach);
                    if (near is true) return true;
                    if (near.HasValue) any = true;
                }

                // True on the first near item; false if something was placed and none was near;
                // null when nothing was placed.
                return any ? false : null;
            }

            /// <summary>
            /// Appends to the key's list, creating the list on first use.
            /// </summary>
            static void Add<T>(Dictionary<int, List<T>> map, int key, T value)
            {
                if (!map.TryGetValue(key, out List<T>? list)) map[key] = list = new List<T>();
                list.Add(value);
            }

            // A rod end fixed by a bolt of the other part, counted when found.
            public LearnBolt? RodEndFixing(int a, int b)
            {
                // Counted only on success, so RodEndsFixed counts found fixings, not attempts.
                LearnBolt bolt = FindRodEnd(a, b, holesOnly: false);
                if (bolt is not null) RodEndsFixed++;
                return bolt;
            }

            // Like RodEndFixing, through holes only, counted apart.
            public int RodEndsThroughHoles { get; private set; }
            public LearnBolt? RodThroughHole(int a, int b)
            {
                LearnBolt bolt = FindRodEnd(a, b, holesOnly: true);
                if (bolt is not null) RodEndsThroughHoles++;
                return bolt;
            }

            /// <summary>
            /// Returns the first bolt on the host part that fits the run part's rod axis and
            /// matches holesOnly, trying each part as the run in turn.
            /// </summary>
            LearnBolt? FindRodEnd(int a, int b, bool holesOnly)
            {
                // Both orders are tried, so callers need not know which part is the rod.
                foreach ((int run, int host) in new[] { (a, b), (b, a) })
                {
                    // The run part must be known and the host must carry bolts; otherwise this
                    // order is skipped.
                    if (!_parts.TryGetValue(run, out LearnPart? plate) || !_bolts.TryGetValue(host, out List<LearnBolt>? mark))
                        continue;
                    string role = DesignRules.RoleOf(plate);
                    // The global qualifier is needed because inside Links the name RodEndFixing
                    // resolves to the method above, not the class.
                    if (!global::TeklaMcpServer.Structure.RodEndFixing.CanBeRodEnd(plate, role)) continue;
                    foreach (LearnBolt bolt in mark)
                        if (bolt.HolesOnly == holesOnly && global::TeklaMcpServer.Structure.RodEndFixing.OnRodAxis(plate, role, bolt, host, true))
                            return bolt;
                }

                return null;
            }

            // Fixed together: part of one assembly, joined at this point, joined through
            // an assembly mate, or by a rod end.
            public bool AnyJoin(int a, int b, double[] point) =>
                SameAssembly(a, b) || Joined(a, b, point)
                || ThroughMates(a, b, point) || ThroughMates(b, a, point)
                || FindRodEnd(a, b, holesOnly: false) is not null
                || FindRodEnd(a, b, holesOnly: true) is not null;

            /// <summary>
            /// Counts successful calls to JoinedThroughAssembly; AnyJoin does not add to it.
            /// </summary>
            public int AssemblyJoins { get; private set; }

            /// <summary>
            /// Tries each part's assembly in turn, so either side's mates can make the join.
            /// </summary>
            public bool JoinedThroughAssembly(int a, int b, double[] point)
            {
                bool joined = ThroughMates(a, b, point) || ThroughMates(b, a, point);
                if (joined) AssemblyJoins++;
                return joined;
            }

            // A part reads as joined through its assembly only where the assembly reaches the
            // point: a mate near the point that neighbours the other part, directly or through a
            // non-member part also near the point. The sets are built once; an assembly of more
            // than MaxAssemblyMates parts is not used.
            Dictionary<string, List<int>>? _assemblyMates;
            /// <summary>
            /// Larger assemblies are skipped, which bounds the neighbour scan per mate.
            /// </summary>
            const int MaxAssemblyMates = 60;

            bool ThroughMates(int own, int other, double[] point)
            {
                // Fails when the own part has no assembly or both share one; && binds tighter than
                // ||, so the comparison is made only when the other part has a key.
                if (!_assembly.TryGetValue(own, out string? key) || _assembly.TryGetValue(other, out string? o)
                    && string.Equals(key, o, StringComparison.OrdinalIgnoreCase)) return false;
                // Key to part ids, built lazily on first use and kept for later calls, grouped
                // case-insensitively like the comparisons.
                _assemblyMates ??= _assembly.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList(), StringComparer.OrdinalIgnoreCase);
                // An assembly over MaxAssemblyMates parts answers false instead of being searched.
                if (!_assemblyMates.TryGetValue(key, out List<int>? mates) || mates.Count > MaxAssemblyMates) return false;
                foreach (int mate in mates)
                {
                    // Mates far from the point are skipped, so a distant part of the same assembly
                    // cannot make the join.
                    if (mate == own || mate == other || !NearPoint(mate, point)) continue;
                    foreach (int x in Neighbours(mate, false))
                    {
                        if (x == other) return true;
                        // One step through a non-member part is allowed, and it too must be near
                        // the point.
                        if (x != own && !_members.Contains(x) && NearPoint(x, point) && Neighbours(x, false).Contains(other)) return true;
                    }
                }

                return false;
            }

            // Whether a part lies within 1500 of the point. Without a point, or for a part of
            // unknown place that is not a member, it counts as near.
            bool NearPoint(int id, double[] point)
            {
                // With no three-value point every part counts as near, so the distance test is
                // skipped.
                if (point is not { Length: 3 }) return true;
                if (_centres.TryGetValue(id, out double[]? c)) return Distance(c, point) <= 1500;
                if (_parts.TryGetValue(id, out LearnPart? p) && p.Start is { Length: 3 } a && p.End is { Length: 3 } b)
                    return SegmentDistance(point, a, b) <= 1500;
                // A member with no known place counts as far; any other unplaced part counts as
                // near.
                return !_members.Contains(id);
            }

            // A point's distance to a segment.
            static double SegmentDistance(double[] p, double[] a, double[] b)
            {
                // Projects p onto the line through a and b, clamped to the segment; a zero-length
                // segment gives t = 0, the distance to a.
                var d = new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
                double len2 = d[0] * d[0] + d[1] * d[1] + d[2] * d[2];
                // Example: a=(0,0,0), b=(10,0,0), p=(15,3,0) gives t=1.5, clamped to 1, so the
                // nearest point is b and the distance is √34 ≈ 5.83.
                double t = len2 <= 0 ? 0 : Math.Max(0, Math.Min(1,
                    ((p[0] - a[0]) * d[0] + (p[1] - a[1]) * d[1] + (p[2] - a[2]) * d[2]) / len2));
                return Distance(p, new[] { a[0] + t * d[0], a[1] + t * d[1], a[2] + t * d[2] });
            }

            /// <summary>
            /// Only components where one part is primary and the other secondary count; two
            /// secondaries of one component do not.
            /// </summary>
            public IEnumerable<string> ComponentsOn(int a, int b) =>
                ComponentsOf(a).Where(c => (c.PrimaryId == a && c.SecondaryIds.Contains(b)) || (c.PrimaryId == b && c.SecondaryIds.Contains(a)))
                    .Select(c => DesignRules.ComponentLabel(
                        _typeNames.TryGetValue(DesignRules.ComponentKey(c.Name, c.Number), out string? n) ? n : c.Name.Trim(), c.Number));

            /// <summary>
            /// Member ids come from the scan.
            /// </summary>
            public bool IsMember(int id) => _members.Contains(id);

            /// <summary>
            /// Returns a fresh empty list for a part with no components, never null.
            /// </summary>
            List<LearnComponent> ComponentsOf(int id) => _componentsOf.TryGetValue(id, out List<LearnComponent>? l) ? l : new List<LearnComponent>();
            /// <summary>
            /// Both parts need an assembly key; an unknown part is never in the same assembly.
            /// </summary>
            public bool SameAssembly(int a, int b) =>
                _assembly.TryGetValue(a, out string? x) && _assembly.TryGetValue(b, out string? y)
                && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// A component linking the two parts decides first; otherwise the fifth value of
            /// Between, with a reach of 1000, decides.
            /// </summary>
            public bool Joined(int a, int b, double[] point) =>
                ComponentsOn(a, b).Any()
                || Between(a, b, null, point, 1000, true, true).Item5;
        }
    }
}
