using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A snapshot of an object's readable members, flattened to dotted-path leaves,
    /// plus a record of the writable properties of the items in each of its lists.
    /// A member that vanished between two snapshots is reported as a removal, a member
    /// whose value differs as a change.
    /// </summary>
    public sealed class ObjectState
    {
        /// <summary>Members whose value moves on its own - a read must not report them.</summary>
        public static readonly IReadOnlyCollection<string> VolatileMembers =
            new HashSet<string>(StringComparer.Ordinal) { "ModificationTime", "IsUpToDate", "Identifier" };

        public const int Depth = 3;
        public const int MaxItems = 10;

        /// <summary>Beyond this, a list is not recorded.</summary>
        public const int MaxListItemsRecorded = 50;

        private readonly List<KeyValuePair<string, object>> _members;

        private ObjectState(
            List<KeyValuePair<string, object>> members,
            bool truncated,
            Dictionary<string, ListRecord> lists)
        {
            _members = members;
            Truncated = truncated;
            Lists = lists;
        }

        public IReadOnlyList<KeyValuePair<string, object>> Members => _members;

        public bool Truncated { get; }

        public IReadOnlyDictionary<string, ListRecord> Lists { get; }

        /// <summary>
        /// Snapshot the object. The members come from the formatter's description;
        /// the lists from the resolver's view of each list item.
        /// </summary>
        public static ObjectState Capture(object root, PropertyPathResolver resolver)
        {
            // The formatter must use the same depth and item limits for both snapshots, otherwise
            // cut-offs would differ and show as spurious additions or removals.
            var formatter = new InspectValueFormatter(
                ObjectState.Depth, ObjectState.MaxItems, null, 3000);
            var members = new List<KeyValuePair<string, object>>();
            Flatten(formatter.DescribeProperties(root, 1), string.Empty, members, new HashSet<string>(StringComparer.Ordinal));
            // Truncated reports whether the formatter cut anything short, in which case members
            // past the cut are not compared.
            return new ObjectState(members, formatter.Truncated, RecordLists(root, resolver));
        }

        /// <summary>
        /// Lists the members that differ between two snapshots. <paramref name="exclude"/>
        /// skips members by name, together with everything nested below them.
        /// </summary>
        public static List<MemberDifference> Diff(
            ObjectState before, ObjectState after, IEnumerable<string> exclude = null)
        {
            List<string> excluded = (exclude ?? Array.Empty<string>()).ToList();
            var afterMembers = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> member in after._members)
                afterMembers[member.Key] = member.Value;

            var differences = new List<MemberDifference>();
            var walked = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> member in before._members)
            {
                // Recorded before the exclusion test so an excluded member of the earlier snapshot
                // is not reported as new by the second loop.
                walked.Add(member.Key);
                if (IsExcluded(member.Key, excluded))
                    continue;
                // A member missing from the later snapshot is reported with the text "(absent)" as
                // its new value; a value that really is that text cannot be told apart from a
                // removal.
                if (!afterMembers.TryGetValue(member.Key, out object later))
                    differences.Add(new MemberDifference(member.Key, member.Value, (object)"(absent)"));
                else if (!ObjectState.DeepEqual(member.Value, later))
                    differences.Add(new MemberDifference(member.Key, member.Value, later));
            }

            // Second pass finds members that exist only in the later snapshot, reported in the
            // later snapshot's order after all changes and removals.
            foreach (KeyValuePair<string, object> member in after._members)
            {
                if (!walked.Contains(member.Key) && !IsExcluded(member.Key, excluded))
                    differences.Add(new MemberDifference(member.Key, (object)"(absent)", member.Value));
            }

            return differences;
        }

        /// <summary>
        /// Enums arrive as <c>{enumType, name}</c> dictionaries; such a leaf is shown by its
        /// name. Any other value is returned as it is.
        /// </summary>
        public static object DisplayValue(object leaf)
        {
            if (leaf is IDictionary<string, object> encoded
                && encoded.ContainsKey("enumType")
                && encoded.TryGetValue("name", out object name))
            {
                return name;
            }

            return leaf;
        }

        private static bool IsExcluded(string member, List<string> excluded)
        {
            foreach (string prefix in excluded)
            {
                // Matching is case-insensitive and stops at a path boundary: excluding "Name"
                // skips "Name", "Name.X" and "Name[0]" but not "NameSuffix".
                if (string.Equals(member, prefix, StringComparison.OrdinalIgnoreCase)
                    || member.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase)
                    || member.StartsWith(prefix + "[", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        // ---- Leaf bridge -------------------------------------------------

        private static void Flatten(
            List<Dictionary<string, object>> entries, string prefix,
            List<KeyValuePair<string, object>> into, HashSet<string> seen)
        {
            foreach (Dictionary<string, object> entry in entries)
            {
                // A named member: an unreadable getter is kept as an error leaf, a readable
                // one is walked.
                if (entry.TryGetValue("name", out object nameObj) && nameObj is string name)
                {
                    // Volatile names are skipped at every nesting level, not only at the root,
                    // together with everything below them.
                    if (VolatileMembers.Contains(name))
                        continue;
                    string path = prefix + name;
                    // An error leaf carries the error text as a string, so a getter that starts or
                    // stops failing shows up as a change against its earlier value.
                    if (entry.TryGetValue("error", out object error))
                        Add(into, seen, path, "error: " + error);
                    else
                        FlattenValue(entry.TryGetValue("value", out object value) ? value : null, path, into, seen);
                    continue;
                }

                // A marker entry in place of further members ({truncated:true}) is kept as a leaf.
                if (entry.ContainsKey("truncated"))
                    Add(into, seen, prefix + "(truncated)", true);
            }
        }

        private static void FlattenValue(
            object value, string path, List<KeyValuePair<string, object>> into, HashSet<string> seen)
        {
            if (!(value is Dictionary<string, object> tree))
            {
                Add(into, seen, path, value);   // a scalar or null: one leaf
                return;
            }

            // A point or vector is recorded as one leaf of its coordinates, and its
            // properties, if any, are walked alongside it.
            if (tree.ContainsKey("x") && tree.ContainsKey("y") && tree.ContainsKey("z"))
            {
                Add(into, seen, path, new Dictionary<string, object>
                {
                    ["x"] = tree["x"],
                    ["y"] = tree["y"],
                    ["z"] = tree["z"],
                });
                if (tree.TryGetValue("properties", out object nested)
                    && nested is List<Dictionary<string, object>> members)
                    Flatten(members, path + ".", into, seen);
                return;
            }

            if (tree.TryGetValue("properties", out object props) && props is List<Dictionary<string, object>> members2)
            {
                Flatten(members2, path + ".", into, seen);
                return;
            }

            if (tree.TryGetValue("items", out object items) && items is List<object> list)
            {
                // The count comes from the formatter when it gives one, else the number of items
                // kept; with a truncated list these differ, e.g. count 40 with 10 items.
                Add(into, seen, path + "[count]", tree.TryGetValue("count", out object n) ? n : (object)list.Count);
                for (int i = 0; i < list.Count; i++)
                    FlattenValue(list[i], path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]", into, seen);

                // A list cut short is marked past its last item, so the marker cannot collide with a leaf.
                if (tree.ContainsKey("truncated"))
                    Add(into, seen, path + "[more]", true);
                return;
            }

            // Any other container is recorded as it is.
            Add(into, seen, path, tree);
        }

        private static void Add(
            List<KeyValuePair<string, object>> into, HashSet<string> seen,
            string path, object value)
        {
            // The first value for a path wins; a later entry flattening to the same path is
            // dropped, so each path appears once and Diff can key by it.
            if (seen.Add(path))
                into.Add(new KeyValuePair<string, object>(path, value));
        }

        // ---- List bridge ---------------------------------------------------------

        /// <summary>
        /// Leaf-wise equality: numbers may arrive boxed differently (double vs float
        /// vs long), so they compare by value; strings compare ordinally, dictionaries
        /// and lists element by element.
        /// </summary>
        public static bool DeepEqual(object a, object b)
        {
            // Null equals only null; a member that became null is a change.
            if (a == null || b == null)
                return a == null && b == null;

            // Numbers of any box compare by value.
            if (IsNumber(a) && IsNumber(b))
                return PropertyValueConverter.SameDouble(Convert.ToDouble(a, CultureInfo.InvariantCulture),
                                                         Convert.ToDouble(b, CultureInfo.InvariantCulture));

            // A string never equals a non-string, even one whose text matches, so "1" and 1
            // differ.
            if (a is string || b is string)
                return a is string s1 && b is string s2 && string.Equals(s1, s2, StringComparison.Ordinal);

            if (a is IDictionary<string, object> da && b is IDictionary<string, object> db)
                return da.Count == db.Count && da.All(pair => db.TryGetValue(pair.Key, out object c) && DeepEqual(pair.Value, c));

            if (a is IList la && b is IList lb)
            {
                if (la.Count != lb.Count)
                    return false;
                for (int i = 0; i < la.Count; i++)
                    if (!DeepEqual(la[i], lb[i]))
                        return false;
                return true;
            }

            // Only reached after the number, string, dictionary and list cases fail, so two
            // different types compare by their own Equals; an int and a boxed enum are unequal
            // here.
            return a.Equals(b);
        }

        private static bool IsNumber(object value) =>
            value is double || value is float || value is long || value is int
            || value is short || value is byte || value is decimal;

        // ---- list vocabulary ----------------------------------

        /// <summary>
        /// Record the root's lists. For each list property of the root holding at most
        /// <see cref="MaxListItemsRecorded"/> items, each reference-typed item that is not
        /// a model object reference contributes a snapshot of every readable and writable
        /// property whose type the converter knows. Lists where no item contributes
        /// anything are not recorded.
        /// </summary>
        private static Dictionary<string, ListRecord> RecordLists(
            object root, PropertyPathResolver resolver)
        {
            var records = new Dictionary<string, ListRecord>(StringComparer.Ordinal);
            // Each name is taken once from its most derived declaration, so a hidden base property
            // is not read a second time.
            foreach (PropertyInfo rootProperty in MostDerivedProperties(root.GetType()))
            {
                Type collectionType = rootProperty.PropertyType;
                // Strings are enumerable but not lists; properties without a public getter or
                // whose name the path syntax denies are skipped.
                if (collectionType == typeof(string)
                    || !typeof(IEnumerable).IsAssignableFrom(collectionType)
                    || rootProperty.GetGetMethod() == null
                    || PropertyPathSyntax.DenyReason(new[] { rootProperty.Name }) != null)
                    continue;

                IList collection;
                // A getter that throws, or a value that does not implement IList, leaves the list
                // unrecorded rather than failing the snapshot.
                try { collection = rootProperty.GetValue(root) as IList; }
                catch { continue; }
                int count = collection?.Count ?? 0;
                // Empty lists and lists over MaxListItemsRecorded, e.g. 51 items, are not
                // recorded.
                if (collection == null || count == 0 || count > MaxListItemsRecorded)
                    continue;

                var items = new List<IReadOnlyList<ItemValue>>(count);
                bool anyProvisioned = false;
                foreach (object item in collection)
                {
                    var recorded = new List<ItemValue>();
                    Type itemType = item?.GetType();
                    // Only reference-typed items that are not model object references are
                    // recorded, each by its own runtime type.
                    if (item != null && itemType != null
                        && !itemType.IsValueType && itemType != typeof(string)
                        && !resolver.IsObjectReference(itemType))
                    {
                        foreach (PropertyInfo property in MostDerivedProperties(itemType))
                        {
                            PropertyValueKind? kind = PropertyValueConverter.KindOf(property.PropertyType, resolver.Point);
                            // Only properties both readable and writable are kept, since only
                            // those could be written back; types the converter has no kind for are
                            // skipped.
                            if (kind == null || property.GetGetMethod() == null
                                || property.GetSetMethod() == null)
                                continue;
                            try
                            {
                                recorded.Add(new ItemValue(property, kind.Value,
                                    PropertyValueConverter.Snapshot(property.GetValue(item), kind.Value, resolver.Point)));
                            }
                            catch { /* unreadable element property is skipped */ }
                        }
                    }
                    // Items that contributed nothing still get an empty entry, keeping item
                    // indexes aligned with positions in the list.
                    anyProvisioned |= recorded.Count > 0;
                    items.Add(recorded);
                }

                // A list none of whose items yielded a value has nothing to record.
                if (anyProvisioned)
                    records[rootProperty.Name] = new ListRecord(rootProperty.Name, items);
            }

            return records;
        }

        /// <summary>One public instance, non-indexed property per name. Where a derived class hides a
        /// member with the <c>new</c> modifier, the declaration from the most derived type is taken,
        /// since that is the one the object answers for. Depth is measured down the hierarchy;
        /// ties keep declaration order.</summary>
        internal static IEnumerable<PropertyInfo> MostDerivedProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name, StringComparer.Ordinal)
                .Select(g => g.OrderByDescending(p => InheritanceDepth(p.DeclaringType)).First());

        private static int InheritanceDepth(Type type)
        {
            int depth = 0;
            for (Type t = type; t != null; t = t.BaseType)
                depth++;
            return depth;
        }

        /// <summary>
        /// One list property of the root with its items: for each item, its recorded
        /// <see cref="ItemValue"/>s (empty when nothing was recorded for that item).
        /// </summary>
        public sealed record ListRecord(string Name, IReadOnlyList<IReadOnlyList<ItemValue>> Items);

        /// <summary>One recorded property of one list item, with its kind and snapshot value.</summary>
        public sealed record ItemValue(PropertyInfo Property, PropertyValueKind Kind, object Value);
    }
}
