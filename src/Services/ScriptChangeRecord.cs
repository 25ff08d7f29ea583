using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The change a <c>obdedor_run_script</c> run left, in the same <see cref="TeklaMcpServer.Models.PlanHistoryChange"/>
    /// and <see cref="TeklaMcpServer.Models.PlanHistoryDeleted"/> records a plan uses, so a script run is
    /// undone by the plan undo and drawn by the same mapping.
    /// </summary>
    public sealed class ScriptChangeRecord
    {
        public bool Recorded { get; set; }

        public List<string> Created { get; set; } = new List<string>();

        public Dictionary<string, int> CreatedByType { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);

        public List<TeklaMcpServer.Models.PlanHistoryChange> Changes { get; set; } = new List<TeklaMcpServer.Models.PlanHistoryChange>();

        public List<TeklaMcpServer.Models.PlanHistoryDeleted> Deleted { get; set; } = new List<TeklaMcpServer.Models.PlanHistoryDeleted>();

        /// <summary>How many of the modified objects an undo puts back.</summary>
        public int ModifiedRestorable { get; set; }

        /// <summary>How many objects were modified.</summary>
        public int Modified { get; set; }

        public Dictionary<string, int> ModifiedByType { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>How many objects the run inserted and then deleted before it returned, which cancel out and leave nothing to undo.</summary>
        public int CreatedThenDeleted { get; set; }

        /// <summary>How many objects the run deleted outright.</summary>
        public Dictionary<string, int> DeletedByType { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>What the run changed that no plan undo can put back, one line each, so the limit is said rather than taken on trust.</summary>
        public List<string> NotUndoable { get; set; } = new List<string>();

        /// <summary>Every object the run touched, by GUID.</summary>
        public List<string> Seen { get; set; } = new List<string>();

        /// <summary>How many of the run's write calls threw.</summary>
        public int FailedCalls { get; set; }

        public int Inserts { get; set; }

        public int Modifies { get; set; }

        public int Deletes { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Events { get; set; }

        /// <summary>Whether the whole run can be undone, which holds when the record is complete and nothing is listed as not undoable or not recorded.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public bool FullyUndoable
        {
            // A null NotRecorded counts as empty, so only a listed entry makes the run not fully
            // undoable.
            get { return Recorded && NotUndoable.Count == 0 && (NotRecorded == null ? 0 : NotRecorded.Count) == 0; }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> NotRecorded { get; set; }
    }

    /// <summary>
    /// Which objects a run created, modified and deleted, and the state each modified part had when the run
    /// started, gathered as the run's calls report them.
    /// </summary>
    public sealed class ScriptChangeLog
    {
        /// <summary>
        /// Beyond this many deleted objects, Build reports the overflow as not re-created by an
        /// undo.
        /// </summary>
        private const int DeleteKeepCap = 5000;

        private readonly object _sync = new object();

        /// <summary>
        /// One object the run touched, keyed by model id; flags only ever turn on, and the first
        /// before-state is kept.
        /// </summary>
        private sealed class Item
        {
            public Item(int id) { Id = id; Guid = string.Empty; Type = string.Empty; }

            public int Id { get; }

            public string Guid { get; set; }

            public string Type { get; set; }

            /// <summary>Set once the run inserted the object, which the undo deletes.</summary>
            public bool Created { get; set; }

            public bool Modified { get; set; }

            /// <summary>Set once the run deleted the object.</summary>
            public bool Gone { get; set; }

            /// <summary>The part as it stood before the run, taken on its first change.</summary>
            public ScriptObjectState Before { get; set; }

            public string BeforeError { get; set; }

            /// <summary>User-defined attributes the run set, by name, with the value each had before the run.</summary>
            public Dictionary<string, string> UdaBefore { get; set; }

            /// <summary>Set once the run set an attribute whose value before the run could not be read.</summary>
            public bool UdaUnread { get; set; }
        }

        private readonly Dictionary<int, Item> _items = new Dictionary<int, Item>();

        /// <summary>
        /// First-touch order, so the record lists objects in the order the run reached them.
        /// </summary>
        private readonly List<int> _order = new List<int>();

        private readonly List<TeklaMcpServer.Models.PlanHistoryDeleted> _deleted = new List<TeklaMcpServer.Models.PlanHistoryDeleted>();

        private int _inserts;

        private int _modifies;

        private int _deletes;

        /// <summary>
        /// A deleted object reported again by a later delete call is kept once, matched by GUID
        /// regardless of case.
        /// </summary>
        private readonly HashSet<string> _deletedGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly List<string> _deleteNotes = new List<string>();

        /// <summary>Whether an object's "before" state still has to be read, which holds for every existing object until its first change.</summary>
        public bool NeedsBefore(int id)
        {
            lock (_sync)
            {
                Item item;
                // An id never seen needs its before-state; a created object never does, nor one
                // whose read already succeeded or failed.
                return !_items.TryGetValue(id, out item) || (!item.Created && item.Before == null && item.BeforeError == null);
            }
        }

        public bool IsCreated(int id)
        {
            lock (_sync)
            {
                Item item;
                return _items.TryGetValue(id, out item) && item.Created;
            }
        }

        public void Inserted(int id, string guid, string type)
        {
            lock (_sync)
            {
                _inserts++;
                var item = Get(id, guid, type);
                // An object already deleted is not marked as created by a later insert, so it is
                // not counted as created-then-deleted.
                if (!item.Gone)
                    item.Created = true;
            }
        }

        public void Modified(int id, string guid, string type, ScriptObjectState before, string beforeError = null)
        {
            lock (_sync)
            {
                _modifies++;
                var item = Get(id, guid, type);
                item.Modified = true;
                // Only the first modification sets the before-state; later ones keep the original,
                // and a created object needs none since the undo deletes it.
                if (!item.Created && item.Before == null && item.BeforeError == null)
                {
                    item.Before = before;
                    // A null before-state always gets an error text, so NeedsBefore stops asking
                    // for it.
                    item.BeforeError = before == null ? (beforeError ?? "its state before the run could not be read") : null;
                }
            }
        }

        public void Deleted(int id, string guid, string type, IEnumerable<TeklaMcpServer.Models.PlanHistoryDeleted> records, IEnumerable<string> notes)
        {
            lock (_sync)
            {
                _deletes++;
                Get(id, guid, type).Gone = true;
                foreach (var r in records)
                {
                    if (!_deletedGuids.Add(r.Guid))
                        continue;
                    _deleted.Add(r);
                }
                _deleteNotes.AddRange(notes);
            }
        }

        /// <summary>Whether a user-defined attribute's value before the run has to be read, which holds for an object the run found already there whose attribute of that name has not been written yet.</summary>
        public bool NeedsUdaBefore(int id, string name)
        {
            lock (_sync)
            {
                Item item;
                return !_items.TryGetValue(id, out item) || (!item.Created && (item.UdaBefore == null || !item.UdaBefore.ContainsKey(name)));
            }
        }

        public void UdaSet(int id, string guid, string type, string name, string before, bool beforeRead)
        {
            lock (_sync)
            {
                // Counted as a modify call even when nothing is recorded for it.
                _modifies++;
                var item = Get(id, guid, type);
                if (item.Created)
                    return;
                // A before-value that could not be read is not stored, and the attribute is then
                // not restored by an undo.
                if (!beforeRead)
                {
                    // A later set of an attribute whose value before is already kept was not read,
                    // since that value is known.
                    if (item.UdaBefore == null || !item.UdaBefore.ContainsKey(name))
                        item.UdaUnread = true;
                    return;
                }
                if (item.UdaBefore == null)
                    item.UdaBefore = new Dictionary<string, string>(StringComparer.Ordinal);
                // Keeps the first value per attribute, which is the one before the run.
                if (!item.UdaBefore.ContainsKey(name))
                    item.UdaBefore[name] = before;
            }
        }

        /// <summary>Counts a write call that threw.</summary>
        public void Failed()
        {
            lock (_sync)
                _failed++;
        }

        public List<(int Id, string Guid, string Type)> ModifiedExisting()
        {
            lock (_sync)
            {
                return _order
                    .Select(id => _items[id])
                    .Where(i => i.Modified && !i.Created && !i.Gone && ScriptObjectState.IsRecordedPart(i.Type))
                    .Select(i => (i.Id, i.Guid, i.Type))
                    .ToList();
            }
        }

        private Item Get(int id, string guid, string type)
        {
            Item item;
            if (!_items.TryGetValue(id, out item))
            {
                _items[id] = item = new Item(id);
                _order.Add(id);
            }
            // Empty guid or type never overwrites a value already known.
            if (!string.IsNullOrEmpty(guid))
                item.Guid = guid;
            if (!string.IsNullOrEmpty(type))
                item.Type = type;
            return item;
        }

        private int _failed;

        /// <param name="after">How each modified part reads after the run. A null or missing entry counts the part as unreadable after the run.</param>
        public ScriptChangeRecord Build(IReadOnlyDictionary<int, ScriptObjectState> after)
        {
            lock (_sync)
            {
                var record = new ScriptChangeRecord { Recorded = true, Inserts = _inserts, Modifies = _modifies, Deletes = _deletes, FailedCalls = _failed };
                var notUndoable = new Dictionary<string, int>(StringComparer.Ordinal);
                var unread = 0;
                var unreadAfter = 0;
                var undiffed = 0;
                var udaUnread = 0;
                // Each object lands in one bucket: created and deleted cancel out, then created,
                // then deleted, then modified.
                foreach (var item in _order.Select(id => _items[id]))
                {
                    var what = Name(item);
                    if (item.Created && item.Gone)
                    {
                        record.CreatedThenDeleted++;
                    }
                    else if (item.Created)
                    {
                        record.Created.Add(what);
                        Count(record.CreatedByType, item.Type);
                    }
                    else if (item.Gone)
                    {
                        Count(record.DeletedByType, item.Type);
                    }
                    else if (item.Modified || item.UdaBefore != null || item.UdaUnread)
                    {
                        record.Modified++;
                        if (item.UdaUnread)
                            udaUnread++;
                        Count(record.ModifiedByType, item.Type);
                        var restored = false;
                        var udas = item.UdaBefore;
                        if (udas != null && udas.Count > 0)
                        {
                            record.Changes.Add(new TeklaMcpServer.Models.PlanHistoryChange
                            {
                                Tool = "obdedor_run_script",
                                Object = what,
                                Kind = "fields",
                                Fields = udas.ToDictionary(u => "uda." + u.Key, u => u.Value, StringComparer.Ordinal),
                            });
                            restored = true;
                        }
                        // With only attribute writes the object is fully restorable by the change
                        // above.
                        if (!item.Modified)
                        {
                            if (!item.UdaUnread)
                                record.ModifiedRestorable++;
                        }
                        else if (!ScriptObjectState.IsRecordedPart(item.Type))
                            Count(notUndoable, item.Type);
                        else
                        {
                            if (item.Before == null)
                                unread++;
                            else
                            {
                                ScriptObjectState afterState;
                                var now = after != null && after.TryGetValue(item.Id, out afterState) ? afterState : null;
                                if (now == null)
                                    unreadAfter++;
                                else
                                {
                                    var changes = ScriptChangeDiff.Changes(what, item.Before, now);
                                    if (changes != null && changes.Count > 0)
                                    {
                                        record.Changes.AddRange(changes);
                                        restored = true;
                                    }
                                    else
                                        undiffed++;
                                }
                            }
                            // A part restored only through its attributes still counts as
                            // restorable here, even if its other changes are listed as not
                            // undoable.
                            if (restored)
                                record.ModifiedRestorable++;
                        }
                    }
                }
                record.Deleted.AddRange(_deleted);

                // Covers objects by id plus every deleted record's GUID, without duplicates
                // regardless of case.
                record.Seen = _order.Select(id => _items[id].Guid).Where(g => g.Length > 0)
                    .Concat(_deleted.Select(d => d.Guid))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var group in notUndoable.OrderBy(p => p.Key, StringComparer.Ordinal))
                    record.NotUndoable.Add(Plural(group.Value, group.Key) + " modified: the record reads the before-values of parts only (Beam, PolyBeam, ContourPlate), so an undo does not put " + (group.Value == 1 ? "it" : "them") + " back");
                if (unread > 0)
                    record.NotUndoable.Add(Plural(unread, "part") + " modified whose state before the run could not be read: not put back by an undo");
                if (udaUnread > 0)
                    record.NotUndoable.Add(Plural(udaUnread, "object") + " with a user-defined attribute set whose value before the run could not be read: that attribute is not put back by an undo");
                if (unreadAfter > 0)
                    record.NotUndoable.Add(Plural(unreadAfter, "part") + " modified whose state after the run could not be read: not put back by an undo");
                if (undiffed > 0)
                    record.NotUndoable.Add(Plural(undiffed, "part") + " modified in properties the record does not read (it reads points, profile, material, class, name, finish, numbering, position and end offsets): an undo does not put those back");
                var deleteNotes = _deleteNotes.Distinct(StringComparer.Ordinal).ToList();
                if (deleteNotes.Count > 0)
                    record.NotUndoable.Add("deleted, not re-created by an undo: " + string.Join("; ", deleteNotes.Take(6)) + (deleteNotes.Count > 6 ? string.Format("; and {0} more", deleteNotes.Count - 6) : string.Empty));
                if (_deleted.Count > DeleteKeepCap)
                    record.NotUndoable.Add(string.Format("{0} deleted object(s) over the {1} recorded per run are not re-created by an undo", _deleted.Count - DeleteKeepCap, DeleteKeepCap));
                return record;
            }
        }


        private static string Name(Item item)
        {
            return item.Guid.Length > 0 ? item.Guid : item.Id.ToString(CultureInfo.InvariantCulture);
        }

        private static void Count(Dictionary<string, int> counts, string type)
        {
            var key = type.Length == 0 ? "object" : type;
            int n;
            counts[key] = counts.TryGetValue(key, out n) ? n + 1 : 1;
        }

        internal static string Plural(int n, string what)
        {
            // "part" becomes "parts", a word ending in "s" takes "es"; 1 keeps the singular.
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? what : (what.EndsWith("s", StringComparison.Ordinal) ? what + "es" : what + "s"));
        }
    }
}
