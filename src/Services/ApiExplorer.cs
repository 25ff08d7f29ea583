using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Explores the Tekla API from the reflection metadata of its surface assemblies and their
    /// XML documentation: a type can be described (members, signatures, documentation, enum
    /// values, nested types) or the API can be searched by words.
    /// </summary>
    /// <remarks>
    /// Answers are bounded: member lists stop at the request's limit and search stops at a fixed
    /// number of hits, and the reply says when it was cut.
    /// </remarks>
    internal static class ApiExplorer
    {
        /// <summary>
        /// The surface assemblies of the Tekla Open API: the model API, plus the drawing,
        /// datatype and catalog types it shares signatures with.
        /// </summary>
        public static readonly string[] AssemblyNames =
        {
            "Tekla.Structures",
            "Tekla.Structures.Model",
            "Tekla.Structures.Drawing",
            "Tekla.Structures.Datatype",
            "Tekla.Structures.Catalogs",
        };
        /// <summary>
        /// This is the name of the model assembly, one of the surface assemblies listed above.
        /// </summary>
        public const string ModelAssembly = "Tekla.Structures.Model";

        /// <summary>Upper bound on search hits; beyond this the description must be narrower.</summary>
        private const int MaxSearchHits = 50;

        // Documentation text is capped per reply so that long summaries do not multiply
        // over every member of a type.
        private const int MaxSummaryLength = 600;
        /// <summary>
        /// Hit and candidate summaries use this tighter cap, so a list of up to 50 hits stays
        /// short.
        /// </summary>
        private const int MaxHitSummaryLength = 200;

        /// <summary>Public members only: the API is reached through public surface.</summary>
        private const BindingFlags Own =
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>Public members including those inherited from base types.</summary>
        private const BindingFlags Flattened =
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        public static ApiDescribeResultDto Describe(ApiExplorerRequest request)
        {
            // Resolution failures inside the query are collected, not rethrown -
            // begun here so the collector belongs to this query alone, ended in the
            // finally so no scope ever leaks past the call.
            ApiIssues.Begin();
            try
            {
                ApiCatalog catalog = ApiCatalog.Get();
                // Queries on the shared catalog run one at a time under its gate. The whole
                // description or search, including reflection reads, happens while it is held.
                lock (catalog.Gate)
                {
                    // When both Type and Search are given, Type wins and the search text is
                    // ignored.
                    ApiDescribeResultDto result = request.Type is not null
                        ? DescribeType(catalog, request)
                        : SearchApi(catalog, request);
                    // Read failures collected during the query are reported as warnings.
                    System.Collections.Generic.List<string> notes = ApiIssues.Notes();
                    // Notes are read inside the lock and before ApiIssues.End in the finally,
                    // while the query's collector still exists.
                    if (notes.Count > 0) result.Warnings = result.Warnings.Concat(notes).ToList();
                    return result;
                }
            }
            catch (Exception ex) when (IsMetadataLoadFailure(ex))
            {
                // What the explorer could not read: naming the file at fault turns a load
                // failure into an actionable answer instead of a raw stack trace.
                string missing = ApiIssues.MissingAssembly(ex);
                // Only load failures that no inner catch handled reach this point. They are turned
                // into an InvalidOperationException with a readable message, and the original
                // exception is not kept as the inner exception.
                throw new InvalidOperationException(
                    "The API metadata could not be read: " +
                    (missing is not null
                        ? $"the assembly '{missing}' that it refers to is not among the files the explorer can resolve"
                        : ex.Message) +
                    ". This concerns the explorer's own reading of reference assemblies, " +
                    "not teklaBinPath; try a narrower request (member or kinds) or another type.");
            }
            finally
            {
                ApiIssues.End();
            }
        }

        private static bool IsMetadataLoadFailure(Exception ex) => ex is
            FileNotFoundException or FileLoadException or BadImageFormatException;

        // ---------- describe ----------

        private static ApiDescribeResultDto DescribeType(ApiCatalog catalog, ApiExplorerRequest request)
        {
            ApiCatalog.LookupResult found = catalog.Lookup(request.Type);
            ApiDescribeResultDto result = Start(catalog);

            if (found.Candidates.Count == 0)
            {
                // Closest names are offered only when nothing matched at all. An ambiguous name
                // goes to the candidate list instead.
                IReadOnlyList<string> close = catalog.ClosestNames(request.Type);
                throw new ArgumentException(
                    $"Unknown type '{request.Type}'. " +
                    (close.Count > 0 ? "Closest names: " + string.Join(", ", close) + ". " : string.Empty) +
                    "Use search with words (for example \"bolt hole\") to find the right name.");
            }

            // When the name also matches other types, they are named so the caller can
            // tell a deliberate pick from a silent one.
            if (found.AlsoNamed.Count > 0)
                result.Warnings = result.Warnings.Append(
                    $"'{request.Type}' also names {string.Join(", ", found.AlsoNamed.Select(t => ApiFormat.Type(t, true)))}; " +
                    $"described the public Tekla type {ApiFormat.Type(found.Candidates[0], true)}. Give a full name for another.").ToList();
            if (found.Candidates.Count > 1)
            {
                result.Message = $"'{request.Type}' is ambiguous: {found.Candidates.Count} types have that name. " +
                    "Call again with the full name of one of the candidates.";
                // With several candidates, no type is described. The reply carries only the
                // candidates and the warnings gathered so far.
                result.Candidates = found.Candidates.Select(t => ApiExplorer.TypeRef(catalog, t)).ToList();
                return result;
            }

            Type type = found.Candidates[0];
            result.Type = ApiExplorer.TypeInfo(catalog, type);

            List<string> warnings = new List<string>(result.Warnings);

            List<(ApiMemberDto Member, int Depth, int Order)> members = new();
            var depths = DepthMap(type);
            string? filter = request.Member;
            bool isEnum = ApiFormat.IsEnum(type);
            // Enums never list inherited members, whatever IncludeInherited says. Their surface is
            // their values.
            bool inherited = request.IncludeInherited && !isEnum;
            BindingFlags flags = inherited ? Flattened : Own;

            // Members that a described type only inherits from the framework are not API surface.
            bool IsFromSystem(MemberInfo m)
            {
                Type? declaring = m.DeclaringType;
                return declaring is not null && declaring != type &&
                    (declaring.Namespace ?? string.Empty).StartsWith("System", StringComparison.Ordinal);
            }

            // An interface's inherited members live on the interfaces it extends.
            IEnumerable<Type> SourceTypes() =>
                !type.IsInterface || !request.IncludeInherited
                    ? new[] { type }
                    : new[] { type }.Concat(type.GetInterfaces());

            // Types other than the described one are only reached as extended interfaces. They are
            // always read flattened, so their own inherited members come along too.
            BindingFlags MemberFlags(Type t) => inherited || t != type ? Flattened : Own;

            void Collect<T>(string kind, int order, Func<IEnumerable<T>> source, Func<T, ApiMemberDto?> describe)
                where T : MemberInfo
            {
                if (!request.Kinds.Contains(kind)) return;
                // Enumerating the metadata can itself fail (a dependency assembly the
                // explorer could not resolve): the kind is named as unavailable and the
                // rest of the reply stays whole.
                System.Collections.Generic.IEnumerable<T> raw;
                // ToList forces the lazy LINQ query to run inside the try. Without it, the
                // metadata would first be read in the foreach below, and the catch around this
                // line would not see that failure.
                try { raw = source().ToList(); }
                catch (Exception ex) when (IsReflectionProblem(ex))
                {
                    warnings.Add($"The {kind} of {type.Name} could not be read ({ApiIssues.Describe(ex)}).");
                    return;
                }
                foreach (T member in raw)
                {
                    try
                    {
                        ApiMemberDto? dto = describe(member);
                        if (dto is null || filter is not null &&
                            dto.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // Obsolete members are hidden unless asked for.
                        if (dto.Obsolete && !request.IncludeObsolete) continue;
                        // A declaring type missing from the depth map (for example one reached
                        // past an unreadable base) sorts after every known type through the depth
                        // 99.
                        int depth = depths.TryGetValue(member.DeclaringType!, out int d) ? d : 99;
                        members.Add((dto, depth, order));
                    }
                    catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex))
                    {
                        // One unreadable member is named, not allowed to abort the reply.
                        warnings.Add($"A member of {type.Name} could not be described ({ApiIssues.Describe(ex)}).");
                    }
                }
            }

            Collect<PropertyInfo>("properties", 0,
                () => SourceTypes().SelectMany(t => t.GetProperties(MemberFlags(t))).Where(p => !IsFromSystem(p)),
                p => ApiExplorer.PropertyMember(catalog, p));

            // Compiler-generated storage (<Name>k__BackingField) is not surface.
            Collect<FieldInfo>("fields", 1,
                () => type.GetFields(flags).Where(f => (!isEnum || !f.IsLiteral) && !f.IsSpecialName && !IsFromSystem(f)),
                f => ApiExplorer.FieldMember(catalog, f));

            // Without FlattenHierarchy, inherited static events are left out while inherited
            // public instance events are still returned. The described type's own events use Own
            // when inheritance is off.
            Collect<EventInfo>("events", 2,
                () => SourceTypes()
                    .SelectMany(t => t.GetEvents(inherited || t != type
                        ? BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static
                        : Own))
                    .Where(e => !IsFromSystem(e)),
                e => ApiExplorer.EventMember(catalog, e));

            Collect<MethodBase>("methods", 3, () =>
            {
                // Only public instance constructors declared on the type itself are listed.
                // Constructors are never inherited, and removing Static keeps any static
                // constructor out.
                IEnumerable<MethodBase> ctors = type.GetConstructors(Own & ~BindingFlags.Static).Cast<MethodBase>();
                IEnumerable<MethodBase> methods = SourceTypes()
                    .SelectMany(t => t.GetMethods(MemberFlags(t)))
                    .Where(m => !IsFromSystem(m) && !IsAccessor(m))
                    .Cast<MethodBase>();
                // Constructors come before methods in the raw list, but the final ordering by
                // depth and name decides where they appear.
                return ctors.Concat(methods);
            }, m => ApiExplorer.MethodMember(catalog, m));

            // Grouped by kind, then the nearest declaring type first, then by name.
            members = members.OrderBy(m => m.Order)
                             .ThenBy(m => m.Depth)
                             .ThenBy(m => m.Member.Name, StringComparer.Ordinal)
                             .ToList();

            int totalMembers = members.Count;
            List<ApiEnumValueDto>? enumValues = null;
            if (isEnum && request.Kinds.Contains("enumValues"))
            {
                enumValues = ApiExplorer.EnumValues(catalog, type, filter, request.IncludeObsolete, warnings);
                totalMembers += enumValues.Count;
            }

            List<ApiTypeRefDto>? nested = null;
            if (request.Kinds.Contains("nestedTypes"))
            {
                // The ToList inside the lambda makes the read happen within SafeList's try. The
                // filter, ordering and mapping after it run on the list it returns.
                nested = SafeList(() => type.GetNestedTypes(System.Reflection.BindingFlags.Public).ToList(), warnings, "nested types")
                    .Where(t => filter is null || t.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(t => t.Name, System.StringComparer.Ordinal)
                    .Select(t => ApiExplorer.TypeRef(catalog, t)).ToList();
                totalMembers += nested.Count;
            }

            // One budget of MaxMembers is shared by members, then enum values, then nested types,
            // in that order. With MaxMembers 10, 7 members and 5 enum values, the reply holds 7
            // members, 3 enum values and no nested types. TotalMembers is 12 and Truncated is
            // true.
            int remaining = request.MaxMembers;
            result.Members = members.Select(m => m.Member).Take(remaining).ToList();
            remaining -= result.Members.Count;
            if (enumValues is not null)
            {
                // Math.Max keeps Take from getting a negative count once the members have used up
                // the budget.
                result.EnumValues = enumValues.Take(Math.Max(remaining, 0)).ToList();
                remaining -= result.EnumValues.Count;
            }
            if (nested is not null)
                result.NestedTypes = nested.Take(Math.Max(remaining, 0)).ToList();
            result.TotalMembers = totalMembers;
            // Truncated compares against the full count of all three lists. It is not based on the
            // members list alone, so a cut in enum values or nested types also sets it.
            result.Truncated = totalMembers > request.MaxMembers;
            result.Warnings = warnings;
            result.Message =
                $"{result.Type!.Signature} - {result.Members.Count} member(s)" +
                (result.EnumValues is not null ? $", {result.EnumValues.Count} enum value(s)" : string.Empty) +
                (result.NestedTypes is { Count: > 0 } ? $", {result.NestedTypes.Count} nested type(s)" : string.Empty) +
                (result.Truncated
                    ? $" (cut at maxMembers={request.MaxMembers} of {totalMembers}; narrow with member or kinds, or raise maxMembers up to {500})"
                    : string.Empty) +
                $". Source: {result.Source}.";
            return result;
        }

        /// <summary>Property getter/setter, event add/remove: compiler-generated surface, never listed on its own.</summary>
        private static bool IsAccessor(MethodInfo m) => m.IsSpecialName &&
            (m.Name.StartsWith("get_", StringComparison.Ordinal) ||
             m.Name.StartsWith("set_", StringComparison.Ordinal) ||
             m.Name.StartsWith("add_", StringComparison.Ordinal) ||
             m.Name.StartsWith("remove_", StringComparison.Ordinal));

        /// <summary>Each declaring type -> how close it is to the described type (0 = declared, then bases, then interfaces).</summary>
        private static Dictionary<Type, int> DepthMap(Type type)
        {
            var depths = new Dictionary<Type, int>();
            int depth = 0;
            // The described type gets depth 0, its direct base 1, and so on up the chain. The loop
            // ends where SafeBase returns null, either at the root or at an unreadable base.
            for (Type? t = type; t is not null; t = ApiExplorer.SafeBase(t))
            {
                if (!depths.ContainsKey(t)) depths[t] = depth;
                depth++;
            }
            try
            {
                // Interfaces all share depth 1. A base class that is already in the map keeps its
                // own depth.
                foreach (Type iface in type.GetInterfaces())
                    if (!depths.ContainsKey(iface)) depths[iface] = 1;
            }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { /* one unreadable interface must not abort the reply (uniform with SafeBase) */ }
            return depths;
        }

        /// <summary>BaseType that survives an unresolvable dependency type (the explorer names a missing assembly explicitly).</summary>
        private static Type? SafeBase(Type t) => ApiExplorer.SafeBase(t, out _);
        private static Type? SafeBase(Type t, out string? unresolved)
        {
            unresolved = null;
            // Reading BaseType can force a dependency assembly to load. The out parameter tells an
            // unreadable base apart from a type with no base.
            try { return t.BaseType; }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex))
            {
                unresolved = ApiIssues.Unresolved(ex);
                return null;
            }
        }

        /// <summary>Enumerates a member kind; an unreadable list names the kind's members as unavailable instead of aborting the reply.</summary>
        private static List<T> SafeList<T>(Func<List<T>> read, List<string> warnings, string what)
        {
            try { return read(); }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex))
            {
                warnings.Add($"The {what} could not be read ({ApiIssues.Describe(ex)}).");
                // An unreadable list reads as empty, and the warning says which kind was lost.
                return new List<T>();
            }
        }

        internal static bool IsReflectionProblem(Exception ex)
        {
            // Metadata reads fail in ways that are tool output, not tool faults (an
            // unresolvable dependency, a member the metadata reader cannot represent).
            // Such failures are recorded in the query's own issue list and reported as
            // warnings instead of aborting the reply.
            bool problem = ex is
                FileNotFoundException or
                FileLoadException or
                BadImageFormatException or
                TypeLoadException or
                NotSupportedException or
                InvalidOperationException or
                ArgumentException or
                ReflectionTypeLoadException or
                NullReferenceException;
            // Recording happens while the exception filter is evaluated, so every problem that any
            // caller catches also lands in the query's issue list. Describe later appends that
            // list to the warnings.
            if (problem) ApiIssues.Record(ex);
            return problem;
        }

        // ---------- member conversion ----------

        private static ApiMemberDto PropertyMember(ApiCatalog catalog, PropertyInfo p)
        {
            MethodInfo? get = p.GetGetMethod();
            MethodInfo? set = p.GetSetMethod();
            MethodInfo? accessor = get ?? set;
            // A property's static flag is taken from whichever accessor is public. With no public
            // accessor, it counts as an instance property.
            bool isStatic = accessor?.IsStatic ?? false;
            (bool obsolete, string? note) = ObsoleteInfo(p);

            // An unreadable index parameter list loses only the parameters, not the property.
            ParameterInfo[] pParams = ApiExplorer.SafeParameters(() => p.GetIndexParameters());
            string accessors = (get is not null ? " get;" : string.Empty) + (set is not null ? " set;" : string.Empty);
            // An indexer appears as this[...] with its parameters in the signature, while the DTO
            // name stays the metadata name.
            string name = pParams.Length > 0 ? "this[" + Parameters(pParams) + "]" : p.Name;
            string signature = "public " + (isStatic ? "static " : string.Empty)
                + ApiFormat.TypeOf(() => p.PropertyType) + " " + name + " {" + accessors + " }";
            return new ApiMemberDto("property", p.Name, signature, set is not null, isStatic,
                DeclaringName(p), obsolete, note, catalog.Summary(() => ApiXmlDocs.PropertyId(p)));
        }

        private static ApiMemberDto FieldMember(ApiCatalog catalog, FieldInfo f)
        {
            (bool obsolete, string? note) = ObsoleteInfo(f);
            string signature;
            if (f.IsLiteral)
            {
                // A literal field carries its value in metadata and is rendered the way it is used.
                Type fieldType;
                // When the field type cannot be resolved, the const is shown without its value.
                // Formatting the value needs the resolved type.
                signature = ApiFormat.TryType(() => f.FieldType, out fieldType)
                    ? "public const " + ApiFormat.Type(fieldType) + " " + f.Name + " = " + ApiFormat.Constant(fieldType, SafeConstant(f))
                    : "public const " + ApiFormat.TypeOf(() => f.FieldType) + " " + f.Name;
            }
            else
            {
                // Static and readonly modifiers come from the field attributes, so "static
                // readonly" shows up for IsStatic together with IsInitOnly.
                signature = "public " + (f.IsStatic ? "static " : string.Empty) + (f.IsInitOnly ? "readonly " : string.Empty)
                    + ApiFormat.TypeOf(() => f.FieldType) + " " + f.Name;
            }
            return new ApiMemberDto("field", f.Name, signature, null, f.IsStatic,
                DeclaringName(f), obsolete, note, catalog.Summary(() => ApiXmlDocs.FieldId(f)));
        }

        private static object? SafeConstant(FieldInfo f)
        {
            try { return f.GetRawConstantValue(); }
            catch (Exception ex) when (IsReflectionProblem(ex)) { return null; }
        }

        private static ApiMemberDto EventMember(ApiCatalog catalog, EventInfo e)
        {
            (bool obsolete, string? note) = ObsoleteInfo(e);
            bool isStatic = e.GetAddMethod()?.IsStatic ?? false;
            string signature = "public " + (isStatic ? "static " : string.Empty) + "event "
                + ApiFormat.TypeOf(() => e.EventHandlerType) + " " + e.Name;
            return new ApiMemberDto("event", e.Name, signature, null, isStatic,
                DeclaringName(e), obsolete, note, catalog.Summary(() => ApiXmlDocs.EventId(e)));
        }

        private static ApiMemberDto MethodMember(ApiCatalog catalog, MethodBase m)
        {
            (bool obsolete, string? note) = ObsoleteInfo(m);
            ParameterInfo[] mParams = ApiExplorer.SafeParameters(() => m.GetParameters());
            string parameters = Parameters(mParams);
            string kind, name, signature;
            if (m is ConstructorInfo c)
            {
                kind = "constructor";
                // Generic type names carry an arity suffix after a backtick, so List`1 becomes
                // List for the constructor name.
                name = c.DeclaringType!.Name.Split('`')[0];
                signature = "public " + name + "(" + parameters + ")";
            }
            else
            {
                MethodInfo method = (MethodInfo)m;
                kind = "method";
                name = method.Name;
                // Only generic method definitions get type parameter names. Constructed generic
                // methods are shown without angle brackets.
                string generic = method.IsGenericMethodDefinition
                    ? "<" + string.Join(", ", method.GetGenericArguments().Select(a => a.Name)) + ">"
                    : string.Empty;
                string returns = ApiFormat.TypeOf(() => method.ReturnType);
                string modifier = (method.IsStatic ? "static " : string.Empty) +
                    (method.IsAbstract && !method.DeclaringType!.IsInterface ? "abstract " : string.Empty);
                signature = "public " + modifier + returns + " " + name + generic + "(" + parameters + ")";
            }
            return new ApiMemberDto(kind, name, signature, null, m.IsStatic, DeclaringName(m),
                obsolete, note, catalog.Summary(() => ApiXmlDocs.MethodId(m)));
        }

        /// <summary>A method whose parameters cannot be read (an unresolvable parameter type)
        /// loses its own parameter list, not its whole entry: the member is named without it rather than dropped.</summary>
        private static ParameterInfo[] SafeParameters(Func<ParameterInfo[]> read)
        {
            try { return read(); }
            catch (Exception ex) when (IsReflectionProblem(ex)) { return Array.Empty<ParameterInfo>(); }
        }

        private static string Parameters(IEnumerable<ParameterInfo> parameters)
        {
            var parts = new List<string>();
            foreach (ParameterInfo p in parameters)
            {
                var part = new StringBuilder();
                if (HasAttribute(p, "System.ParamArrayAttribute")) part.Append("params ");
                // One unresolvable parameter type must not discard the signature or the
                // reply: the parameter is named with its declared type name and the rest
                // of the list carries on.
                if (!ApiFormat.TryType(() => p.ParameterType, out Type parameterType))
                {
                    // The fallback writes the declared type name without ref or out prefixes and
                    // without a default value.
                    parts.Add(part.Append(ApiFormat.TypeOf(() => p.ParameterType)).Append(' ').Append(p.Name).ToString());
                    continue;
                }
                if (parameterType.IsByRef)
                    part.Append(p.IsOut ? "out " : p.IsIn ? "in " : "ref ");
                part.Append(ApiFormat.Type(parameterType)).Append(' ').Append(p.Name);
                if (SafeHasDefault(p))
                {
                    object? rawDefault = null;
                    try { rawDefault = p.RawDefaultValue; }
                    catch (Exception ex) when (IsReflectionProblem(ex)) { /* stays null */ }
                    // A ByRef parameter's default is formatted against its element type, since its
                    // own type is the reference type. An unreadable default is passed on as null.
                    part.Append(" = ").Append(ApiFormat.Constant(parameterType.IsByRef ? parameterType.GetElementType()! : parameterType, rawDefault));
                }
                parts.Add(part.ToString());
            }
            return string.Join(", ", parts);
        }

        private static bool SafeHasDefault(ParameterInfo p)
        {
            try { return p.HasDefaultValue; }
            catch (Exception ex) when (IsReflectionProblem(ex)) { return false; }
        }

        private static bool HasAttribute(ParameterInfo p, string attributeFullName)
        {
            // The attribute is matched by full name, for the same reason ObsoleteInfo matches by
            // name.
            try { return p.GetCustomAttributesData().Any(a => a.AttributeType.FullName == attributeFullName); }
            catch (Exception ex) when (IsReflectionProblem(ex)) { return false; }
        }

        /// <summary>Full name of the type that declares a member.</summary>
        private static string DeclaringName(MemberInfo m) => ApiFormat.Type(m.DeclaringType!, true);

        // ---------- obsolescence ----------

        private static (bool Obsolete, string? Note) ObsoleteInfo(MemberInfo member)
        {
            try
            {
                // Attributes are compared by name: the metadata is read as data, so the
                // attribute type is not the runtime's own ObsoleteAttribute.
                CustomAttributeData? a = member.GetCustomAttributesData()
                    .FirstOrDefault(x => x.AttributeType.FullName == "System.ObsoleteAttribute");
                if (a is null) return (false, null);
                // The first constructor argument, when present, is the message.
                string? message = a.ConstructorArguments.Count > 0 ? a.ConstructorArguments[0].Value as string : null;
                // An empty or whitespace-only message counts as no note, but the member still
                // counts as obsolete.
                return (true, string.IsNullOrWhiteSpace(message) ? null : message.Trim());
            }
            catch (Exception ex) when (IsReflectionProblem(ex)) { return (false, null); }
        }

        // ---------- type DTOs ----------

        private static ApiTypeDto TypeInfo(ApiCatalog catalog, Type type)
        {
            // The base chain ends at System.Object, which is not listed; an unresolvable
            // base is named and ends the chain.
            var baseTypes = new List<string>();
            // The walk starts at the type itself but only adds its bases. For A : B : C : object,
            // the list is B, C.
            for (Type? baseType = type; ; )
            {
                Type? next = SafeBase(baseType, out string? unresolvableBase);
                // An unresolvable base is named by ApiIssues.Unresolved rather than by a formatted
                // type. The chain stops there because nothing above it can be read.
                if (unresolvableBase is not null) { baseTypes.Add(unresolvableBase); break; }
                // The final System.Object base is left out of the listed chain.
                if (next is null || next.FullName == "System.Object") break;
                baseTypes.Add(ApiFormat.Type(next, true));
                baseType = next;
            }
            // A type whose interface list cannot be read (one unresolvable dependency) loses that one list, not the entry.
            List<string> interfaceNames;
            try
            {
                interfaceNames = type.GetInterfaces().Select(i => ApiFormat.Type(i, true))
                    .OrderBy(n => n, StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex))
            {
                // The single entry names what could not be resolved, in place of the real
                // interface list.
                interfaceNames = new List<string> { ApiIssues.Unresolved(ex) };
            }
            var (obsolete, obsoleteNote) = ObsoleteInfo(type);
            return new ApiTypeDto(ApiFormat.Type(type), ApiFormat.Type(type, true),
                type.Namespace ?? string.Empty, ApiFormat.Kind(type), type.Assembly.GetName().Name ?? string.Empty,
                baseTypes, interfaceNames,
                catalog.Summary(() => ApiXmlDocs.TypeId(type)), obsolete, obsoleteNote, ApiFormat.TypeSignature(type));
        }

        /// <summary>Compact reference for candidate and nested-type lists.</summary>
        private static ApiTypeRefDto TypeRef(ApiCatalog catalog, Type type) => new(
            ApiFormat.Type(type, true), ApiFormat.Kind(type),
            type.Assembly.GetName().Name ?? string.Empty,
            Truncate(catalog.Summary(() => ApiXmlDocs.TypeId(type)), MaxHitSummaryLength));

        // ---------- enum values ----------

        private static List<ApiEnumValueDto> EnumValues(ApiCatalog catalog, Type type, string? filter,
            bool includeObsolete, List<string> warnings)
        {
            var values = new List<ApiEnumValueDto>();
            // Only the literal fields are values; the instance storage field is excluded
            // by the flags.
            foreach (FieldInfo field in SafeList(() => type
                        .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                        .Where(f => f.IsLiteral).ToList(),
                        warnings, "enum values"))
            {
                // The enum value filter is the same case-insensitive substring match that is used
                // for members.
                if (filter is not null && field.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool obsolete = ObsoleteInfo(field).Obsolete;
                if (obsolete && !includeObsolete) continue; // see Collect(): hidden unless asked for
                object? raw = SafeConstant(field);
                values.Add(new ApiEnumValueDto(field.Name,
                    raw is null ? "?" : Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "?",
                    catalog.Summary(() => ApiXmlDocs.FieldId(field)),
                    obsolete));
            }
            return values;
        }

        // ---------- search ----------

        private static ApiDescribeResultDto SearchApi(ApiCatalog catalog, ApiExplorerRequest request)
        {
            ApiDescribeResultDto result = Start(catalog);
            List<ApiSearchEntry> index = catalog.SearchIndex();

            string needle = request.Search!;
            // Stems are de-duplicated so a repeated word does not add weight twice to the score.
            string[] words = ApiText.Stems(needle, true).Distinct().ToArray();
            // This is the raw needle with everything but a to z and 0 to 9 removed, so "Bolt-Group
            // 2" becomes "boltgroup2". A search made only of punctuation has neither words nor
            // this string, and it is rejected.
            string needleLower = Regex.Replace(needle.ToLowerInvariant(), "[^a-z0-9]", string.Empty);
            if (words.Length == 0 && needleLower.Length == 0)
                throw new ArgumentException("search has no usable words. Give words such as \"weld size\" or \"commit changes\".");

            var scored = new List<(ApiSearchEntry Entry, double Score)>();
            foreach (ApiSearchEntry entry in index)
            {
                double score = entry.Score(words, needleLower);
                // Only entries that scored above zero are ranked. Everything scored is kept, so
                // the truncation check can compare against it.
                if (score > 0) scored.Add((entry, score));
            }

            var hits = new List<ApiSearchHitDto>();
            foreach ((ApiSearchEntry entry, double score) in scored
                         .OrderByDescending(s => s.Score)
                         // Equal ranks: the shortest type name first, then full name and member name.
                         .ThenBy(s => s.Entry.Type.Name.Length)
                         .ThenBy(s => s.Entry.Type.FullName, StringComparer.Ordinal)
                         .ThenBy(s => s.Entry.Name, StringComparer.Ordinal))
            {
                // Obsolete types and members are held back unless the caller asked for them.
                if (!request.IncludeObsolete &&
                    (ObsoleteInfo(entry.Type).Obsolete ||
                     (entry.Member is not null && ObsoleteInfo(entry.Member).Obsolete)))
                    continue;
                // A hit whose description cannot be read is not offered.
                ApiSearchHitDto hit;
                // Building a hit formats the full member signature, which can fail on unresolvable
                // types.
                try { hit = HitFor(catalog, entry, score); }
                catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { continue; }
                hits.Add(hit);
                // At 50 hits the loop stops even if more entries scored.
                if (hits.Count >= MaxSearchHits) break;
            }

            result.Hits = hits;
            // Truncated needs both a full 50 hits and more scored entries than hits. Entries
            // skipped as obsolete or unreadable also count among the scored ones.
            result.Truncated = scored.Count > hits.Count && hits.Count >= MaxSearchHits;
            result.Message = hits.Count == 0
                ? "No type or member matched \"" + request.Search + "\". Try fewer or different words " +
                  "(the names are Tekla's, for example Weld, BoltGroup, Position, Profile)."
                : $"{hits.Count} hit(s) for \"{request.Search}\" (best first). Describe one with type (and member) for its full signatures and documentation. Source: {result.Source}.";
            return result;
        }

        private static ApiSearchHitDto HitFor(ApiCatalog catalog, ApiSearchEntry entry, double score)
        {
            string owner = ApiFormat.Type(entry.Type, true);
            switch (entry.Member)
            {
                case null:
                    return new ApiSearchHitDto(owner, null, ApiFormat.Kind(entry.Type),
                        ApiFormat.TypeSignature(entry.Type), Truncate(entry.Summary, MaxHitSummaryLength), Math.Round(score, 1));
                case PropertyInfo p:
                    return Hit(owner, p.Name, "property", PropertyMember(catalog, p).Signature, entry, score);
                case MethodInfo m:
                    return Hit(owner, m.Name, "method", MethodMember(catalog, m).Signature, entry, score);
                case FieldInfo f when ApiFormat.IsEnum(entry.Type):
                    // Enum values are shown as Name = value in invariant culture, with no type
                    // prefix.
                    return Hit(owner, f.Name, "enumValue", f.Name + " = " + Convert.ToString(SafeConstant(f), CultureInfo.InvariantCulture), entry, score);
                case FieldInfo f:
                    return Hit(owner, f.Name, "field", FieldMember(catalog, f).Signature, entry, score);
                case EventInfo e:
                    return Hit(owner, e.Name, "event", EventMember(catalog, e).Signature, entry, score);
                case Type t:
                    // A nested type found as a member is reported under its outer type, with the
                    // nested type's own signature.
                    return Hit(owner, t.Name, "nestedType", ApiFormat.TypeSignature(t), entry, score);
                default:
                    return Hit(owner, entry.Name, "member", entry.Name, entry, score);
            }
        }

        private static ApiSearchHitDto Hit(string type, string member, string kind, string signature, ApiSearchEntry entry, double score) =>
            new(type, member, kind, signature, Truncate(entry.Summary, MaxHitSummaryLength), Math.Round(score, 1));

        // ---------- shared ----------

        private static ApiDescribeResultDto Start(ApiCatalog catalog) => new()
        {
            Source = catalog.Source,
            Assemblies = catalog.Assemblies,
            Warnings = catalog.Warnings.ToList(),
        };

        internal static string? Truncate(string? text, int max)
        {
            if (text is null || text.Length <= max) return text;
            // Breaks at the last word boundary that still fits, so documentation is never
            // cut inside a word.
            int cut = text.LastIndexOf(' ', max - 1);
            // With max 200, a last space at position 150 gives a cut at 150 and "..." after it. A
            // last space at 80 is not past max / 2, so the text is cut at exactly 200 characters
            // instead. The result can therefore be up to max plus the three dots.
            return text.Substring(0, cut > max / 2 ? cut : max).TrimEnd() + "...";
        }

        /// <summary>The one documentation cap every reply goes through (member, enum and hit text).</summary>
        internal static string? CapSummary(string? text) => Truncate(text, MaxSummaryLength);
    }
}
