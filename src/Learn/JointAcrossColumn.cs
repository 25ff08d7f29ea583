using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// A beam-to-beam-across-a-column “joint” is two beams each reaching a
    /// column end, with nothing joining the beams to each other. Such a pair
    /// is two joints with the column, not a splice.</summary>
    public static class JointAcrossColumn
    {
        public static string Note(int count) =>
            count.ToString(CultureInfo.InvariantCulture) +
            " end-to-end pair(s) of beams meeting across a column (each end " +
            "already at that column) were taken as two joints with the column, " +
            "not as a splice: nothing joins the two beams to each other.";

        /// <summary>
        /// Pairs whose two ends are each already at a common column: nothing
        /// joins the two beams to each other, so the pairing is a mis-read.
        /// </summary>
        public static int Apply(
            JointScan scan,
            LearnInput input,
            IReadOnlyDictionary<int, LearnPart> parts)
        {
            var found = Find(scan.Joints, parts);
            // Returning here skips building Links, which indexes every weld, bolt and assembly in
            // the input.
            if (found.Count == 0) return 0;

            var links = new Links(scan, input);
            var gone = new HashSet<ScanJoint>();
            // A pair that is joined keeps its joint and is only flagged; a pair that is not joined
            // is collected, so the list is not changed while it is being read.
            foreach (var (j, common) in found)
                if (links.JoinedToEachOther(j.PrimaryId, j.SecondaryId.Value, common))
                    j.JoinedAcrossColumn = true;   // genuine splice past the column
                else
                    gone.Add(j);

            if (gone.Count > 0)
            {
                // All unjoined pairs are removed in one pass, and one note carries their count;
                // nothing is removed and no note is added when every pair is joined.
                scan.Joints.RemoveAll(gone.Contains);
                scan.Notes.Add(Note(gone.Count));
            }
            return gone.Count;
        }

        /// <summary>
        /// The end-to-end pairs that read two beams each meeting a column end.
        /// </summary>
        public static List<(ScanJoint Joint, HashSet<int> Common)> Find(
            IReadOnlyList<ScanJoint> joints,
            IReadOnlyDictionary<int, LearnPart> parts)
        {
            bool IsColumn(int id) => parts.TryGetValue(id, out var p) &&
                                     DesignRules.RoleOf(p) == "column";
            // Each member's paired joints.
            var byMember = new Dictionary<int, List<ScanJoint>>();
            // Joints without a secondary are skipped, so SecondaryId.Value is always set on every
            // listed joint.
            foreach (var j in joints.Where(k => k.SecondaryId.HasValue))
                foreach (var id in new[] { j.PrimaryId, j.SecondaryId.Value })
                {
                    if (!byMember.TryGetValue(id, out var list))
                        byMember[id] = list = new List<ScanJoint>();
                    list.Add(j);
                }
            // The end of a member that a joint records for it.
            string EndAt(ScanJoint k, int id) =>
                k.SecondaryId == id ? k.End
                : k.PrimaryId == id && k.Kind == "endToEnd" ? k.PrimaryEnd
                : null;
            // A member with no paired joints gives an empty set, so its pair yields no common
            // column and is not found.
            HashSet<int> Ends(int member, string end) => new HashSet<int>(
                (byMember.TryGetValue(member, out var own) ? own :
                    new List<ScanJoint>())
                .Where(k => EndAt(k, member) == end)
                .Select(k => k.PrimaryId == member ? k.SecondaryId.Value
                                                   : k.PrimaryId)
                .Where(IsColumn));

            var result = new List<(ScanJoint Joint, HashSet<int> Common)>();
            foreach (var j in joints.Where(k => k.Kind == "endToEnd"))
            {
                int a = j.PrimaryId, b = j.SecondaryId.Value;
                // A pair where either member is itself a column is a beam-to-column joint, not a
                // beam-to-beam pairing across a column.
                if (IsColumn(a) || IsColumn(b)) continue;
                // Common holds the columns met at the paired end of both beams. For example, if
                // a's end meets columns {7, 9} and b's end meets {9}, common is {9}.
                var common = Ends(a, j.PrimaryEnd);
                common.IntersectWith(Ends(b, j.End));
                if (common.Count > 0)
                    result.Add((j, common));
            }
            return result;
        }

        /// <summary>
        /// How the two beams are joined to each other besides the shared
        /// column itself; otherwise they meet exactly at the column — a mis-read.
        /// </summary>
        private sealed class Links
        {
            private readonly JointScan _scan;
            private readonly List<LearnComponent> _components;
            private readonly Dictionary<int, List<LearnWeld>> _welds =
                new Dictionary<int, List<LearnWeld>>();
            private readonly Dictionary<int, List<LearnBolt>> _bolts =
                new Dictionary<int, List<LearnBolt>>();
            private readonly HashSet<int> _members;

            // The parts on each assembly, and the parts under each assembly main.
            private readonly Dictionary<string, List<int>> _assemblies =
                new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<int, List<int>> _byMain = new Dictionary<int, List<int>>();

            public Links(JointScan scan, LearnInput input)
            {
                _scan = scan;
                _members = scan.MemberIds;
                foreach (var w in input.Welds)
                    if (w.MainId is int a && w.SecondaryId is int b && a != b)
                    {
                        Add(_welds, a, w);
                        Add(_welds, b, w);
                    }
                foreach (var g in input.Bolts)
                    foreach (var p in g.PartIds.Distinct())
                        Add(_bolts, p, g);
                _components = input.Components
                    .Where(c => c.PrimaryId != null && c.SecondaryIds.Count > 0)
                    .ToList();
                foreach (var kv in scan.AssemblyKey)
                {
                    if (!_assemblies.TryGetValue(kv.Value, out var names))
                        _assemblies[kv.Value] = names = new List<int>();
                    names.Add(kv.Key);
                }
                // Parts that are their own assembly main are skipped, so a member never appears
                // among its own sub-parts.
                foreach (var kv in scan.AssemblyMain.Where(kv => kv.Key != kv.Value))
                    Add(_byMain, kv.Value, kv.Key);
            }

            private static void Add<T>(Dictionary<int, List<T>> map, int key, T value)
            {
                if (!map.TryGetValue(key, out var list))
                    map[key] = list = new List<T>();
                list.Add(value);
            }

            /// <summary>True if something other than the shared column joins
            /// the two beams — they go past the column together instead.</summary>
            public bool JoinedToEachOther(int a, int b, HashSet<int> columns)
            {
                if (_components.Any(c =>
                    (c.PrimaryId == a && c.SecondaryIds.Contains(b)) ||
                    (c.PrimaryId == b && c.SecondaryIds.Contains(a))))
                    return true;
                // Either beam welded to the other.
                if (_welds.TryGetValue(a, out var aw) &&
                    aw.Any(w => w.MainId == b || w.SecondaryId == b))
                    return true;
                // One beam's bolt group reaching the other.
                if (_bolts.TryGetValue(a, out var ab) &&
                    ab.Any(g => g.PartIds.Contains(b)))
                    return true;

                // The plates each beam meets: one shared plate that touches
                // none of the columns is a shared connection; otherwise a bolt
                // group apart from both beams joining a plate of each.
                var meets = PlatesOf(a);
                var met = PlatesOf(b);
                var across = new HashSet<int>(
                    meets.Where(met.Contains));
                // A plate shared by both beams counts as a link only if it touches none of the
                // common columns; a shared plate that also touches a column may just be the
                // column's own connection.
                if (across.Any(p => !columns.Any(c => Touches(p, c))))
                    return true;
                // Shared plates are removed so that the bolt test below only looks for a separate
                // bolt group linking a plate of one beam to a different plate of the other.
                meets.ExceptWith(across);
                met.ExceptWith(across);
                // The bolt group must hold neither beam; a group holding a beam was already tested
                // above.
                return meets.Count > 0 && met.Count > 0 && meets.Any(p =>
                    _bolts.TryGetValue(p, out var bs) && bs.Any(g =>
                        !g.PartIds.Contains(a) && !g.PartIds.Contains(b) &&
                        g.PartIds.Any(met.Contains)));
            }

            /// <summary>The parts other than members that are welded or bolted
            /// to a member, have it as their assembly main, or share its
            /// assembly.</summary>
            private HashSet<int> PlatesOf(int member)
            {
                var result = new HashSet<int>();
                if (_welds.TryGetValue(member, out var ws))
                    foreach (var w in ws)
                        result.Add(w.MainId == member ? w.SecondaryId.Value : w.MainId.Value);
                if (_bolts.TryGetValue(member, out var gs))
                    foreach (var g in gs)
                        result.UnionWith(g.PartIds.Where(p => p != member));
                // Parts whose assembly main is this member.
                if (_byMain.TryGetValue(member, out var mid))
                    result.UnionWith(mid);
                // This adds every part in the member's assembly, including the member itself; the
                // filter below removes it.
                if (_scan.AssemblyKey.TryGetValue(member, out var key) &&
                    _assemblies.TryGetValue(key, out var names))
                    result.UnionWith(names);
                // Members, including the two beams and the columns, are never treated as plates.
                result.RemoveWhere(_members.Contains);
                return result;
            }

            private bool Touches(int part, int member)
            {
                if (_welds.TryGetValue(part, out var ws) && ws.Any(w =>
                    w.MainId == member || w.SecondaryId == member))
                    return true;
                if (_bolts.TryGetValue(part, out var bs) && bs.Any(g =>
                    g.PartIds.Contains(member)))
                    return true;
                // A part whose assembly main is the member counts as touching it, even without a
                // weld or bolt.
                return _scan.AssemblyMain.TryGetValue(part, out var m) && m == member;
            }
        }
    }
}
