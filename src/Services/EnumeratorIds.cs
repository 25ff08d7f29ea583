using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Tekla.Structures;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Object identifiers an enumerator already holds, read from its private
    /// _objectIdentifiers field instead of asking the host again. The field is
    /// trusted only once a probe has matched it against the host's own walk;
    /// a missing field or a mismatch turns the read off for the rest of the
    /// process, and the callers walk the enumerator as before.
    /// </summary>
    internal static class EnumeratorIds
    {
        /// <summary>
        /// Null when the field does not exist; every read path then falls back to walking the
        /// enumerator.
        /// </summary>
        private static readonly FieldInfo IdentifiersField = typeof(ModelObjectEnumerator)
            .GetField("_objectIdentifiers", BindingFlags.Instance | BindingFlags.NonPublic);

        // 0 = not yet resolved, 1 = proven, -1 = off for this process: the
        // member is gone, or a probe found the field stale behind its size.
        private static int _state;

        /// <summary>True once the field has been proven.</summary>
        public static bool Trusted => Volatile.Read(ref _state) == 1;

        /// <summary>
        /// The child ids in host order. Once the field is proven they come
        /// straight from it; before that the children are walked, and the
        /// first non-empty walk is compared with the field to settle it.
        /// </summary>
        public static List<int> ChildIds(BaseComponent component)
        {
            var state = Volatile.Read(ref _state);
            // State 0 also reads the field, so the first non-empty walk can prove or disprove it.
            if (state >= 0 && IdentifiersField != null)
            {
                List<int> cached = null;
                try { cached = FromField(component.GetChildren()); }
                catch (Exception) { cached = null; }
                if (cached == null)
                {
                    // The field cannot be read: off for every later call.
                    Volatile.Write(ref _state, -1);
                }
                else
                {
                    if (state == 1) return cached;
                    var walked = Walk(component);
                    // An empty walk proves nothing, so the state stays unresolved.
                    if (walked.Count > 0)
                        Volatile.Write(ref _state,
                            walked.SequenceEqual(cached) ? 1 : -1);
                    return walked;
                }
            }
            return Walk(component);
        }
        /// <summary>True when the field is missing or has been found stale.</summary>
        public static bool Off => IdentifiersField == null || Volatile.Read(ref _state) < 0;

        /// <summary>The ids the enumerator already holds, or null. The list
        /// must match the enumerator's size; until the field is proven, the
        /// first entries are compared with a walk of the enumerator (select
        /// instances off, restored and reset afterwards), and the verdict
        /// settles the process.</summary>
        public static List<int> TryRead(ModelObjectEnumerator enumerator)
        {
            // Nothing to read when the field is missing, found stale, or the
            // scan rules are off.
            if (IdentifiersField == null || Volatile.Read(ref _state) < 0 || !IdScanRules.Enabled)
                return null;
            List<int> cached;
            int size;
            try { cached = FromField(enumerator); size = enumerator.GetSize(); }
            catch (Exception) { cached = null; size = -1; }
            // A count that differs from the enumerator's size means the field is stale, and the
            // read turns off for the rest of the process.
            if (cached == null || cached.Count != size)
            {
                Volatile.Write(ref _state, -1);
                return null;
            }
            // An empty list has nothing to compare, so it is returned without settling the state.
            if (cached.Count == 0 || Volatile.Read(ref _state) == 1) return cached;

            var walked = new List<int?>(16);
            var savedSelect = enumerator.SelectInstances;
            try
            {
                // Instances off matches how Walk reads; at most 16 entries are sampled to keep the
                // probe cheap.
                enumerator.SelectInstances = false;
                while (walked.Count < 16 && enumerator.MoveNext())
                    walked.Add(enumerator.Current?.Identifier.ID);
            }
            catch (Exception)
            {
                Volatile.Write(ref _state, -1);
                return null;
            }
            finally { enumerator.SelectInstances = savedSelect; enumerator.Reset(); }
            var verdict = IdScanRules.SampleVerdict(cached, size, walked);
            // A zero verdict leaves the state unresolved, so a later probe tries again.
            if (verdict != 0) Volatile.Write(ref _state, verdict);
            return verdict == 1 ? cached : null;
        }

        /// <summary>The ids of a created enumerator, read with automatic
        /// fetching off and normalized by IdScanRules.Normalize. Null when the
        /// read is off or the ids cannot be read.</summary>
        public static int[] Scan(System.Func<ModelObjectEnumerator> create)
        {
            // Checked before the auto-fetch scope so a turned-off read costs nothing.
            if (Off || !IdScanRules.Enabled) return null;   // cheap, before the scope
            using (ModelAutoFetch.Off())
            {
                var raw = TryRead(create());
                return raw != null ? IdScanRules.Normalize(raw) : null;
            }
        }

        /// <summary>The ids of the objects selected in the model, or null when
        /// they cannot be read this way.</summary>
        public static int[] Selection()
        {
            return Scan(() => new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects());
        }

        private static List<int> FromField(ModelObjectEnumerator enumerator)
        {
            if (!(IdentifiersField.GetValue(enumerator) is ArrayList list)) return null;
            var result = new List<int>(list.Count);
            foreach (var entry in list)
            {
                // Entries may be Identifier objects or bare ints; any other type makes the whole
                // read fail.
                if (entry is Identifier identifier) { result.Add(identifier.ID); continue; }
                if (entry is int number) { result.Add(number); continue; }
                return null;
            }
            return result;
        }

        private static List<int> Walk(BaseComponent component)
        {
            var ids = new List<int>();
            var walker = component.GetChildren();
            walker.SelectInstances = false;
            while (walker.MoveNext())
            {
                var child = walker.Current;
                // Null children are skipped, so the walk can hold fewer ids than the enumerator's
                // size.
                if (child is null) continue;
                ids.Add(child.Identifier.ID);
            }
            return ids;
        }
    }
}
