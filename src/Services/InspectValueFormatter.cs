using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Walks an arbitrary Tekla model object and returns a plain, JSON-serializable tree.
    /// </summary>
    public sealed class InspectValueFormatter
    {
        /// <summary>Default maximum number of nodes the tree may contain.</summary>
        public const int NodeCap = 3000;

        private const string PointName = "Tekla.Structures.Geometry3d.Point";
        private const string VectorName = "Tekla.Structures.Geometry3d.Vector";
        private const string IdentifierName = "Tekla.Structures.Identifier";
        private const string ModelObjectName = "Tekla.Structures.Model.ModelObject";

        private readonly int _depth;
        private readonly int _maxItems;
        private readonly int _nodeCap;
        private readonly Func<bool> _timeUp;
        private readonly HashSet<object> _path = new HashSet<object>(ReferenceComparer.Instance);

        private int _nodes;
        private int _objectStart;
        private static readonly ConcurrentDictionary<Type, MemberEntry[]> MemberCache =
            new ConcurrentDictionary<Type, MemberEntry[]>();

        public InspectValueFormatter(int depth, int maxItems, Func<bool> timeUp = null, int nodeCap = NodeCap)
        {
            _depth = depth;
            _maxItems = maxItems;
            _timeUp = timeUp;
            _nodeCap = nodeCap;
        }

        /// <summary>True when some part of the tree was not read (depth, node or item limit, or the
        /// tool's time budget).</summary>
        public bool Truncated { get; private set; }

        /// <summary>Nodes written so far.</summary>
        public int NodeCount { get { return _nodes; } }

        private static readonly SkipRule RemoteCall = new SkipRule(
            "remote call to Tekla; not read. Read it with obdedor_get_object_properties or a report property.");

        private static readonly SkipRule SelectsOther = new SkipRule(
            "selects another model object (remote calls); not read. Inspect that object by its own GUID or id.");

        private static readonly SkipRule ModificationTimeRule = new SkipRule(
            "one remote call per object; not read unless you name it in paths", OnRequest: true);

        private static readonly SkipRule UnlistedReference = new SkipRule(
            "references another model object; not read (the getter is not a known plain field read)",
            Reference: true);

        private static readonly Dictionary<(string Declaring, string Name), SkipRule> SkipList =
            new Dictionary<(string, string), SkipRule>
            {
                [("Tekla.Structures.Model.ModelObject", "ModificationTime")] = ModificationTimeRule,
                [("Tekla.Structures.Model.ModelObject", "IsUpToDate")] = ModificationTimeRule,
                [("Tekla.Structures.Model.SurfaceObject", "Father")] = SelectsOther,
                [("Tekla.Structures.ModelInternal.BuildingSpaces.Space", "Parent")] = SelectsOther,
                [("Tekla.Structures.ModelInternal.BuildingHierarchy.Storey", "Parent")] = SelectsOther,
                [("Tekla.Structures.Model.Load", "Group")] = SelectsOther,
                [("Tekla.Structures.Model.ClashCheckData", "Object1")] = SelectsOther,
                [("Tekla.Structures.Model.ClashCheckData", "Object2")] = SelectsOther,
                [("Tekla.Structures.Model.SpiralBeam", "EndPoint")] = RemoteCall,
                [("Tekla.Structures.Model.Solid", "MinimumPoint")] = new SkipRule(
                    "remote call (builds the solid); not read. Use obdedor_get_part_geometry box=true."),
                [("Tekla.Structures.Model.Solid", "MaximumPoint")] = new SkipRule(
                    "remote call (builds the solid); not read. Use obdedor_get_part_geometry box=true."),
                [("Tekla.Structures.Model.RebarMesh", "StartPoint")] = new SkipRule(
                    "derived from the polygon and may throw; not read. Read Polygon instead."),
                [("Tekla.Structures.Model.RebarMesh", "EndPoint")] = new SkipRule(
                    "derived from the polygon and may throw; not read. Read Polygon instead."),
            };

        /// <summary>
        /// Getters that return another model object but are known plain field reads; they are
        /// read instead of being skipped as unlisted references.
        /// </summary>
        private static readonly HashSet<(string Declaring, string Name)> ReferenceFieldReaders =
            new HashSet<(string, string)>
            {
                ("Tekla.Structures.Model.BaseWeld", "MainObject"),
                ("Tekla.Structures.Model.BaseWeld", "SecondaryObject"),
                ("Tekla.Structures.Model.BoltGroup", "PartToBoltTo"),
                ("Tekla.Structures.Model.BoltGroup", "PartToBeBolted"),
                ("Tekla.Structures.Model.Boolean", "Father"),
                ("Tekla.Structures.Model.BooleanPart", "OperativePart"),
                ("Tekla.Structures.Model.Reinforcement", "Father"),
                ("Tekla.Structures.Model.SurfaceTreatment", "Father"),
                ("Tekla.Structures.Model.GridSurface", "Parent"),
                ("Tekla.Structures.Model.HierarchicDefinition", "Father"),
                ("Tekla.Structures.Model.HierarchicObject", "Definition"),
                ("Tekla.Structures.Model.HierarchicObject", "Father"),
                ("Tekla.Structures.Model.ChangeData", "Object"),
                ("Tekla.Structures.Model.Task", "Scenario"),
                ("Tekla.Structures.Model.TaskDependency", "Primary"),
                ("Tekla.Structures.Model.TaskDependency", "Secondary"),
                ("Tekla.Structures.Model.BaseRebarModifier", "Father"),
                ("Tekla.Structures.Model.RebarLegSurfaceObject", "RebarSet"),
                ("Tekla.Structures.Model.RebarPropertyModifier", "FatherPart"),
                ("Tekla.Structures.Model.RebarSet", "FatherPart"),
                ("Tekla.Structures.Model.RebarSetAddition", "Father"),
                ("Tekla.Structures.Model.RebarSplice", "RebarGroup1"),
                ("Tekla.Structures.Model.RebarSplice", "RebarGroup2"),
            };

        private static readonly Dictionary<Type, string> Keywords = new Dictionary<Type, string>
        {
            [typeof(bool)] = "bool",
            [typeof(byte)] = "byte",
            [typeof(sbyte)] = "sbyte",
            [typeof(short)] = "short",
            [typeof(ushort)] = "ushort",
            [typeof(int)] = "int",
            [typeof(uint)] = "uint",
            [typeof(long)] = "long",
            [typeof(ulong)] = "ulong",
            [typeof(float)] = "float",
            [typeof(double)] = "double",
            [typeof(decimal)] = "decimal",
            [typeof(char)] = "char",
            [typeof(object)] = "object",
        };

        /// <summary>
        /// A member that the walker will not read, and why. <see cref="OnRequest"/> means it is
        /// still read when a path names the member (an explicit request is an instruction);
        /// otherwise its node carries the reason instead of a value.
        /// </summary>
        /// <remarks>
        /// <paramref name="Reason"/> is the text a tree node carries in its <c>skipped</c> field.
        /// </remarks>
        private sealed record SkipRule(string Reason, bool OnRequest = false, bool Reference = false);

        /// <summary>The declaring type's distance from the root of its hierarchy, counting itself.</summary>
        internal static int InheritanceDepth(Type declaring)
        {
            int depth = 0;
            for (Type type = declaring; type != null; type = type.BaseType)
            {
                depth++;
            }
            return depth;
        }

        /// <remarks>
        /// <paramref name="Type"/> is the declared type of the property or field, which decides
        /// which reader it takes and what the node is called.
        /// </remarks>
        private sealed record MemberEntry(string Name, Type Type, bool Settable, Func<object, object> Get,
                                          SkipRule Skip = null);

        /// <summary>
        /// Identity comparison, so the visiting path holds object references only.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// True once the node cap has been reached.
        /// </summary>
        public bool BudgetSpent { get { return _nodes >= _nodeCap; } }

        /// <summary>Nodes written since the last <see cref="StartObject"/> (or construction).</summary>
        public int ObjectNodeCount { get { return _nodes - _objectStart; } }

        /// <summary>
        /// Starts counting a new object's nodes and clears the truncation flag.
        /// </summary>
        public void StartObject()
        {
            // Counting restarts per object but the total node count is not reset, so the cap is
            // shared by every object inspected by this instance.
            _objectStart = _nodes;
            Truncated = false;
        }

        /// <summary>The node for a skipped member, or null when it is read.</summary>
        private static Dictionary<string, object> SkipNode(MemberEntry member, bool named)
        {
            SkipRule rule = member.Skip;
            // An on-request rule gives way only when a path names the member; the same member
            // found while walking still carries its reason.
            if (rule == null || (rule.OnRequest && named))
            {
                return null;
            }
            Dictionary<string, object> node = new Dictionary<string, object>();
            if (rule.Reference)
            {
                // "reference" and "type" travel in the node itself so a path that stops at a
                // reference tells the reader what it stopped at.
                node["reference"] = true;
                node["type"] = TypeName(member.Type);
            }
            node["skipped"] = rule.Reason;
            return node;
        }

        /// <summary>One member's node, or <c>{skipped}</c> when it is on the skip list.</summary>
        private object FormatMember(MemberEntry member, object target, int level, bool named = false)
        {
            return SkipNode(member, named) ?? FormatValue(ReadMember(member, target), level);
        }

        private static MemberEntry[] MembersOf(Type type)
        {
            // Member lists are cached per runtime type and shared across instances and threads;
            // the skip classification is fixed at build time, so edits to SkipList or
            // ReferenceFieldReaders take effect only for types not yet cached.
            return MemberCache.GetOrAdd(type, BuildMembers);
        }

        private static MemberEntry[] BuildMembers(Type type)
        {
            Dictionary<string, MemberEntry> byName = new Dictionary<string, MemberEntry>(StringComparer.Ordinal);
            Dictionary<string, int> nestingOf = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Object-level members add nothing the Tekla classes do not already have.
                if (property.DeclaringType == typeof(object))
                {
                    continue;
                }
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || property.GetGetMethod() == null)
                {
                    continue;
                }

                // Counting the declaring type itself, a base type always scores lower than a type
                // derived from it, so a redeclared or hiding property keeps the derived
                // declaration. Example: if A declares Name and B : A hides it, A scores 2 and B
                // scores 3, so B's entry wins whichever order reflection lists them in.
                int nesting = InheritanceDepth(property.DeclaringType);
                // Keep the most derived declaration.
                if (nestingOf.TryGetValue(property.Name, out int existing) && existing >= nesting)
                {
                    continue;
                }

                PropertyInfo captured = property;
                nestingOf[property.Name] = nesting;
                byName[property.Name] = new MemberEntry(
                    property.Name,
                    property.PropertyType,
                    property.GetSetMethod() != null,
                    (object o) => captured.GetValue(o),
                    Classify(property));
            }

            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // A field whose name a property already took is dropped, so each name appears
                // once; fields are never marked settable and never get a skip rule.
                if (field.DeclaringType == typeof(object) || byName.ContainsKey(field.Name))
                {
                    continue;
                }
                FieldInfo captured = field;
                byName[field.Name] = new MemberEntry(
                    field.Name, field.FieldType, false, (object o) => captured.GetValue(o));
            }

            // Case-insensitive order first so "id" and "ID" sit together, then ordinal as a
            // tie-break so the order is fully fixed from one run to the next.
            return byName.Values.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                               .ThenBy(m => m.Name, StringComparer.Ordinal)
                               .ToArray();
        }

        /// <summary>The skip rule that applies to a declared member by name, if any. A skipped
        /// member is not invoked: named, it reports why; discovered, it ends its path with that
        /// reason.</summary>
        private static SkipRule Classify(PropertyInfo property)
        {
            (string Declaring, string Name) key = (property.DeclaringType?.FullName ?? string.Empty, property.Name);
            if (SkipList.TryGetValue(key, out SkipRule rule))
            {
                return rule;
            }
            // GetBaseDefinition finds the declaration an override came from, so a skip rule keyed
            // on the base class still applies when a subclass overrides the getter. A failure here
            // just means no base match is tried.
            string baseDeclaring = null;
            try
            {
                baseDeclaring = property.GetGetMethod()?.GetBaseDefinition().DeclaringType?.FullName;
            }
            catch (Exception) { }
            if (baseDeclaring != null && SkipList.TryGetValue((baseDeclaring, property.Name), out rule))
            {
                return rule;
            }
            // A getter returning another model object that is not a known plain field read
            // may search or create something, so it is not invoked.
            if (IsA(property.PropertyType, ModelObjectName) &&
                !ReferenceFieldReaders.Contains(key))
            {
                return UnlistedReference;
            }
            return null;
        }

        /// <summary>The nodes of an object's public properties and fields.</summary>
        public List<Dictionary<string, object>> DescribeProperties(object target, int level)
        {
            // Value types are not added to the path: each boxing makes a new object, so identity
            // would never match and a cycle through a struct cannot be caught this way.
            bool pushed = !target.GetType().IsValueType && _path.Add(target);
            try
            {
                return DescribePropertiesCore(target, level);
            }
            finally
            {
                if (pushed)
                {
                    _path.Remove(target);
                }
            }
        }

        private List<Dictionary<string, object>> DescribePropertiesCore(object target, int level)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            foreach (MemberEntry member in MembersOf(target.GetType()))
            {
                if (!CountNode())
                {
                    result.Add(new Dictionary<string, object> { ["truncated"] = true });
                    break;
                }

                Dictionary<string, object> entry = new Dictionary<string, object>
                {
                    ["name"] = member.Name,
                    ["type"] = TypeName(member.Type),
                };
                if (member.Settable)
                {
                    entry["settable"] = true;
                }
                try
                {
                    entry["value"] = FormatMember(member, target, level);
                }
                catch (Exception ex)
                {
                    entry["error"] = ErrorText(ex);
                }
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// The value at a dot-separated member path below the root. Nothing is read before it
        /// is asked for, so a path costs only what it names, not the whole inspection. A path
        /// does not go through another model object or into a collection.
        /// </summary>
        /// <remarks>
        /// Returns <c>path</c>, <c>type</c>, the <c>value</c>, <c>settable</c> when the member
        /// has a setter, and <c>error</c> when the path cannot be read (the reason says where).
        /// </remarks>
        public Dictionary<string, object> DescribePath(object root, string path)
        {
            Dictionary<string, object> result = new Dictionary<string, object> { ["path"] = path };
            try
            {
                // An empty path splits into one empty segment, which fails as an unknown member
                // rather than returning the root.
                string[] segments = path.Split('.');
                object target = root;
                MemberEntry member = null;
                for (int i = 0; i < segments.Length; i++)
                {
                    if (target == null)
                    {
                        result["error"] = "'" + string.Join(".", segments.Take(i)) + "' is null, so '" +
                                          segments[i] + "' cannot be read.";
                        return result;
                    }
                    Type current = target.GetType();

                    // Continuing past a node that holds another object or a collection
                    // would invoke the referenced object's getters or walk the container;
                    // the path names what it reached and a follow-up request does the read.
                    if (i > 0)
                    {
                        string reached = string.Join(".", segments.Take(i));
                        if (IsA(current, ModelObjectName))
                        {
                            result["error"] = "'" + reached + "' is a reference to another model object (" +
                                              current.Name + "); a path does not follow it. Inspect that " +
                                              "object by its own GUID or id.";
                            return result;
                        }
                        // A string is enumerable but is a value here, so it falls through to the
                        // member lookup.
                        if (target is IEnumerable && !(target is string))
                        {
                            result["error"] = "'" + reached + "' is a collection (" + TypeName(current) +
                                              "); a path cannot go into a collection. Request '" + reached +
                                              "' itself to see its items.";
                            return result;
                        }
                    }

                    member = FindMember(current, segments[i], out string problem);
                    if (member == null)
                    {
                        result["error"] = problem;
                        return result;
                    }

                    // A path that ends at a skipped member reports why it was skipped in place
                    // of a value, with one node charged; a path that continues through one
                    // stops at this node and reports why the rest could not be read.
                    Dictionary<string, object> skip = SkipNode(member, true);
                    if (skip != null)
                    {
                        string reachedNow = string.Join(".", segments.Take(i + 1));
                        // A skip ending the path charges one node and returns the reason; a skip
                        // in the middle ends the path with an error.
                        if (i < segments.Length - 1)
                        {
                            result["error"] = "'" + reachedNow + "' is not read, so a path cannot go through it: " +
                                              member.Skip.Reason;
                            return result;
                        }
                        result["type"] = TypeName(member.Type);
                        if (member.Settable)
                        {
                            result["settable"] = true;
                        }
                        // A skipped leaf still charges one node, matching what a read leaf would
                        // cost.
                        CountNode();
                        result["value"] = skip;
                        return result;
                    }

                    try
                    {
                        target = ReadMember(member, target);
                    }
                    catch (Exception ex)
                    {
                        result["type"] = TypeName(member.Type);
                        result["error"] = string.Join(".", segments.Take(i + 1)) + ": " + ErrorText(ex);
                        return result;
                    }
                }

                result["type"] = TypeName(member.Type);
                if (member.Settable)
                {
                    result["settable"] = true;
                }
                // One node for the path itself: its children cost their own budget.
                CountNode();
                // The value starts at level 1, one below the root, so its depth allowance matches
                // a member of the inspected object.
                result["value"] = FormatValue(target, 1);
                // A null result is marked so the answer does not read as an unread value.
                if (target == null)
                {
                    // An on-request member was invoked only because it was named, so the note
                    // quotes the first clause of its reason to say which call returned null.
                    result["note"] = member.Skip is { OnRequest: true }
                        ? "The getter was invoked for this path (" + member.Skip.Reason.Split(';')[0] +
                          ") and Tekla returned null: no value is stored for this object."
                        : "The getter was invoked and returned null.";
                }
            }
            catch (Exception ex)
            {
                result["error"] = ErrorText(ex);
            }
            return result;
        }

        /// <summary>
        /// The member a path segment names, compared exactly first and then — only when exactly
        /// one property or field matches case-insensitively — ignoring case, so a tool call does
        /// not have to reproduce Tekla's exact capitalisation. Several case-insensitive
        /// candidates stay an error.
        /// </summary>
        private static MemberEntry FindMember(Type type, string name, out string problem)
        {
            // Empty is the "no problem" value; a found member always leaves it that way.
            problem = string.Empty;
            MemberEntry[] members = MembersOf(type);
            MemberEntry exact = members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal));
            if (exact != null)
            {
                return exact;
            }
            List<MemberEntry> insensitive = members.Where(m => string.Equals(m.Name, name,
                StringComparison.OrdinalIgnoreCase)).ToList();
            // Two or more names differing only in case match nothing and fall through to the
            // error, since picking one would be a guess.
            if (insensitive.Count == 1)
            {
                return insensitive[0];
            }
            // On failure, list up to 40 of the names that do exist.
            List<string> names = members.Select(m => m.Name).Take(40).ToList();
            problem = TypeName(type) + " has no public property '" + name + "'" +
                      (names.Count > 0 ? "; its properties are: " + string.Join(", ", names) +
                       (members.Length > 40 ? ", ..." : string.Empty) + "." : ".");
            return null;
        }

        public object FormatValue(object value, int level)
        {
            if (value == null)
            {
                return null;
            }
            // The time check runs before anything else, even before null-free scalars, so once the
            // budget is over every later value, however cheap, comes back as a truncated marker.
            if (_timeUp != null && _timeUp())
            {
                Truncated = true;
                return new Dictionary<string, object> { ["truncated"] = true, ["reason"] = "time budget" };
            }

            Type type = value.GetType();

            // Scalars first: they are the bulk of the tree and must not pay for reflection checks.
            switch (value)
            {
                case string stringValue:
                    return stringValue;
                case bool boolValue:
                    return boolValue;
                case char charValue:
                    return charValue.ToString();
                case sbyte:
                case byte:
                case short:
                case ushort:
                case int:
                case uint:
                case long:
                    // All signed and small unsigned integers widen to long without loss; uint's
                    // maximum 4294967295 fits well inside long.
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case ulong ulongValue:
                    // A ulong above long.MaxValue (9223372036854775807) would go negative as a
                    // long, so it is sent as a decimal string instead.
                    return ulongValue <= long.MaxValue
                        ? (object)(long)ulongValue
                        : ulongValue.ToString(CultureInfo.InvariantCulture);
                case float floatValue:
                    // Round-tripping through the "R" string keeps the float's shortest decimal
                    // form: 0.1f widened directly gives 0.100000001490116, via "R" it gives 0.1.
                    return Number(double.Parse(floatValue.ToString("R", CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture));
                case double doubleValue:
                    return Number(doubleValue);
                case decimal decimalValue:
                    // Converting decimal to double can lose digits past about 15 to 17 significant
                    // figures; the result is never NaN or infinite.
                    return Number((double)decimalValue);
                case DateTime dateTimeValue:
                    return dateTimeValue.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset offsetValue:
                    return offsetValue.ToString("o", CultureInfo.InvariantCulture);
                case TimeSpan spanValue:
                    return spanValue.ToString("c", CultureInfo.InvariantCulture);
                case Guid guidValue:
                    return guidValue.ToString("D");
            }

            if (type.IsEnum)
            {
                return EnumNode(value, type);
            }
            // These checks come before the node count and the path, so skipped plumbing,
            // identifiers and model references cost no node and are never treated as cycles.
            if (IsNeverWalked(type))
            {
                // Runtime plumbing (types, members, delegates, assemblies, streams, pointers)
                // is not walked.
                return new Dictionary<string, object> { ["type"] = type.Name, ["skipped"] = true };
            }
            // An identifier is reported by its id and GUID rather than walked field by field.
            if (IsA(type, IdentifierName))
            {
                return IdentifierNode(value);
            }
            // A reference to another model object is an identity line, not something to descend
            // into: the object's own members are reached by inspecting it on its own.
            if (IsA(type, ModelObjectName))
            {
                return ModelReferenceNode(value, type);
            }

            if (!CountNode())
            {
                return new Dictionary<string, object> { ["truncated"] = true };
            }

            // Only reference types join the visiting path; a boxed struct is a fresh object on
            // every read, so it could never be seen twice by identity.
            bool pushed = !type.IsValueType;
            // The value is already on the path from the root to here, so walking it again would
            // recurse forever; a cycle marker ends that branch instead.
            if (pushed && !_path.Add(value))
            {
                return new Dictionary<string, object> { ["type"] = type.Name, ["cycle"] = true };
            }
            // The finally block removes the value again, so the set holds only the current path:
            // the same object reached by two separate branches is walked both times, not reported
            // as a cycle.
            try
            {
                // A point is tested before collections and before the depth limit, so its
                // coordinates are always shown even at the deepest level.
                if (IsA(type, PointName))
                {
                    return PointNode(value, type, level);
                }
                if (value is IDictionary dictionary)
                {
                    return DictionaryNode(dictionary, type, level);
                }
                if (value is IEnumerator)
                {
                    return new Dictionary<string, object>
                    {
                        ["type"] = type.Name,
                        ["skipped"] = true,
                        ["reason"] = "an enumerator is not read",
                    };
                }
                if (value is IEnumerable enumerable)
                {
                    return CollectionNode(enumerable, type, level);
                }
                // Collections above are not stopped by depth; only objects whose properties would
                // be listed are cut off here.
                if (level >= _depth)
                {
                    return new Dictionary<string, object> { ["type"] = type.Name, ["truncated"] = true };
                }
                return new Dictionary<string, object>
                {
                    ["type"] = type.Name,
                    ["properties"] = DescribeProperties(value, level + 1),
                };
            }
            finally
            {
                if (pushed)
                {
                    _path.Remove(value);
                }
            }
        }

        /// <summary>
        /// Counts one node against the cap. Once the cap is hit <see cref="Truncated"/> is set
        /// and no further node is built.
        /// </summary>
        private bool CountNode()
        {
            // The counter rises even past the cap, so NodeCount can exceed the cap by the number
            // of refused requests.
            if (++_nodes <= _nodeCap)
            {
                return true;
            }
            // Truncated stays set until StartObject clears it, even if later calls find room.
            Truncated = true;
            return false;
        }

        // One place for the NaN/Infinity convention: strict JSON cannot
        // carry the unquoted token System.Text.Json would emit, so the string is the sentinel.
        private static object Number(double d)
        {
            if (double.IsNaN(d))
            {
                return "NaN";
            }
            if (double.IsPositiveInfinity(d))
            {
                return "Infinity";
            }
            if (double.IsNegativeInfinity(d))
            {
                return "-Infinity";
            }
            return d;
        }

        private static object EnumNode(object value, Type type)
        {
            object numeric;
            try
            {
                // Enums backed by ulong with values above long.MaxValue overflow here and fall
                // back to a decimal string, the same convention used for plain ulong.
                numeric = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                numeric = Convert.ToUInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            return new Dictionary<string, object>
            {
                ["enumType"] = type.Name,
                ["name"] = value.ToString(),
                ["value"] = numeric,
            };
        }

        private static bool IsNeverWalked(Type type)
        {
            return typeof(Type).IsAssignableFrom(type) ||
                   typeof(MemberInfo).IsAssignableFrom(type) ||
                   typeof(Delegate).IsAssignableFrom(type) ||
                   typeof(System.Reflection.Assembly).IsAssignableFrom(type) ||
                   typeof(System.Reflection.Module).IsAssignableFrom(type) ||
                   typeof(System.IO.Stream).IsAssignableFrom(type) ||
                   type == typeof(IntPtr) || type == typeof(UIntPtr);
        }

        /// <summary>
        /// An identifier's node: its numeric "id" and its "guid".
        /// </summary>
        private static Dictionary<string, object> IdentifierNode(object identifier)
        {
            Type type = identifier.GetType();
            Dictionary<string, object> node = new Dictionary<string, object>();
            try
            {
                // A missing ID property yields null, which Convert turns into 0 rather than an
                // error.
                node["id"] = Convert.ToInt64(type.GetProperty("ID")?.GetValue(identifier), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                node["idError"] = ErrorText(ex);
            }
            try
            {
                // A missing GUID property or one of another type gives a null guid, not an error.
                node["guid"] = type.GetProperty("GUID")?.GetValue(identifier) is Guid identifierGuid
                    ? identifierGuid.ToString("D")
                    : null;
            }
            catch (Exception ex)
            {
                node["guidError"] = ErrorText(ex);
            }
            return node;
        }
        private static Dictionary<string, object> ModelReferenceNode(object modelObject, Type type)
        {
            Dictionary<string, object> node = new Dictionary<string, object>
            {
                ["type"] = type.Name,
                ["reference"] = true,
            };
            try
            {
                // Only the identifier is read from a referenced model object; its other getters
                // are never called from here.
                object identifier = type.GetProperty("Identifier")?.GetValue(modelObject);
                if (identifier != null)
                {
                    foreach (KeyValuePair<string, object> entry in IdentifierNode(identifier))
                    {
                        node[entry.Key] = entry.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                node["error"] = ErrorText(ex);
            }
            return node;
        }

        private Dictionary<string, object> PointNode(object point, Type type, int level)
        {
            Dictionary<string, object> node = new Dictionary<string, object>();
            foreach (string axis in new[] { "X", "Y", "Z" })
            {
                MemberEntry axisMember = MembersOf(type).FirstOrDefault(m => m.Name == axis);
                try
                {
                    node[axis.ToLowerInvariant()] = axisMember == null ? null : FormatValue(ReadMember(axisMember, point), level);
                }
                catch (Exception ex)
                {
                    node[axis.ToLowerInvariant()] = null;
                    node[axis.ToLowerInvariant() + "Error"] = ErrorText(ex);
                }
            }

            // Exactly Point or Vector shows only x, y and z; a subclass also lists its own extra
            // members, under the depth limit like any object.
            MemberEntry[] extra = type.FullName == PointName || type.FullName == VectorName
                ? Array.Empty<MemberEntry>()
                : MembersOf(type).Where(m => m.Name != "X" && m.Name != "Y" && m.Name != "Z").ToArray();
            if (extra.Length > 0)
            {
                node["type"] = type.Name;
                if (level < _depth)
                {
                    List<Dictionary<string, object>> members = new List<Dictionary<string, object>>();
                    foreach (MemberEntry member in extra)
                    {
                        // Unlike property lists, no truncated entry is added when the cap stops
                        // this loop; only the formatter-wide Truncated flag records it.
                        if (!CountNode())
                        {
                            break;
                        }
                        Dictionary<string, object> entry = new Dictionary<string, object>
                        {
                            ["name"] = member.Name,
                            ["type"] = TypeName(member.Type),
                        };
                        if (member.Settable)
                        {
                            entry["settable"] = true;
                        }
                        try
                        {
                            entry["value"] = FormatMember(member, point, level);
                        }
                        catch (Exception ex)
                        {
                            entry["error"] = ErrorText(ex);
                        }
                        members.Add(entry);
                    }
                    node["properties"] = members;
                }
                else
                {
                    node["truncated"] = true;
                }
            }
            return node;
        }

        private Dictionary<string, object> CollectionNode(IEnumerable enumerable, Type type, int level)
        {
            // Only an ICollection knows its size up front; for a plain sequence the count is how
            // many items were read, which is a lower bound once reading stopped early.
            int? count = (enumerable as ICollection)?.Count;
            List<object> items = new List<object>();
            bool more = false;
            string error = null;
            try
            {
                foreach (object element in enumerable)
                {
                    // The item limit is checked before the node count, so stopping at the limit
                    // charges no node for the first item left out.
                    if (items.Count >= _maxItems)
                    {
                        more = true;
                        break;
                    }
                    // Each item costs one node here, and an object item costs one more inside
                    // FormatValue.
                    if (!CountNode())
                    {
                        more = true;
                        break;
                    }
                    items.Add(FormatValue(element, level));
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure keeps the items read so far and reports the error beside
                // them.
                error = ErrorText(ex);
            }

            Dictionary<string, object> node = new Dictionary<string, object>
            {
                ["type"] = TypeName(type),
                ["count"] = count ?? items.Count,
            };
            if (!count.HasValue && more)
            {
                node["countIsLowerBound"] = true;
            }
            node["items"] = items;
            if (more)
            {
                node["truncated"] = true;
            }
            if (error != null)
            {
                node["error"] = error;
            }
            return node;
        }

        /// <summary>
        /// A non-generic <see cref="IDictionary"/> enumerates as DictionaryEntry, which has no
        /// Key/Value properties, so it is read through its dictionary enumerator instead.
        /// </summary>
        private Dictionary<string, object> DictionaryNode(IDictionary dictionary, Type type, int level)
        {
            List<object> items = new List<object>();
            bool more = false;
            string error = null;
            try
            {
                IDictionaryEnumerator entries = dictionary.GetEnumerator();
                while (entries.MoveNext())
                {
                    if (items.Count >= _maxItems)
                    {
                        more = true;
                        break;
                    }
                    if (!CountNode())
                    {
                        more = true;
                        break;
                    }
                    items.Add(new Dictionary<string, object>
                    {
                        ["key"] = FormatValue(entries.Key, level),
                        ["value"] = FormatValue(entries.Value, level),
                    });
                }
            }
            catch (Exception ex)
            {
                error = ErrorText(ex);
            }

            Dictionary<string, object> node = new Dictionary<string, object>
            {
                ["type"] = TypeName(type),
                ["count"] = dictionary.Count,
                ["items"] = items,
            };
            if (more)
            {
                node["truncated"] = true;
            }
            if (error != null)
            {
                node["error"] = error;
            }
            return node;
        }

        public static bool IsA(Type type, string fullName)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                if (current.FullName == fullName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The names of a type and its base types, stopping after
        /// <c>Tekla.Structures.Model.ModelObject</c> or before <see cref="object"/>.
        /// </summary>
        public static List<string> TypeChain(Type type)
        {
            List<string> chain = new List<string>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                // The chain stops after ModelObject, so Tekla's own bases above it and
                // System.Object are left out.
                chain.Add(current.Name);
                if (current.FullName == ModelObjectName)
                {
                    break;
                }
            }
            return chain;
        }

        private static object ReadMember(MemberEntry member, object target)
        {
            try
            {
                return member.Get(target);
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Rethrowing the inner exception lets callers report the getter's own error rather
                // than the reflection wrapper; the original stack trace is not kept.
                throw tie.InnerException;
            }
        }

        private static string ErrorText(Exception ex)
        {
            // Unwraps one level so the text names the getter's real exception type.
            Exception inner = ex is TargetInvocationException tie && ex.InnerException != null ? tie.InnerException : ex;
            return inner.GetType().Name + ": " + inner.Message;
        }

        public static string TypeName(Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                // Nullable is checked before arrays, so int?[] becomes "int?[]".
                return TypeName(underlying) + "?";
            }
            if (type.IsArray)
            {
                return TypeName(type.GetElementType()) + "[]";
            }
            if (type == typeof(string))
            {
                return "string";
            }
            // The keyword table is checked after arrays and nullables, so only the plain types use
            // a C# keyword.
            if (Keywords.TryGetValue(type, out string keyword))
            {
                return keyword;
            }
            if (type.IsGenericType)
            {
                string name = type.Name;
                // Generic names carry a backtick and arity, as in List`1; the suffix is cut and
                // the arguments are named in angle brackets, giving List<int>.
                int tick = name.IndexOf('`');
                if (tick > 0)
                {
                    name = name.Substring(0, tick);
                }
                return name + "<" + string.Join(", ", type.GetGenericArguments().Select(TypeName)) + ">";
            }
            return type.Name;
        }
    }
}
