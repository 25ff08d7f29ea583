/*
 * Turns reflection metadata into C#-style text: type names, declaration lines for types, and
 * literal text for constant values. Each public entry point wraps its work in a filter on
 * ApiExplorer.IsReflectionProblem. A metadata read that fails therefore becomes an ApiIssues
 * marker or a plain fallback instead of an exception, and ApiIssues records it for the current
 * request. TypeCore and BaseName recurse through Type, so every nested piece (element, generic
 * argument, declaring type) gets the same guard and the same keyword mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Rendering of reflection metadata as C#-style text: type names, declarations and constant
    /// values. It only formats the metadata it is handed.
    /// </summary>
    internal static class ApiFormat
    {
        /// <summary>
        /// Renders a type, reading it through Get so a type that cannot be resolved becomes its
        /// marker (see <see cref="Type"/>) instead of an exception.
        /// </summary>
        public static string TypeOf(Func<Type> get, bool qualified = false)
        {
            // get() runs inside the try, so a failure while fetching the type (for example while
            // reading ReturnType) is caught here. Type alone only guards the rendering of a type
            // already in hand.
            try { return Type(get(), qualified); }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { return ApiIssues.Unresolved(ex); }
        }

        /// <summary>
        /// Reads a type through Get; false when it is null or cannot be resolved.
        /// </summary>
        public static bool TryType(Func<Type> get, out Type type)
        {
            try { type = get(); return type != null; }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex))
            {
                type = null;
                return false;
            }
        }

        public static bool IsEnum(Type type)
        {
            // A reflection problem while reading IsEnum counts as "not an enum", so callers fall
            // back to the non-enum path.
            try { return type.IsEnum; }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { return false; }
        }

        /// <summary>
        /// Renders a type; a shape the reader cannot resolve renders as its marker and is recorded
        /// for the request's notes.
        /// </summary>
        public static string Type(Type type, bool qualified = false)
        {
            try { return TypeCore(type, qualified); }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { return ApiIssues.Unresolved(ex); }
        }

        private static string TypeCore(Type type, bool qualified)
        {
            // A by-ref type renders as its element type, so int& becomes "int" with no ref or out
            // word.
            if (type.IsByRef) return Type(type.GetElementType(), qualified);
            if (type.IsPointer) return Type(type.GetElementType(), qualified) + "*";
            // The rank sets the commas: rank 1 gives "[]" and rank 2 gives "[,]". A jagged int[][]
            // recurses on its element int[] and yields "int[][]".
            if (type.IsArray) return Type(type.GetElementType(), qualified) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            if (type.IsGenericParameter) return type.Name;

            // FullName is null for open or partly constructed generics. Dictionary.TryGetValue
            // would throw on a null key, so the null check comes first.
            if (type.FullName != null && Keywords.TryGetValue(type.FullName, out var keyword)) return keyword;

            if (type.IsGenericType)
            {
                var definition = type.IsGenericTypeDefinition ? type : type.GetGenericTypeDefinition();
                var arguments = type.GetGenericArguments();
                // A closed Nullable<int> renders as "int?". The open definition is excluded by the
                // last condition and renders as "Nullable<T>".
                if (definition.FullName == "System.Nullable`1" && arguments.Length == 1 && !type.IsGenericTypeDefinition)
                {
                    return Type(arguments[0], qualified) + "?";
                }
                // Every argument recurses, so Dictionary<string, List<int>> becomes
                // "Dictionary<string, List<int>>". The definition's name supplies the stem without
                // its arity suffix.
                return BaseName(definition, qualified) + "<" + string.Join(", ", arguments.Select(a => Type(a, qualified))) + ">";
            }
            return BaseName(type, qualified);
        }

        private static string BaseName(Type type, bool qualified)
        {
            var name = type.Name;
            var tick = name.IndexOf('`');
            // The arity suffix is cut, so "List`1" becomes "List". A tick at position 0 is left in
            // place.
            if (tick > 0) name = name.Substring(0, tick);

            if (type.IsNested && type.DeclaringType != null)
            {
                // Recursion walks out to the outermost declaring type, giving "Outer.Inner". Only
                // that outermost call adds the namespace.
                return BaseName(type.DeclaringType, qualified) + "." + name;
            }
            // A type in the global namespace stays bare even when qualified is true.
            return qualified && !string.IsNullOrEmpty(type.Namespace) ? type.Namespace + "." + name : name;
        }

        /// <summary>
        /// The declaration keyword for a type. Degrades to "class" when the type or its base
        /// chain cannot be resolved.
        /// </summary>
        public static string Kind(Type type)
        {
            try
            {
                // Order matters here. Enums are value types, so the enum check must run before the
                // struct check. Delegates are classes, so they are told apart afterwards by their
                // base type.
                if (type.IsInterface) return "interface";
                if (type.IsEnum) return "enum";
                if (type.IsValueType) return "struct";

                // Interfaces and System.Object have no base type, so they fall through to "class".
                var baseName = type.BaseType?.FullName;
                return (baseName == "System.MulticastDelegate" || baseName == "System.Delegate") ? "delegate" : "class";
            }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex))
            {
                // Only the recording matters here; the returned marker is discarded and "class" is
                // used instead.
                ApiIssues.Unresolved(ex);
                return "class";
            }
        }

        /// <summary>The declaration line for a type: "public enum X : long", "public delegate C F(int n)" and so on.</summary>
        public static string TypeSignature(Type type)
        {
            var kind = Kind(type);
            var name = Type(type);

            if (kind == "delegate")
            {
                try
                {
                    // The Invoke method carries the delegate's signature. If it is absent or
                    // unreadable, the method continues with the generic declaration path below.
                    var invoke = type.GetMethod("Invoke");
                    if (invoke != null)
                    {
                        // Each return and parameter type goes through TypeOf, so one unresolvable
                        // parameter becomes a marker while the rest of the line stays readable.
                        return "public delegate " + TypeOf(() => invoke.ReturnType) + " " + name
                             + "(" + string.Join(", ", invoke.GetParameters().Select(p => TypeOf(() => p.ParameterType) + " " + p.Name)) + ")";
                    }
                }
                catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { }
            }

            var sb = new StringBuilder("public ");
            if (kind == "class")
            {
                // Metadata marks a static class as both abstract and sealed, so that pair is
                // tested first.
                if (type.IsAbstract && type.IsSealed) sb.Append("static ");
                else if (type.IsAbstract) sb.Append("abstract ");
                else if (type.IsSealed) sb.Append("sealed ");
            }
            sb.Append(kind).Append(' ').Append(name);

            var supers = new List<string>();
            if (kind == "enum")
            {
                try
                {
                    var underlying = type.GetEnumUnderlyingType();
                    // An int underlying type is the default and is left out. A long-backed enum
                    // gains ": long".
                    if (underlying.FullName != "System.Int32") supers.Add(Type(underlying));
                }
                catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { }
            }
            else
            {
                try
                {
                    var baseType = type.BaseType;
                    // System.Object and System.ValueType are implicit bases (every struct has
                    // ValueType), so neither is listed.
                    if (baseType != null && baseType.FullName != "System.Object" && baseType.FullName != "System.ValueType")
                    {
                        supers.Add(Type(baseType));
                    }
                    // Interfaces the base type already has are dropped. A class deriving from
                    // List<T> therefore does not repeat IList<T>. Interfaces have no base type, so
                    // every interface they inherit is listed.
                    supers.AddRange(type.GetInterfaces()
                        .Where(i => type.BaseType == null || !type.BaseType.GetInterfaces().Contains(i))
                        .Select(i => Type(i)));
                }
                catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex))
                {
                    // Entries added before the failure stay in the list, and the marker follows
                    // them.
                    supers.Add(ApiIssues.Unresolved(ex));
                }
            }
            return supers.Count > 0 ? sb + " : " + string.Join(", ", supers) : sb.ToString();
        }

        /// <summary>
        /// Renders a constant's value. When its type cannot be resolved, the value renders alone
        /// and every other constant stays readable.
        /// </summary>
        public static string Constant(Type type, object value)
        {
            try { return ConstantCore(type, value); }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { return value == null ? "default" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "default"; }
        }

        private static string ConstantCore(Type type, object value)
        {
            // A null value prints "default" for a non-enum value type and "null" otherwise.
            if (value == null) return (type.IsValueType && !IsEnum(type)) ? "default" : "null";

            if (IsEnum(type))
            {
                try
                {
                    // Static literal fields are the enum's named members; the instance backing
                    // field is left out by the Static flag.
                    foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (!field.IsLiteral) continue;
                        var raw = field.GetRawConstantValue();
                        // Both sides are widened to Int64, so a byte-backed member with value 3
                        // matches a boxed int 3. The first matching field wins when names share a
                        // value. A ulong above long.MaxValue overflows, which is caught and leads
                        // to the cast form.
                        if (object.Equals(Convert.ToInt64(raw, CultureInfo.InvariantCulture), Convert.ToInt64(value, CultureInfo.InvariantCulture)))
                        {
                            return Type(type) + "." + field.Name;
                        }
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ApiExplorer.IsReflectionProblem(ex)) { }
                // No single member matched (for example a combination of flags), so the value
                // renders as a cast, such as "(Color)3".
                return "(" + Type(type) + ")" + Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            switch (value)
            {
                // Backslashes are doubled before quotes are escaped, so the backslashes added for
                // quotes are not doubled again.
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case bool b: return b ? "true" : "false";
                case char c: return "'" + c + "'";
                // The "R" format round-trips the value, so 1.5f renders as "1.5f". Doubles get no
                // suffix.
                case float f: return f.ToString("R", CultureInfo.InvariantCulture) + "f";
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                // Integers and decimals print in the invariant culture without a type suffix, so a
                // long 5 renders as "5".
                default: return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "null";
            }
        }

        /// <summary>
        /// Keys are CLR full names matched ordinally. TypeCore consults this table before any
        /// generic or nested handling.
        /// </summary>
        private static readonly Dictionary<string, string> Keywords = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["System.Void"] = "void", ["System.Object"] = "object", ["System.String"] = "string",
            ["System.Boolean"] = "bool", ["System.Byte"] = "byte", ["System.SByte"] = "sbyte",
            ["System.Int16"] = "short", ["System.UInt16"] = "ushort", ["System.Int32"] = "int",
            ["System.UInt32"] = "uint", ["System.Int64"] = "long", ["System.UInt64"] = "ulong",
            ["System.Single"] = "float", ["System.Double"] = "double", ["System.Decimal"] = "decimal",
            ["System.Char"] = "char",
        };
    }
}
