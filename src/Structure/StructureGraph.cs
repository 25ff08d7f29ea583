using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure
{
    public sealed class StructureGraph
    {
        public Dictionary<int, StructureNode> Nodes { get; } = new Dictionary<int, StructureNode>();
        public List<StructureEdge> Edges { get; } = new List<StructureEdge>();
        public List<StructureEdge> DetailEdges { get; } = new List<StructureEdge>();
        public List<FreeEnd> FreeEnds { get; } = new List<FreeEnd>();
        public List<string> Notes { get; } = new List<string>();
        [JsonIgnore]
        public PhaseClock BuildPhases { get; } = new PhaseClock();

        [JsonIgnore]
        public JointsLeftOut LeftOut { get; } = new JointsLeftOut();
        public List<TrussInfo> Trusses { get; } = new List<TrussInfo>();
        public int JointsFound { get; set; }
        public int JointsAnalysed { get; set; }
        public int CladdingMembers { get; set; }
        public int DeckSheets { get; set; }
        [JsonIgnore]
        public HashSet<int> OnConcrete { get; } = new HashSet<int>();
        [JsonIgnore]
        public Dictionary<string, int> BracingCrossings { get; } = new Dictionary<string, int>(StringComparer.Ordinal);

        [JsonIgnore]
        public int ApartPairs { get; set; }
        [JsonIgnore]
        public Dictionary<int, string> TrussDetailRoles { get; } = new Dictionary<int, string>();
        public int RodEndsThroughHoles { get; set; }
        public int VerticalRods { get; set; }
        [JsonIgnore]
        public ConcreteFacts Concrete { get; set; }
        public IEnumerable<KeyValuePair<int, string>> KnownRoles()
        {
            // A member's role is always listed; a detail's role only when it is non-empty, not
            // "other", not "not classified…" and not overridden by a truss detail role; a truss
            // detail role is listed unless its id is a member, so a member never appears twice.
            return Members.Select(n => new KeyValuePair<int, string>(n.Id, n.Role))
                .Concat(Details.Where(n => !TrussDetailRoles.ContainsKey(n.Id) && n.Role != null && n.Role.Length > 0 && n.Role != "other" && !n.Role.StartsWith("not classified", StringComparison.OrdinalIgnoreCase))
                    .Select(n => new KeyValuePair<int, string>(n.Id, n.Role)))
                .Concat(TrussDetailRoles.Where(kv => !Nodes.TryGetValue(kv.Key, out var n) || n.Kind != "member"));
        }

        [JsonIgnore]
        public List<JointOutcome> Outcomes { get; set; } = new List<JointOutcome>();
        public int EndsOutsideScopeUnchecked { get; set; }
        [JsonIgnore]
        public Dictionary<int, List<StructureEdge>> EdgesOf { get; } = new Dictionary<int, List<StructureEdge>>();
        [JsonIgnore]
        public HashSet<(int Node, string End)> EndsOutsideScope { get; } = new HashSet<(int Node, string End)>();
        public bool ContinuesOutside(int member)
        {
            // Either end running past the scope boundary counts, so a member cut at one end still
            // continues outside.
            return EndsOutsideScope.Contains((member, "start"))
                || EndsOutsideScope.Contains((member, "end"));
        }

        public IEnumerable<StructureNode> Members
        {
            get { return Nodes.Values.Where(n => n.Kind == "member"); }
        }

        public IEnumerable<StructureNode> Details
        {
            get { return Nodes.Values.Where(n => n.Kind == "detail"); }
        }

        /// <summary>
        /// Rebuilds EdgesOf from Edges only; DetailEdges are not indexed. Call again after Edges
        /// changes, since the index is not kept in step.
        /// </summary>
        internal void Index()
        {
            EdgesOf.Clear();
            foreach (var e in Edges)
            {
                Add(e.Source, e);
                // A self-loop edge is listed once under its node, not twice.
                if (e.Target != e.Source)
                {
                    Add(e.Target, e);
                }
            }
        }

        /// <summary>
        /// Creates the node's list on first use, so EdgesOf holds only nodes with at least one
        /// edge.
        /// </summary>
        private void Add(int id, StructureEdge e)
        {
            List<StructureEdge> list;
            if (!EdgesOf.TryGetValue(id, out list))
            {
                EdgesOf[id] = list = new List<StructureEdge>();
            }

            list.Add(e);
        }
    }

    public sealed class StructureBuildOptions
    {
        /// <summary>
        /// Joints handled per group while building.
        /// </summary>
        public int JointsPerGroup { get; set; } = 40;

        /// <summary>
        /// Upper bound on joints taken into the build.
        /// </summary>
        public int JointsMax { get; set; } = 30000;

        public bool Scoped { get; set; }

        /// <summary>
        /// Takes a point and a value and answers true, false, or null when it cannot tell.
        /// </summary>
        public Func<double[], double, bool?> OutsideScope { get; set; }

        public Action<int, string> Progress { get; set; }

        public AnalysisEnds AnalysisEnds { get; set; }
    }

    /// <summary>
    /// Keeps the structure graph a recent caller already built, for a structure_map_graph
    /// follow-up, so the walk is not repeated. The key is the exact key the caller
    /// reports (the scope: View or System, plus the levels / gridlines filter and the
    /// scope_includes_refs choice, so two different filters never share a graph). An entry is
    /// reused only while no change has been committed in Tekla since it was built: a counter
    /// bumped when this process makes a change (NoteWriteCall) plus the watcher's count of the
    /// model change events Tekla published (ModelChangeWatcher.StructureChanges). An entry is
    /// also dropped once KeepFor has passed.
    /// </summary>
    public static class StructureGraphCache
    {
        /// <summary>The window an entry stays usable: a probable follow-up, not a long one.</summary>
        public static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(5);
        /// <summary>Entries kept.</summary>
        public const int MaxEntries = 3;

        private static readonly object Sync = new object();
        /// <summary>
        /// Ordered oldest first: Store appends, so RemoveAt(0) evicts the oldest entry.
        /// </summary>
        private static readonly List<(string Key, DateTime At, long Writes, object Value)> Entries = new List<(string, DateTime, long, object)>();
        private static long _writes;

        /// <summary>Changes this process has committed in Tekla; NoteWriteCall raises it.</summary>
        public static long OwnWrites { get { return System.Threading.Interlocked.Read(ref _writes); } }

        /// <summary>
        /// Own writes plus Tekla's model-change events the watcher counted, so an entry from a
        /// call that read the model before a change is refused.
        /// </summary>
        public static long Writes => OwnWrites + ModelChangeWatcher.StructureChanges;

        /// <summary>
        /// A change this process commits: bumps the change stamp an entry records and drops
        /// every stored graph.
        /// </summary>
        public static void NoteWriteCall()
        {
            // Interlocked so a write counted outside the lock is never lost.
            System.Threading.Interlocked.Increment(ref _writes);
            // Clearing as well as bumping the stamp frees stored graphs at once rather than at the
            // next TryGet.
            lock (Sync) { Entries.Clear(); }
        }

        /// <summary>The graph for the key when one is stored, unexpired and still current.</summary>
        public static bool TryGet<T>(string key, out T value, out TimeSpan age, DateTime? now = null) where T : class
        {
            var at = now ?? DateTime.UtcNow;
            lock (Sync)
            {
                // Pruning happens on every lookup: an entry whose stamp differs from the current
                // Writes is dropped even if unexpired, e.g. stored at 4 and one edit later Writes
                // is 5.
                Entries.RemoveAll(e => at - e.At > KeepFor || e.Writes != Writes);
                var i = Entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.Ordinal));
                // A key stored with a different value type counts as a miss, not an error, and the
                // entry stays.
                if (i >= 0 && Entries[i].Value is T hit)
                {
                    age = at - Entries[i].At;
                    value = hit;
                    return true;
                }
            }

            value = null;
            age = TimeSpan.Zero;
            return false;
        }

        /// <summary>
        /// Stores a graph under the key. writesAtStart is StructureGraphCache.Writes, read before
        /// the graph was built: when the model changed while it was being built, the entry is not kept.
        /// </summary>
        public static void Store(string key, object value, long writesAtStart, DateTime? now = null)
        {
            // Compared against the stamp read before building: a change during the build, e.g. 4
            // at start and 5 now, means the graph may mix old and new model state, so it is
            // discarded.
            if (writesAtStart != Writes)
            {
                return;
            }

            lock (Sync)
            {
                // One entry per key: a rebuild replaces the earlier graph rather than adding a
                // second.
                Entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.Ordinal));
                Entries.Add((key, now ?? DateTime.UtcNow, writesAtStart, value));
                // With MaxEntries 3, storing a fourth key evicts the oldest stored.
                while (Entries.Count > MaxEntries)
                {
                    Entries.RemoveAt(0);
                }
            }
        }

        /// <summary>Wording of a reused reply's note.</summary>
        public static string ReusedNote(TimeSpan age, bool watching)
        {
            // Seconds rounded with invariant culture, e.g. 12.6 s reads "13 s ago" regardless of
            // locale.
            return "Reused the structure graph built " + Math.Round(age.TotalSeconds).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + " s ago for this scope; " + (watching
                    ? "no change was committed in Tekla since (the server follows Tekla's model change events); refresh=true rereads."
                    : "a hand edit in Tekla since is not seen: refresh=true rereads.");
        }

        /// <summary>Staleness wording appended to a reused query reply's caveat.</summary>
        public static string ReusedCaveat(bool watching)
        {
            return watching
                ? "no change committed in Tekla since; refresh=true rereads"
                : "a hand edit since is not seen: refresh=true rereads";
        }

        /// <summary>Drops every entry.</summary>
        public static void Clear()
        {
            lock (Sync) { Entries.Clear(); }
        }
    }

    public sealed class ConcreteFacts
    {
        public int Footings { get; set; }
        public int GroundBeams { get; set; }
        public int Beams { get; set; }
        public int Columns { get; set; }
        public int Slabs { get; set; }
        public int Walls { get; set; }
        public int Other { get; set; }
        /// <summary>
        /// Total is set by the builder and is not computed from the counts above here.
        /// </summary>
        public int Total { get; set; }
        public int SteelEndsOnConcrete { get; set; }
        public List<int> Ids { get; set; } = new List<int>();
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>One member end resting on a concrete part: the member, which of its ends, and
    /// the point on the part for that end.</summary>
    internal readonly record struct ConcreteSupport(int Member, string End, double[] Point, bool AtPoint);
}
