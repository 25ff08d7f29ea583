using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Structure {

    public static partial class StructureNarrator {
        /// <summary>One row per level the storey finder named, lowest first: its beams and their spans
        /// along each plan direction.</summary>
        private static List<LevelFacts> LevelSpans(List<StructureNode> members, StoreyResult storeys) {
            return storeys.Levels.OrderBy(l => l.Value.Z).Select(l => {
                var beams = members.Where(m => StructureRoles.IsBeamLike(m.Role) && storeys.LevelOf.TryGetValue(m.Id, out var name) && name == l.Key).ToList();
                return new LevelFacts {
                    Name = l.Key, Level = l.Value.Display, Kind = l.Value.Written, Beams = beams.Count,
                    Spans = beams.Where(b => b.PlanDirection != null).GroupBy(b => b.PlanDirection).OrderBy(g => g.Key, StringComparer.Ordinal)
                        .Select(g => "along " + g.Key + " " + SpanList(g)).ToList(),
                };
            }).ToList();
        }

        /// <summary>The member of a joint's pair that is not the column, with both its ends; null when there is none.</summary>
        private static StructureNode BeamOf(StructureGraph graph, StructureEdge e) =>
            new[] { e.SecondaryId ?? -1, e.PrimaryId }.Select(id => graph.Nodes.TryGetValue(id, out var n) ? n : null)
                .FirstOrDefault(n => n != null && n.BaseRole != "column" && n.Start is { Length: 3 } && n.End is { Length: 3 });

        /// <summary>The grid line the beam of a joint runs on ("grid B"), or "off grid".</summary>
        private static string FrameLines(StructureGraph graph, StructureEdge e, GridLocator grid) =>
            BeamOf(graph, e) is { } beam && grid.Bay(beam.Start, beam.End, 300d) is { } bay ? "grid " + bay.Line : "off grid";

        /// <summary>The axis a pair lies on: the member that carries it and the kind of joint.</summary>
        private static string AxisKey(StructureEdge e) => e.PrimaryId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + e.Type;

        /// <summary>The member line a member belongs to, as its profile and role ("UB305x165x40 beams").</summary>
        private static string FormatLine(StructureGraph graph, int id) =>
            graph.Nodes.TryGetValue(id, out var n) ? (n.Profile + " " + Plural(n.Role, 2)).Trim() : "member " + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The role of a rafter or chord that leans across the plan as a hip does (diagonal to the
        /// grid directions), or null.</summary>
        private static string HipLeanRole(StructureGraph graph, int id) =>
            graph.Nodes.TryGetValue(id, out var n) && (n.Role == "rafter" || StructureRoles.IsChord(n.Role))
            && n.PlanDirection != null && n.PlanDirection.StartsWith("angle ", StringComparison.Ordinal) ? "hip " + n.Role : null;

        /// <summary>A truss family in a few words: how many, the shape and the span.</summary>
        private static string Family(TrussFamilyFacts f) =>
            f.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + f.Shape + ", span " + f.Span + " m";
    }

    /// <summary>Words the joint scan gives a place where members meet.</summary>
    internal static class IntersectionFacts {
        /// <summary>A free end where a chord is split into pieces rather than ended.</summary>
        public const string ChordSplit = "chord split";
    }

    /// <summary>
    /// Per-model role cache. An entry is only served while it is younger than KeepFor and both the
    /// structure-change count and the own-write count still match those recorded when it was made;
    /// any mismatch reads as absent.
    /// </summary>
    public static class StructureRoleCache {
        public const string FromStructure = "structure";
        public const string FromDirection = "direction";
        public static readonly System.TimeSpan KeepFor = System.TimeSpan.FromMinutes(10);
        static readonly object Sync = new object();
        /// <summary>
        /// Keyed by normalised model path, case-insensitive. Tuple: creation time, structure-change
        /// stamp, own-write stamp, member id to role.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string,
            (System.DateTime, long, long, System.Collections.Generic.Dictionary<int, string>)> ByModel =
            new System.Collections.Generic.Dictionary<string,
                (System.DateTime, long, long, System.Collections.Generic.Dictionary<int, string>)>(
                System.StringComparer.OrdinalIgnoreCase);

        public static void Remember(string model, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> roles,
            System.DateTime? now = null, long? stampAtStart = null) {
            // An empty or whitespace model name maps to the empty key and is ignored.
            var path = Key(model);
            if (path.Length == 0) return;
            var ts = now ?? System.DateTime.UtcNow;
            lock (Sync) {
                // A structure read told us these; a remembered read may not clear them.
                long stampNow = ModelChangeWatcher.StructureChanges;
                long writesNow = StructureGraphCache.OwnWrites;
                // The read this came from began under a different story: these
                // flags belong to nobody. Discard rather than pin to the newer
                // story. The count, not the clock: modal dialogs park the
                // message pump for as long as a user needs.
                if (stampAtStart.HasValue && stampAtStart.Value != stampNow) return;
                // A stale, expired or missing slot is replaced by a fresh one, so roles from
                // different model states never mix; a matching slot is merged into, keeping its
                // original time, so merging does not extend its lifetime.
                if (!ByModel.TryGetValue(path, out var slot) || ts - slot.Item1 > KeepFor ||
                    slot.Item2 != stampNow || slot.Item3 != writesNow)
                    slot = (ts, stampNow, writesNow, new System.Collections.Generic.Dictionary<int, string>());
                // Blank roles are skipped; a later role for the same id overwrites the earlier
                // one.
                foreach (var kv in roles)
                    if (!string.IsNullOrWhiteSpace(kv.Value)) slot.Item4[kv.Key] = kv.Value;
                ByModel[path] = slot;
            }
        }

        /// <summary>
        /// Returns null when the slot is expired, stale or lacks the id.
        /// </summary>
        public static string Find(string model, int id, System.DateTime? now = null) {
            var path = Key(model);
            lock (Sync) {
                return ByModel.TryGetValue(path, out var slot) &&
                    (now ?? System.DateTime.UtcNow) - slot.Item1 <= KeepFor &&
                    slot.Item2 == ModelChangeWatcher.StructureChanges &&
                    slot.Item3 == StructureGraphCache.OwnWrites &&
                    slot.Item4.TryGetValue(id, out var body) ? body : null;
            }
        }

        /// <summary>
        /// Returns a copy so callers can't mutate the cached map outside the lock; null (not empty)
        /// when nothing valid is cached.
        /// </summary>
        public static System.Collections.Generic.Dictionary<int, string> Snapshot(string model, System.DateTime? now = null) {
            var path = Key(model);
            lock (Sync) {
                if (ByModel.TryGetValue(path, out var slot) &&
                    (now ?? System.DateTime.UtcNow) - slot.Item1 <= KeepFor &&
                    slot.Item2 == ModelChangeWatcher.StructureChanges &&
                    slot.Item3 == StructureGraphCache.OwnWrites && slot.Item4.Count > 0)
                    return new System.Collections.Generic.Dictionary<int, string>(slot.Item4);
            }
            return null;
        }

        /// <summary>Any roles inferred for this model (emptiness signal for reports).</summary>
        public static bool Has(string model, System.DateTime? now = null) {
            var path = Key(model);
            lock (Sync) {
                return ByModel.TryGetValue(path, out var slot) &&
                    (now ?? System.DateTime.UtcNow) - slot.Item1 <= KeepFor &&
                    slot.Item2 == ModelChangeWatcher.StructureChanges &&
                    slot.Item3 == StructureGraphCache.OwnWrites && slot.Item4.Count > 0;
            }
        }

        public static void Clear() { lock (Sync) ByModel.Clear(); }

        static string Key(string model) {
            var p = (model ?? string.Empty).Trim();
            // Strips a trailing ".db1" so the model file and its folder share one key, e.g.
            // "C:\M\x.db1" and "C:\M\x" match.
            p = p.EndsWith(".db1", System.StringComparison.OrdinalIgnoreCase) ? p.Substring(0, p.Length - 4) : p;
            return p.Length == 0 ? string.Empty : ModelFolderKey.CacheKey(p, TeklaConnectionState.Current.ModelPath);
        }
    }
}
