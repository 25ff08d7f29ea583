/*
 * Indexes a learn input and a joint scan once so that joint-recipe code can ask which welds,
 * bolts, components and scan joints touch a part, how to name members, components and levels, and
 * where to record consistency findings. The constructor keys every collection by id and builds
 * per-part adjacency lists; most other members are read-only queries over those maps. Class,
 * HostOf, WorkOf, Works and BoltWork start empty and are filled by whoever holds the context, and
 * IsPack and PackName read Class. Findings and FindingCounts are the caller's own collections,
 * which Find appends to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    internal sealed class JointRecipeContext
    {
        /// <summary>
        /// Each weld is listed under both its main and its secondary part, so a lookup from either
        /// end finds it.
        /// </summary>
        public Dictionary<int, List<LearnWeld>> WeldsOf { get; } =
            new Dictionary<int, List<LearnWeld>>();
        public Dictionary<int, List<LearnBolt>> BoltsOf { get; } =
            new Dictionary<int, List<LearnBolt>>();
        /// <summary>
        /// A component is listed under its primary and under each secondary; components with no
        /// primary are left out.
        /// </summary>
        public Dictionary<int, List<LearnComponent>> ComponentsOf { get; } =
            new Dictionary<int, List<LearnComponent>>();
        /// <summary>
        /// Only scan joints that have a secondary are listed, once under each end.
        /// </summary>
        public Dictionary<int, List<ScanJoint>> JointsOf { get; } =
            new Dictionary<int, List<ScanJoint>>();
        /// <summary>Secondary parts of each assembly, keyed by the assembly's main part.</summary>
        public Dictionary<int, List<int>> AssemblySecondaries { get; } =
            new Dictionary<int, List<int>>();
        /// <summary>
        /// These start empty and are never filled here.
        /// </summary>
        public Dictionary<int, DetailClass> Class { get; } = new Dictionary<int, DetailClass>();
        public Dictionary<int, int> HostOf { get; } = new Dictionary<int, int>();
        public Dictionary<int, JointWork> WorkOf { get; } = new Dictionary<int, JointWork>();
        public List<JointWork> Works { get; } = new List<JointWork>();
        public Dictionary<int, JointWork> BoltWork { get; } = new Dictionary<int, JointWork>();

        public JointRecipeContext(LearnInput input, JointScan scan, List<ConsistencyFinding> findings,
                                  Dictionary<string, int> findingCounts)
        {
            Input = input;
            Scan = scan;
            Findings = findings;
            FindingCounts = findingCounts;
            // Duplicate ids keep their first occurrence, so ToDictionary does not throw on
            // repeated ids.
            Parts = input.Parts.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            Members = scan.Members.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
            // Built from the deduplicated members, so Axes and Members always share the same keys.
            Axes = Members.ToDictionary(kv => kv.Key, kv => new MemberAxes(kv.Value));
            Details = scan.Details.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());
            BoltGeometry = scan.Bolts.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
            Bolts = input.Bolts.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
            Components = input.Components.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());

            foreach (var w in input.Welds)
            {
                // Both ids must be present and different. A self-weld would put the weld twice in
                // one list, and WeldedTo would then return the part as its own neighbour.
                if (w.MainId is int main && w.SecondaryId is int secondary && main != secondary)
                {
                    Add(WeldsOf, main, w);
                    Add(WeldsOf, secondary, w);
                }
            }
            // Distinct keeps a bolt from being added twice under one part when its PartIds repeat
            // an id.
            foreach (var b in input.Bolts)
                foreach (int id in b.PartIds.Distinct())
                    Add(BoltsOf, id, b);
            // A part named as both primary and secondary still gets the component only once.
            foreach (var c in input.Components.Where(c => c.PrimaryId.HasValue))
                foreach (int id in new[] { c.PrimaryId.Value }.Concat(c.SecondaryIds).Distinct())
                    Add(ComponentsOf, id, c);
            foreach (var j in scan.Joints.Where(j => j.SecondaryId.HasValue))
            {
                Add(JointsOf, j.PrimaryId, j);
                Add(JointsOf, j.SecondaryId.Value, j);
            }
            // A main part maps to itself in AssemblyMain; skipping that pair keeps it out of its
            // own secondaries.
            foreach (var kv in scan.AssemblyMain)
                if (kv.Key != kv.Value) Add(AssemblySecondaries, kv.Value, kv.Key);

            // Ascending Z also breaks LevelAt's distance ties, because OrderBy is stable. For
            // levels at 0 and 600 and z 300, both are 300 away, and level 0 wins.
            Levels = input.Levels.OrderBy(l => l.Z).ToList();
            // For each component key this picks the trimmed name used most often. With names "A",
            // "A " and "B" under one key, "A" wins 2 to 1. On a 1 to 1 tie, the ordinally smaller
            // name wins.
            TypeNames = input.Components
                .GroupBy(c => DesignRules.ComponentKey(c.Name, c.Number), StringComparer.Ordinal)
                .ToDictionary(g => g.Key,
                              g => g.GroupBy(c => c.Name.Trim(), StringComparer.Ordinal)
                                    .OrderByDescending(n => n.Count())
                                    .ThenBy(n => n.Key, StringComparer.Ordinal)
                                    .First().Key,
                              StringComparer.Ordinal);
        }

        /// <summary>The most frequent trimmed name for each component key.</summary>
        public Dictionary<string, string> TypeNames { get; }

        /// <summary>Each component's label, by component id.</summary>
        public Dictionary<int, string> ComponentNames =>
            _componentNames ??= Components.ToDictionary(kv => kv.Key, kv => ComponentLabel(kv.Value));
        /// <summary>
        /// Filled on the first read of ComponentNames and never reset, so later changes to
        /// Components do not show in it.
        /// </summary>
        private Dictionary<int, string> _componentNames;

        /// <summary>The group key of a joint made for a component, in the scan's form:
        /// kind, the primary's role and profile, then the secondary's role or "end".</summary>
        public static string JointGroupKey(int primaryId, int? secondaryId, MemberAxes primary, string secondaryRole) =>
            string.Join("|", "component", primary.Member.Role, DesignRules.Squash(primary.Member.Profile).ToUpperInvariant(),
                secondaryId.HasValue ? secondaryRole ?? "member" : "end");

        /// <summary>Whether a part a detail is fixed to is a member or another detail (not a loose part).</summary>
        public bool IsPack(int partId) => Members.ContainsKey(partId) || Class.ContainsKey(partId);

        /// <summary>The name of a part a detail is fixed to: a member's role, a detail's role, else "part".</summary>
        public string PackName(int partId) =>
            Members.TryGetValue(partId, out var m) ? RoleName(m) : Class.TryGetValue(partId, out var c) ? c.Role : "part";

        /// <summary>The name of what a weld fixes a detail to: its member end when it has one.</summary>
        public string PackName(LearnWeld weld)
        {
            // Missing ids become 0, which only matters when 0 is a member id.
            int main = weld.MainId ?? 0, secondary = weld.SecondaryId ?? 0;
            // The secondary is named only when it is a member and the main part is not. For
            // example, a weld from plate 7 (not a member) to beam 12 (a member) is named after
            // beam 12.
            return PackName(Members.ContainsKey(main) || !Members.ContainsKey(secondary) ? main : secondary);
        }

        /// <summary>A member as a joint names it: its primary or secondary name, else its role.</summary>
        public string NameMember(int memberId, JointWork w) =>
            memberId == w.P.Id ? w.PrimaryName : w.S != null && memberId == w.S.Id ? w.SecondaryName
            : Members.TryGetValue(memberId, out var m) ? RoleName(m) : Describe(memberId);

        /// <summary>
        /// Components whose key is in TypeNames share that key's most common name. Others fall back
        /// to their own trimmed name.
        /// </summary>
        public string ComponentLabel(LearnComponent c)
        {
            string typeName;
            string typed = TypeNames.TryGetValue(DesignRules.ComponentKey(c.Name, c.Number),
                                                 out typeName)
                ? typeName : c.Name.Trim();
            return DesignRules.ComponentLabel(typed, c.Number);
        }

        public LearnInput Input { get; }
        public JointScan Scan { get; }
        public List<ConsistencyFinding> Findings { get; }
        public Dictionary<string, int> FindingCounts { get; }

        public Dictionary<int, LearnPart> Parts { get; }
        /// <summary>The scan's display role for a member when it has one, the member's own role otherwise.</summary>
        public string RoleName(ScanMember m)
        {
            string computed;
            return Scan.DisplayRoles.TryGetValue(m.Id, out computed) ? computed : m.Role;
        }
        public Dictionary<int, ScanMember> Members { get; }
        public Dictionary<int, MemberAxes> Axes { get; }
        public Dictionary<int, ScanDetail> Details { get; }
        public Dictionary<int, ScanBolt> BoltGeometry { get; }
        public Dictionary<int, LearnBolt> Bolts { get; }
        public Dictionary<int, LearnComponent> Components { get; }
        public List<LevelInfo> Levels { get; }

        public bool CapturePlacement { get; set; }
        public bool NameTrussJoints { get; set; }

        public IEnumerable<int> WeldedTo(int partId)
        {
            List<LearnWeld> welds;
            if (!WeldsOf.TryGetValue(partId, out welds)) return Array.Empty<int>();
            // WeldsOf only holds welds with both ids set, so both casts succeed, and each listed
            // weld has partId at one end.
            return welds.Select(w => w.MainId == partId ? (int)w.SecondaryId! : (int)w.MainId!)
                        .Distinct();
        }

        public IEnumerable<int> BoltedTo(int partId)
        {
            List<LearnBolt> bolts;
            if (!BoltsOf.TryGetValue(partId, out bolts)) return Array.Empty<int>();
            // Returns every other part that shares any bolt with this one, each id once.
            return bolts.SelectMany(b => b.PartIds).Where(p => p != partId).Distinct();
        }

        public bool IsWelded(int a, int b)
        {
            List<LearnWeld> welds;
            return WeldsOf.TryGetValue(a, out welds)
                && welds.Any(w => w.MainId == b || w.SecondaryId == b);
        }

        public bool IsBolted(int a, int b)
        {
            List<LearnBolt> bolts;
            return BoltsOf.TryGetValue(a, out bolts) && bolts.Any(x => x.PartIds.Contains(b));
        }

        /// <summary>
        /// Null means the scan gives the part no assembly; a main part returns its own id.
        /// </summary>
        public int? MainOf(int partId) =>
            Scan.AssemblyMain.TryGetValue(partId, out var m) ? m : (int?)null;

        public string Describe(int id)
        {
            LearnPart p;
            // Parts missing from the input get a bare "part <id>" with no role or profile.
            return Parts.TryGetValue(id, out p)
                ? DesignRules.RoleOf(p) + " " + p.Profile + " (id " +
                      id.ToString(CultureInfo.InvariantCulture) + ")"
                : "part " + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Level label when one sits within 300 mm; bare height otherwise.</summary>
        public string LevelAt(double z)
        {
            // Example: with labelled levels at 0 and 3500, z 3400 gives "level <label> (z +3400)"
            // (100 away), while z 1000 gives "z +1000". A negative z such as -250 keeps its own
            // minus sign from ToString.
            var nearest = Levels.OrderBy(l => Math.Abs(l.Z - z)).FirstOrDefault();
            string height = (z >= 0 ? "+" : "") + z.ToString("0", CultureInfo.InvariantCulture);
            // An unlabelled nearest level gives the same bare form as having no level in range.
            if (nearest == null || Math.Abs(nearest.Z - z) > 300) return "z " + height;
            return string.IsNullOrWhiteSpace(nearest.Label)
                ? "z " + height
                : "level " + nearest.Label.Trim() + " (z " + height + ")";
        }

        public void Find(string kind, string sentence, IEnumerable<int> ids, int count = 1)
        {
            int prior;
            // The count goes up even past the cap, so FindingCounts keeps each kind's true total.
            FindingCounts[kind] = FindingCounts.TryGetValue(kind, out prior) ? prior + 1 : 1;
            // Only the first 25 findings of each kind are stored; later ones are counted but
            // dropped.
            if (FindingCounts[kind] > 25) return;
            Findings.Add(new ConsistencyFinding
            {
                Kind = kind, Sentence = sentence,
                ObjectIds = ids.Distinct().Take(50).ToList(), Count = count
            });
        }

        private static void Add<T>(Dictionary<int, List<T>> map, int key, T value)
        {
            List<T> list;
            // Creates a key's list the first time the key is seen.
            if (!map.TryGetValue(key, out list)) map[key] = list = new List<T>();
            list.Add(value);
        }
    }
}
