using System;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// How a column base compares to the plate it sits on, plus the steel that anchors it.
    /// </summary>
    public sealed class BaseFixityInfo
    {
        /// <summary>Fixity classification of the base.</summary>
        public string Fixity { get; set; } = string.Empty;

        /// <summary>Plain-English reason for the classification.</summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>What is missing for the base to be classified; omitted when null.</summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Missing { get; set; }

        /// <summary>Where the plate rectangle came from; omitted when null.</summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Source { get; set; }

        /// <summary>Plate dimensions, mm.</summary>
        public double PlateAlong { get; set; }
        /// <summary>
        /// Along and across are measured relative to the column.
        /// </summary>
        public double PlateAcross { get; set; }
        public double? PlateThickness { get; set; }

        /// <summary>Anchor count and how many sit beyond a plate edge.</summary>
        public int Anchors { get; set; }
        /// <summary>
        /// Null means the outside count was not determined; it is then left out of the JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? AnchorsOutside { get; set; }

        /// <summary>Stiffeners at the base.</summary>
        public int Stiffeners { get; set; }

        /// <summary>Label describing the anchors.</summary>
        public string AnchorLabel { get; set; } = string.Empty;

        /// <summary>
        /// The composed description of the base.
        /// </summary>
        public string Summary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cached storey suggestions per model, valid only while the structure graph cache
    /// has seen no writes since they were computed and while they are not too old.
    /// </summary>
    public static class StoreySuggestionCache
    {
        /// <summary>
        /// One lock guards every read and write of the dictionary, which is not thread-safe on its
        /// own.
        /// </summary>
        private static readonly object Sync = new();
        private static readonly System.Collections.Generic.Dictionary<string, (StoreyResult result, System.DateTime at, long writes)> Entries =
            new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Callers read StructureGraphCache.Writes before computing and pass it here, so writes
        /// made during the computation are detected.
        /// </summary>
        public static void Store(string modelKey, StoreyResult value,
            long writesAtStart, System.DateTime? now = null)
        {
            // The structure changed while the suggestion was computed: these storeys
            // were built from a superseded state, so they are not cached.
            if (writesAtStart != StructureGraphCache.Writes) return;
            lock (Sync)
            {
                // Bounded memory: at most 8 entries, evicting the oldest.
                if (Entries.Count >= 8 && !Entries.ContainsKey(modelKey))
                    Entries.Remove(System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(
                        Entries, kv => kv.Value.at)).Key);
                // The stored write count is the one seen when computing began, which the check
                // above has matched to the current count.
                Entries[modelKey] = (value, now ?? System.DateTime.UtcNow, writesAtStart);
            }
        }

        public static bool TryGet(string modelKey, out StoreyResult value,
            out System.TimeSpan age, System.DateTime? now = null)
        {
            lock (Sync)
            {
                if (Entries.TryGetValue(modelKey, out var e))
                {
                    // The optional clock lets callers fix the time; entries are stamped in UTC, so
                    // passed times should be UTC too.
                    age = (now ?? System.DateTime.UtcNow) - e.at;
                    // A hit needs both a fresh age and an unchanged write count; either failing
                    // drops the entry so later lookups skip it.
                    if (age < StructureGraphCache.KeepFor && e.writes == StructureGraphCache.Writes)
                    { value = e.result; return true; }
                    Entries.Remove(modelKey);
                }
            }
            // On a miss, age is reported as zero and value as null.
            value = null;
            age = System.TimeSpan.Zero;
            return false;
        }

        /// <summary>Empties the cache.</summary>
        public static void Clear() { lock (Sync) Entries.Clear(); }
    }
}
