using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A dotted property path, validated. <c>Position.Depth</c> and <c>EndPoint.x</c> are paths;
    /// each segment is a property name without dots or brackets. Parsing and validation live in
    /// <see cref="PropertyPathSyntax"/>.
    /// </summary>
    /// <param name="Text">The path exactly as the caller wants to see it (for example <c>Position.Depth</c>).</param>
    /// <param name="Segments">The property names, in order, none with dots or brackets.</param>
    public sealed record PropertyPath(string Text, IReadOnlyList<string> Segments)
    {
        public override string ToString() => Text;
    }

    public static class PropertyPathSyntax
    {
        /// <summary>The most segments a path may have (so at most this many nested properties).</summary>
        public const int MaxSegments = 4;

        /// <summary>The longest path accepted, in characters.</summary>
        public const int MaxLength = 200;

        /// <summary>
        /// Validates a dotted path: a path is property names and dots, nothing else. Indexers
        /// (<c>[n]</c>), method calls (<c>Name(...)</c>), and leading, trailing or doubled dots
        /// are refused.
        /// </summary>
        /// <exception cref="ModelEditValidationException">The path is not a usable property path.</exception>
        public static PropertyPath Parse(string text, string name)
        {
            // Null is treated like an empty path and gets the same message.
            var trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
                throw new ModelEditValidationException(name + ": a property path must not be empty, e.g. \"Position.Depth\".");
            if (trimmed.Length > MaxLength)
                throw new ModelEditValidationException(string.Format(
                    "{0}: the path is {1} characters; at most {2}.", name, trimmed.Length, MaxLength));
            // Brackets and parentheses are refused before splitting so that their message names
            // the feature, not a bad segment.
            if (trimmed.IndexOf('[') >= 0 || trimmed.IndexOf(']') >= 0)
                throw new ModelEditValidationException(name + " '" + trimmed + "': indexers ([n]) are not supported. "
                    + "This tool writes single values; lists such as contour points (obdedor_modify_part_handles) and bolt positions (obdedor_modify_bolt_groups) have their own tools.");
            if (trimmed.IndexOf('(') >= 0 || trimmed.IndexOf(')') >= 0)
                throw new ModelEditValidationException(name + " '" + trimmed + "': method calls are not supported; give a path of PROPERTIES, e.g. \"Position.Depth\".");
            var segments = trimmed.Split('.');
            // Checked before the segment loop, so "a.b.c.d.e" is refused for its length even if a
            // segment is also bad.
            if (segments.Length > MaxSegments)
                throw new ModelEditValidationException(string.Format(
                    "{0} '{1}': {2} segments; at most {3}.", name, trimmed, segments.Length, MaxSegments));
            foreach (var segment in segments)
            {
                // Split keeps empty pieces, so ".a", "a." and "a..b" each produce an empty segment
                // here.
                if (segment.Length == 0)
                    throw new ModelEditValidationException(name + " '" + trimmed + "': empty segment (a leading, trailing or doubled dot). "
                        + "Separate property names with single dots, e.g. \"Position.Depth\".");
                if (!Identifier.IsMatch(segment))
                    throw new ModelEditValidationException(name + " '" + trimmed + "': '" + segment + "' is not a property name (letters, digits and underscores, not starting with a digit).");
            }

            // An identity or a list is refused before reflection can reach it.
            var denied = PropertyPathSyntax.DenyReason(segments);
            if (denied != null)
                throw new ModelEditValidationException(name + " '" + trimmed + "': " + denied);

            // Text is rebuilt from the trimmed segments; the caller's original spacing is not
            // kept.
            return new PropertyPath(string.Join(".", segments), segments);
        }

        /// <summary>A clear reason this path may name no property, or null.</summary>
        /// <remarks>
        /// The refusal names the dedicated tool so the caller is not left at a dead end, and the
        /// check runs before reflection can reach the property.
        /// </remarks>
        public static string DenyReason(IReadOnlyList<string> segments)
        {
            // The first denied segment decides the reason.
            foreach (var segment in segments)
                switch (segment.ToLowerInvariant())
                {
                    case "identifier":
                        return "'Identifier' is the object's identity (ID and GUID); it is never written.";
                    case "contour":
                    case "polygon":
                    case "contourpoints":
                        return "'" + segment + "' is a list of points. Change a plate's or polybeam's points and edges with obdedor_modify_part_handles "
                            + "(a polygon weld's points: recreate it with obdedor_create_weld along).";
                    case "boltpositions":
                        return "'BoltPositions' is computed by Tekla from the group's line and spacings. Change the layout with obdedor_modify_bolt_groups "
                            + "(firstPoint+secondPoint, spacingX, spacingY).";
                    case "userproperty":
                    case "userproperties":
                    case "uda":
                    case "udas":
                    case "userdefinedattributes":
                        return "UDAs are not properties. Read and write them with obdedor_get_user_properties / obdedor_set_user_properties (checked against the model's UDA catalog).";
                }
            return null;
        }

        /// <summary>
        /// CultureInvariant and explicit ASCII ranges keep the match independent of the current
        /// culture.
        /// </summary>
        private static readonly Regex Identifier = new Regex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
    }

    /// <summary>One resolution of an edit root's property path.</summary>
    /// <param name="Canonical">The path as it should read: the property names' own case, dots between.</param>
    /// <param name="Chain">The property at each depth.</param>
    /// <param name="LeafType">The type of the leaf property as the getter declares it.</param>
    /// <param name="Kind">The convertible kind of the leaf as <see cref="PropertyValueConverter"/> reads it.</param>
    /// <param name="Current">The leaf's current value on its owner (null when unset).</param>
    /// <param name="Access">
    /// What was found about each property passed through on the way down - same instance each get
    /// or a new instance each get, written back through a setter or set on the instance only -
    /// or null when the path has no intermediate properties.
    /// </param>
    public sealed record PropertyPathResolution(
        PropertyPath Canonical,
        IReadOnlyList<PropertyInfo> Chain,
        Type LeafType,
        PropertyValueKind Kind,
        object? Current,
        string? Access);

    /// <summary>
    /// Resolves <c>Position.Depth</c>-style dotted paths on an edit root and reads or writes the leaf.
    /// </summary>
    /// <remarks>
    /// Every property this resolver walks through is checked: it must be readable (the chain is
    /// returned so the write can go back through the setters of the properties it passed), and a
    /// path through a struct, a string, another model object or a collection is refused, because a
    /// member written there would either change a copy or never reach the object being edited.
    /// </remarks>
    public sealed class PropertyPathResolver
    {
        /// <summary>
        /// Caps the property list in the "no such property" message.
        /// </summary>
        private const int MaxListedNames = 40;

        /// <param name="isObjectReference">
        /// Whether a property's type is another model object. A path is never walked or written
        /// <em>through</em> a reference, and a reference as the leaf is refused with its own message.
        /// </param>
        public PropertyPathResolver(PointKind point, Func<Type, bool> isObjectReference)
        {
            Point = point;
            IsObjectReference = isObjectReference;
        }

        /// <summary>The convention that decides whether a point property may be written as Point values.</summary>
        public PointKind Point { get; }

        /// <summary>Whether a property's type is another model object.</summary>
        public Func<Type, bool> IsObjectReference { get; }

        /// <summary>
        /// Resolves <paramref name="path"/> on <paramref name="root"/> without writing it.
        /// </summary>
        /// <returns>null and a reason in <paramref name="problem" /> on anything unresolvable.</returns>
        public PropertyPathResolution? Resolve(object root, PropertyPath path, out string? problem)
        {
            problem = null;
            var chain = new List<PropertyInfo>(path.Segments.Count);
            var names = new List<string>(path.Segments.Count);
            var notes = new List<string>();
            // The object the next segment is read from. Its TYPE is read fresh on every hop: the
            // declared type of a property need not be the type its getter returns.
            var owner = root;

            for (var depth = 0; depth < path.Segments.Count; depth++)
            {
                var name = path.Segments[depth];
                // The owner's type is taken from the instance, not from the previous property's
                // declared type, so members only the runtime type has are found.
                var ownerType = owner.GetType();
                var ownerPath = names.Count == 0 ? PropertyValueConverter.FriendlyTypeName(ownerType) : string.Join(".", names);

                if (FindProperty(ownerType, name, out problem) is not { } property)
                {
                    problem = ownerPath + ": " + problem;
                    return null;
                }
                chain.Add(property);
                names.Add(property.Name);
                var canonical = string.Join(".", names);
                var declared = property.PropertyType;

                if (property.GetGetMethod() == null)
                {
                    problem = canonical + " has no public getter, so it cannot be read back; it is never written.";
                    return null;
                }

                // Only the last segment must have a setter and a convertible kind; intermediates
                // are checked for whether a change can reach the object instead.
                if (depth == path.Segments.Count - 1)
                {
                    if (property.GetSetMethod() == null)
                    {
                        problem = canonical + " is read-only (no public setter).";
                        return null;
                    }
                    var kind = PropertyValueConverter.KindOf(declared, Point);
                    if (kind == null)
                    {
                        problem = IsObjectReference(declared)
                            ? canonical + " refers to another model object (" + PropertyValueConverter.FriendlyTypeName(declared) + "); references are never written by this tool."
                            : canonical + " is a " + PropertyValueConverter.FriendlyTypeName(declared) + "; this tool writes string, bool, int, double, an enum (by name) or a Point {x, y, z} only" + (declared.IsValueType || declared == typeof(object) ? "." : ". To change one of its members, add the member to the path, e.g. \"" + canonical + ".<Member>\".");
                        return null;
                    }
                    object? current;
                    try
                    {
                        current = property.GetValue(owner);
                    }
                    catch (Exception exception)
                    {
                        problem = "reading " + canonical + " threw: " + Unwrap(exception).Message;
                        return null;
                    }
                    return new PropertyPathResolution(
                        new PropertyPath(canonical, names),
                        chain,
                        declared,
                        kind.Value,
                        current,
                        notes.Count == 0 ? null : string.Join("; ", notes));
                }

                // Enums and primitives cannot carry members; any other value type is a struct
                // whose getter returns a copy.
                if (declared.IsValueType)
                {
                    problem = declared.IsEnum || declared.IsPrimitive
                        ? canonical + " is a " + PropertyValueConverter.FriendlyTypeName(declared) + " value, not an object with properties; write it as the LAST segment."
                        : canonical + " is a STRUCT (" + PropertyValueConverter.FriendlyTypeName(declared) + "): its getter returns a COPY, so setting a member on it would change the copy and never reach the object. Paths through a struct are refused.";
                    return null;
                }
                if (declared == typeof(string))
                {
                    problem = canonical + " is a string; it has no members to set. Write it as the last segment.";
                    return null;
                }
                if (IsObjectReference(declared))
                {
                    problem = canonical + " refers to another model object (" + PropertyValueConverter.FriendlyTypeName(declared) + "); this tool writes the object's own properties only, never through a reference. Change that object by its own GUID.";
                    return null;
                }
                // string is an IEnumerable as well, but it is caught by the string check before
                // this one with its own message.
                if (typeof(IEnumerable).IsAssignableFrom(declared))
                {
                    problem = canonical + " is a collection (" + PropertyValueConverter.FriendlyTypeName(declared) + "); collections are not written by this tool.";
                    return null;
                }

                // Read the intermediate twice to tell a live sub-object (same instance each get)
                // from a getter that builds a new copy on every call.
                object? value;
                object? valueAgain;
                try
                {
                    value = property.GetValue(owner);
                    // The second get runs only when the first returned non-null; comparing the two
                    // results by reference is what tells a live sub-object from a copy built on
                    // each call.
                    valueAgain = value == null ? null : property.GetValue(owner);
                }
                catch (Exception exception)
                {
                    problem = "reading " + canonical + " threw: " + Unwrap(exception).Message;
                    return null;
                }
                if (value == null)
                {
                    problem = canonical + " is null on this object; there is nothing to set a member on.";
                    return null;
                }
                var actualType = value.GetType();
                // The declared type can be a class or interface while the getter returns a boxed
                // struct; each get unboxes into a fresh box, so a member set would be lost, which
                // is why the runtime type is checked as well as the declared one.
                if (actualType.IsValueType)
                {
                    problem = canonical + " holds a STRUCT (" + PropertyValueConverter.FriendlyTypeName(actualType) + ") behind a " + PropertyValueConverter.FriendlyTypeName(declared) + " property: a member set on it would change a copy only. Refused.";
                    return null;
                }
                // Checked again on the runtime type because a property declared as a base type or
                // object can still hand back another model object.
                if (IsObjectReference(actualType))
                {
                    problem = canonical + " refers to another model object (" + PropertyValueConverter.FriendlyTypeName(actualType) + "); references are never written through.";
                    return null;
                }
                var sameInstance = ReferenceEquals(value, valueAgain);
                var hasSetter = property.GetSetMethod() != null;
                if (!sameInstance && !hasSetter)
                {
                    // A new instance on each get with no setter means any member set would land on
                    // a throwaway copy, so this combination alone is refused; a copy with a setter
                    // is allowed because Write assigns it back.
                    problem = canonical + " returns a NEW instance (a copy) on each get and has no public setter: a member set on it changes only the copy, which can never be assigned back, so the write could never reach the object. Refused.";
                    return null;
                }
                notes.Add(canonical + ": " + (sameInstance ? "same instance on each get" : "a NEW instance on each get (a copy)") + ", " + (hasSetter ? "written back through its setter after the change" : "no public setter (members are set on the instance only)"));
                owner = value;
            }

            // Reached only when the path has no segments; Parse never produces such a path, but a
            // PropertyPath built directly could.
            problem = "the path is empty.";
            return null;
        }

        /// <summary>Reads the leaf at the end of <paramref name="chain"/>, walking the same links as the resolution did.</summary>
        /// <remarks>The resolution was built by that walk, so a failure here is an exception, not a reason.</remarks>
        public static object? Read(object root, IReadOnlyList<PropertyInfo> chain)
        {
            var owner = root;
            for (var index = 0; index < chain.Count - 1; index++)
            {
                // A null intermediate here means the object changed after Resolve checked it; it
                // is thrown rather than reported because the chain came from a walk that
                // succeeded.
                owner = Get(chain[index], owner) ?? throw new InvalidOperationException(chain[index].Name + " is null.");
            }
            return Get(chain[chain.Count - 1], owner);
        }

        /// <summary>
        /// Sets the leaf at the end of <paramref name="chain"/> and then assigns every intermediate
        /// that has a public setter back through it, innermost first. A chain link with no setter
        /// is passed through unchanged.
        /// </summary>
        /// <returns>The names of the properties assigned back, innermost first.</returns>
        public static IReadOnlyList<string> Write(object root, IReadOnlyList<PropertyInfo> chain, object? value)
        {
            // owners[i] is the instance chain[i] is read from.
            var owners = new object?[chain.Count];
            owners[0] = root;
            for (var index = 0; index < chain.Count - 1; index++)
            {
                // owners are all read before any set, so the setters later receive exactly the
                // instances that were modified.
                owners[index + 1] = Get(chain[index], owners[index]) ?? throw new InvalidOperationException(chain[index].Name + " is null.");
            }
            Set(chain[chain.Count - 1], owners[chain.Count - 1], value);
            var assigned = new List<string>();
            // Intermediates are assigned back innermost first, so each outer setter receives an
            // inner object that already carries the change. For A.B.C the leaf C is set on B's
            // value, then B is set on A's value, then A on the root.
            for (var index = chain.Count - 2; index >= 0; index--)
            {
                // A link without a setter is skipped; Resolve only lets such a link through when
                // the getter returned the same instance twice, so the change already lives on the
                // object.
                if (chain[index].GetSetMethod() != null)
                {
                    // owners[index + 1] is the object the leaf or a deeper link was just written
                    // into.
                    Set(chain[index], owners[index], owners[index + 1]);
                    assigned.Add(chain[index].Name);
                }
            }
            return assigned;
        }

        /// <summary>The real exception behind any reflection wrappers (<see cref="TargetInvocationException"/>).</summary>
        public static Exception Unwrap(Exception ex)
        {
            // Nested wrappers are peeled until an exception that is not a
            // TargetInvocationException, or one with no inner exception, is reached.
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        private static object? Get(PropertyInfo property, object owner)
        {
            try
            {
                return property.GetValue(owner);
            }
            catch (TargetInvocationException wrapped)
            {
                // The inner exception is kept as InnerException so its stack trace survives the
                // rewrap; other exceptions from GetValue pass through unchanged.
                throw new InvalidOperationException("reading " + property.Name + " threw: " + Unwrap(wrapped).Message, Unwrap(wrapped));
            }
        }

        private static void Set(PropertyInfo property, object owner, object? value)
        {
            try
            {
                property.SetValue(owner, value);
            }
            catch (TargetInvocationException wrapped)
            {
                throw new InvalidOperationException("setting " + property.Name + " threw: " + Unwrap(wrapped).Message, Unwrap(wrapped));
            }
        }

        // ---------------------------------------------------------------------------------
        // Private helpers
        // ---------------------------------------------------------------------------------

        /// <summary>
        /// The public instance property with that name over the whole hierarchy, the most
        /// derived one when a property hides an inherited one with the same name.
        /// </summary>
        /// <remarks>
        /// Casing, most precisely first: exact, then case-insensitive. A <em>field</em> is named
        /// in the reason so the caller can tell "write it as a property" from "there is no such
        /// member"; a <em>method</em> likewise, and a static property, which is not the object's
        /// to set.
        /// </remarks>
        private static PropertyInfo? FindProperty(Type type, string name, out string problem)
        {
            problem = null!;
            // Indexers are dropped so a property named Item cannot be chosen as a plain property.
            var all = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0).ToList();
            var exact = all.Where(p => string.Equals(p.Name, name, StringComparison.Ordinal)).ToList();
            // An exact-case match is preferred; the case-insensitive fallback is used only when
            // nothing matches exactly.
            if (exact.Count == 0)
            {
                var folded = all.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
                var foldedNames = folded.Select(p => p.Name).Distinct(StringComparer.Ordinal).ToList();
                // Names that differ only in case are ambiguous under the fallback and refused; the
                // same name declared at several levels counts once here, since hiding is resolved
                // below.
                if (foldedNames.Count > 1)
                {
                    problem = "'" + name + "' matches several properties that differ only in case (" + string.Join(", ", foldedNames) + "); give the exact name.";
                    return null;
                }
                exact = folded;
            }
            if (exact.Count > 0)
            {
                // When a property hides an inherited one, the most derived declaration wins.
                return exact.OrderByDescending(p => Depth(p.DeclaringType)).First();
            }
            // Fields, methods and static properties are looked up only after no instance property
            // matched, to explain why the name cannot be written.
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (field != null)
            {
                problem = "'" + field.Name + "' is a public FIELD of " + PropertyValueConverter.FriendlyTypeName(type) + ", not a property; only properties are written"
                    + (field.DeclaringType?.Name == "Point" ? " (to change a point, write the whole point: {\"<PointProperty>\": {\"x\": .., \"y\": .., \"z\": ..}})." : ".");
                return null;
            }
            if (type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase)
                .Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                problem = "'" + name + "' is a METHOD of " + PropertyValueConverter.FriendlyTypeName(type) + ", not a property; methods are never called by this tool.";
                return null;
            }
            if (type.GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                problem = "'" + name + "' is a STATIC property of " + PropertyValueConverter.FriendlyTypeName(type) + "; only the object's own properties are written.";
                return null;
            }

            // Names are listed in ordinal order and cut at MaxListedNames; for 55 properties the
            // message lists 40 then "... (55 in all)".
            var names = all.Select(p => p.Name).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
            problem = PropertyValueConverter.FriendlyTypeName(type) + " has no public property '" + name + "'. Its properties: " + string.Join(", ", names.Take(MaxListedNames))
                + (names.Count > MaxListedNames ? string.Format(", ... ({0} in all)", names.Count) : string.Empty)
                + ". obdedor_inspect_object or obdedor_describe_api lists them with their types.";
            return null;
        }

        /// <summary>Distance from the root of a type's hierarchy (higher = more derived).</summary>
        private static int Depth(Type? type)
        {
            var count = 0;
            // Counts the type itself and every base up to object; object alone gives 1, a direct
            // subclass of it gives 2.
            for (var t = type; t != null; t = t.BaseType)
            {
                count++;
            }
            return count;
        }
    }

    /// <summary>One changed member: its dotted path, the value before and after the write.</summary>
    /// <param name="Member">The dotted path as the caller wrote it.</param>
    /// <param name="Before">The member's value before the write (or null).</param>
    /// <param name="After">The member's value after the write (or null).</param>
    public sealed record MemberDifference(string Member, object? Before, object? After);
}
