using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

public static class ScriptCompiler
{
    public const string ScriptFileName = "script.csx";

    /// <summary>The message shown when no Tekla installation is found.</summary>
    public const string NoInstallationWarning = "No Tekla Structures installation was found (teklaBinPath), so Tekla types will not compile: the server ships no Tekla assemblies and compiles against the installed ones.";

    public static readonly IReadOnlyList<string> DefaultImports = new[]
    {
        "System", "System.Linq", "System.Collections", "System.Collections.Generic",
        "Tekla.Structures", "Tekla.Structures.Model", "Tekla.Structures.Geometry3d",
    };

    public static readonly IReadOnlyList<string> TeklaAssemblyNames = new[]
    {
        "Tekla.Structures", "Tekla.Structures.Model", "Tekla.Structures.Drawing",
        "Tekla.Structures.Datatype", "Tekla.Structures.Catalogs",
        "Tekla.Common.Geometry", "Tekla.Common.Geometry.Primitives", "Tekla.Common.Geometry.Algorithms",
        "Tekla.Common.Geometry.Shapes", "Tekla.Common.Geometry.Shapes.Tools", "Tekla.Common.Geometry.Topology",
    };

    /// <summary>
    /// Name key for the "did you mean" hint, ignoring underscores and case.
    /// </summary>
    internal static string NormalizeName(string s)
    {
        return s.Replace("_", string.Empty).ToUpperInvariant();
    }

    /// <summary>The Tekla assemblies the server's scripts compile against (name -> file, the active installation wins).</summary>
    public static Dictionary<string, string> InstalledTeklaFiles()
    {
        return TeklaInstalledAssemblies.FindAll(TeklaInstalledAssemblies.BinFolder(), TeklaAssemblyNames);
    }

    /// <summary>The installed Tekla folders, active installation first.</summary>
    public static List<string> ReferenceFolders()
    {
        return TeklaInstalledAssemblies.Folders(TeklaInstalledAssemblies.BinFolder()).ToList();
    }

    /// <summary>MSCORLIB / System / System.Core / netstandard facades.</summary>
    public static List<MetadataReference> FrameworkReferences()
    {
        var references = new List<MetadataReference>
        {
            MetadataReference.CreateFromFile(typeof(object).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(Uri).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(System.Linq.Enumerable).Assembly.Location),
        };

        // netstandard.dll sits either next to mscorlib or in its Facades folder.
        var frameworkFolder = Path.GetDirectoryName(typeof(object).Assembly.Location) ?? string.Empty;
        // The first netstandard.dll found is the only one referenced. Adding both copies would
        // give duplicate assembly definitions.
        foreach (var candidate in new[] { Path.Combine(frameworkFolder, "netstandard.dll"), Path.Combine(frameworkFolder, "Facades", "netstandard.dll") })
        {
            if (!File.Exists(candidate))
            {
                continue;
            }
            references.Add(MetadataReference.CreateFromFile(candidate));
            break;
        }

        return references;
    }

    public static ScriptCompilation Compile(string code, IReadOnlyDictionary<string, string> teklaFiles, Type globalsType, IReadOnlyList<string>? probeFolders = null, bool emit = true)
    {
        var references = FrameworkReferences();
        references.AddRange(teklaFiles.Values.Select(path => MetadataReference.CreateFromFile(path)));

        var options = ScriptOptions.Default
            .WithReferences(references)
            .WithImports(DefaultImports)
            // Scripts are read as code under review, not as an installer: #r/#load are not compiled.
            .WithMetadataResolver(new NoDirectiveMetadataResolver(probeFolders ?? Array.Empty<string>()))
            .WithSourceResolver(new NoSourceResolver())
            .WithAllowUnsafe(false)
            .WithCheckOverflow(false)
            .WithEmitDebugInformation(true)
            .WithFilePath(ScriptFileName) // column numbers refer to script.csx, like the executed debug info
            .WithFileEncoding(Encoding.UTF8)
            .WithOptimizationLevel(OptimizationLevel.Debug);

        // Latest lets scripts use the newest syntax that the Roslyn package in use supports.
        var languageVersionOptions = options.WithLanguageVersion(LanguageVersion.Latest);

        var script = CSharpScript.Create<object>(code, languageVersionOptions, globalsType);
        var compilation = script.GetCompilation();

        // GetDiagnostics() misses a handful of declaration errors (CS0021) that only Emit reports.
        var diagnostics = compilation.GetDiagnostics().ToList();
        // Emit runs only when the cheaper GetDiagnostics pass found no errors. Without this guard
        // a broken script would be emitted for nothing, and the list would double up on the same
        // errors.
        if (emit && !diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
        {
            using var pe = new MemoryStream();
            var emitResult = compilation.Emit(pe);
            // Emit reports many of the same diagnostics GetDiagnostics already returned. Only new
            // ones are added, so the same message is never shown twice.
            diagnostics.AddRange(emitResult.Diagnostics.Where(d => !diagnostics.Contains(d)));
        }

        // Errors sort ahead of warnings because Error is greater than Warning in
        // DiagnosticSeverity. Within each severity, diagnostics follow source position, and at
        // most 50 are kept so a badly broken script still yields a short reply.
        var dtos = diagnostics
            .Where(d => d.Severity is DiagnosticSeverity.Error or DiagnosticSeverity.Warning)
            .OrderByDescending(d => d.Severity)
            .ThenBy(d => d.Location.SourceSpan.Start)
            .Take(50)
            .Select(d => ToDto(d, compilation))
            .ToList();

        // Success depends on the full diagnostic list, not on the 50 kept for display, so an error
        // cut from the list still marks the compilation as failed.
        return new ScriptCompilation(script, compilation, dtos, !diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error));
    }

    private static ScriptDiagnosticDto ToDto(Diagnostic diagnostic, Compilation compilation)
    {
        int? line = null;
        int? column = null;
        if (diagnostic.Location.IsInSource)
        {
            var span = diagnostic.Location.GetLineSpan();
            line = span.StartLinePosition.Line + 1;
            column = span.StartLinePosition.Character + 1;
        }

        var message = diagnostic.GetMessage(CultureInfo.InvariantCulture);
        // CS0656: an expression the compiler cannot resolve at compile time becomes a RuntimeBinder call.
        if (diagnostic.Id == "CS0656" && message.Contains("RuntimeBinder"))
        {
            // The original compiler text is kept in parentheses after the explanation.
            message = "dynamic is not allowed in scripts (it bypasses the source review); use typed variables. (" + message + ")";
        }
        else if (diagnostic.Id == "CS0227")
        {
            // CS0227 points at the `unsafe { ... }` block, not at the first pointer use inside it,
            // and the LLM optimises away the very use that looks suspicious: generic message.
            message = "Unsafe code is not allowed in scripts. (" + message + ")";
        }
        else
        {
            // CS0117 spells out the identifier it holds: the operator swapped an enum <-> enum-by-name
            // (DSTV_LOCATION enum -> DSTV_LOCATION_x, DSTV_LOCATION_x -> DSTV_LOCATION, ...).
            var enumHint = diagnostic.Id == "CS0117" ? EnumMemberHint(diagnostic, compilation) : null;
            if (enumHint != null)
            {
                message += " " + enumHint;
            }
            else if (diagnostic.Id is "CS0117" or "CS1061")
            {
                // No hint existed for wrong Tekla type members either: the operator copied a member
                // from another Tekla class and bounced between classes (Beam has Equals but no
                // ToString; Project was called as a function; ...).
                var memberHint = TeklaMemberHint(diagnostic, compilation);
                if (memberHint != null)
                {
                    message += " " + memberHint;
                }
            }
            else if (diagnostic.Id == "CS0246")
            {
                // Only the default namespaces are imported, so short names resolve only there.
                var namespaceHint = TypeNamespaceHint(diagnostic, compilation);
                if (namespaceHint != null)
                {
                    message += " " + namespaceHint;
                }
            }
        }

        return new ScriptDiagnosticDto(
            diagnostic.Severity == DiagnosticSeverity.Error ? "error" : "warning",
            diagnostic.Id,
            message,
            line,
            column);
    }

    /// <summary>
    /// CS0117 on `Enum.MEMBER` naming the actual identifier of the enum ("DATABASE.EXIST without an
    /// underscore is not valid."): the operator rewrote enum spellings several times in a row,
    /// and the message plus the enum's constant names let it stop guessing.
    /// </summary>
    private static string? EnumMemberHint(Diagnostic diagnostic, Compilation compilation)
    {
        try
        {
            var tree = diagnostic.Location.SourceTree;
            var memberAccess = tree?.GetRoot().FindNode(diagnostic.Location.SourceSpan).FirstAncestorOrSelf<MemberAccessExpressionSyntax>();
            if (tree == null || memberAccess == null)
            {
                return null;
            }

            var model = compilation.GetSemanticModel(tree);
            // This applies only when the left side names an enum type itself. Instance accesses
            // fall through to TeklaMemberHint.
            if (model.GetSymbolInfo(memberAccess.Expression).Symbol is not INamedTypeSymbol enumType || enumType.TypeKind != TypeKind.Enum)
            {
                return null;
            }

            var wanted = memberAccess.Name.Identifier.ValueText;
            var members = enumType.GetMembers().OfType<IFieldSymbol>().Where(f => f.IsConst).Select(f => f.Name).ToList();
            // The same key can match a differently spelled member. For example, DATABASE_EXIST and
            // DataBaseExist both normalise to DATABASEEXIST. Only the first such member is
            // suggested.
            var closest = members.FirstOrDefault(n => NormalizeName(n) == NormalizeName(wanted));
            // distant names share only a word or two with the wrong one ("PART_POSITION_CENTERLINE" ->
            // CENTER_LINE, CONTOUR_POLYBEAM_NODE: CENTER|LINE, NODE | CONTOUR|POLYBEAM|NODE)
            var words = wanted.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 2).Select(w => w.ToUpperInvariant()).ToList();
            var matching = members.Where(n => words.Any(w => n.ToUpperInvariant().Contains(w))).ToList();
            var candidates = matching.Count > 0 ? matching : members;
            // ModelObjectEnum is the Tekla API's "what kind of object is this" enum; scripts reach for
            // it to test a class (obj.GetType() == typeof(Part), the ContourPlate referee) even though
            // the constants are specific types (PART, CONTOUR_PLATE, BE_BOLT_BOLTED_BOLT).
            var classHint = enumType.Name == "ModelObjectEnum" && closest == null
                ? " For a class or base class (every Part, ContourPlate, BoltGroup) use GetAllObjectsWithType(new[] { typeof(Part) })."
                : string.Empty;
            // The hint has up to three parts: an optional exact suggestion, then up to 40 names
            // with a trailing ", ..." when more exist, then the class hint that applies only to
            // ModelObjectEnum.
            return (closest == null ? string.Empty : "Did you mean " + enumType.Name + "." + closest + "? ")
                + enumType.Name + " " + (matching.Count > 0 ? "names like it" : "has") + ": " + string.Join(", ", candidates.Take(40)) + (candidates.Count > 40 ? ", ..." : string.Empty) + "."
                + classHint;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// CS0117/CS1061 on a Tekla type member ("Beam does not contain a definition for ToString").
    /// The operator ported members between Tekla classes on assumption (Beam.Equals exists,
    /// ToString does not; Project() is a method, not a delegate...). The hint names the public members
    /// closest to the call so it stops bouncing between classes.
    /// </summary>
    private static string? TeklaMemberHint(Diagnostic diagnostic, Compilation compilation)
    {
        try
        {
            var tree = diagnostic.Location.SourceTree;
            var memberAccess = tree?.GetRoot().FindNode(diagnostic.Location.SourceSpan).FirstAncestorOrSelf<MemberAccessExpressionSyntax>();
            if (tree == null || memberAccess == null)
            {
                return null;
            }

            var model = compilation.GetSemanticModel(tree);
            // A static access like Beam.X resolves to the type itself as the symbol. An instance
            // access like beam.X resolves through the expression's type, so both lookups are
            // tried.
            var type = model.GetSymbolInfo(memberAccess.Expression).Symbol as INamedTypeSymbol ?? model.GetTypeInfo(memberAccess.Expression).Type as INamedTypeSymbol;
            // Only types whose full name starts with "Tekla." get this hint. Enums are left to
            // EnumMemberHint.
            if (type == null || type.TypeKind == TypeKind.Enum || !type.ToDisplayString().StartsWith("Tekla.", StringComparison.Ordinal))
            {
                return null;
            }

            var names = new SortedSet<string>(StringComparer.Ordinal);
            // The walk goes up the base types and stops before System.Object, so inherited Tekla
            // members are listed but Equals and ToString from object are not.
            for (var current = type; current != null && current.SpecialType != SpecialType.System_Object; current = current.BaseType)
            {
                foreach (var member in current.GetMembers())
                {
                    if (member.DeclaredAccessibility == Accessibility.Public
                        && !member.IsImplicitlyDeclared
                        && (member is IPropertySymbol || member is IFieldSymbol || member is IMethodSymbol { MethodKind: MethodKind.Ordinary }))
                    {
                        names.Add(member.Name);
                    }
                }
            }

            if (names.Count == 0)
            {
                return null;
            }

            var wanted = memberAccess.Name.Identifier.ValueText;
            // The pattern splits a camel-case name into words. For example, GetSolidProfile gives
            // Get, Solid and Profile, and XMLNode gives XML and Node. Words of two letters or
            // fewer are dropped.
            var words = System.Text.RegularExpressions.Regex.Matches(wanted, "[A-Z]?[a-z]+|[A-Z]+(?![a-z])")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).Where(w => w.Length > 2).ToList();
            var matching = names.Where(n => words.Any(w => n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Members sharing a word with the wrong name come first, then the rest. Both groups
            // keep ordinal order from the sorted set, and only the first 40 are shown.
            var candidates = matching.Concat(names.Except(matching)).Take(40).ToList();
            return type.Name + " has: " + string.Join(", ", candidates) + (names.Count > candidates.Count ? ", ..." : string.Empty)
                + ". obdedor_describe_api shows a type's members with their signatures.";
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? TypeNamespaceHint(Diagnostic diagnostic, Compilation compilation)
    {
        try
        {
            var tree = diagnostic.Location.SourceTree;
            var node = tree?.GetRoot().FindNode(diagnostic.Location.SourceSpan);
            // The diagnostic span can cover a qualified or generic name. In that case the first
            // simple name inside it is used.
            var name = node is SimpleNameSyntax n ? n : node?.DescendantNodesAndSelf().OfType<SimpleNameSyntax>().FirstOrDefault();
            if (name == null)
            {
                return null;
            }

            var ident = name.Identifier.ValueText;
            var found = new List<string>();
            void Walk(INamespaceSymbol ns)
            {
                foreach (var member in ns.GetMembers())
                {
                    // Once five matches are found, the walk stops at every level. This bounds the
                    // search over large Tekla namespace trees.
                    if (found.Count >= 5)
                    {
                        return;
                    }
                    if (member is INamespaceSymbol ins)
                    {
                        Walk(ins);
                    }
                    else if (member is INamedTypeSymbol t && t.Name == ident && t.DeclaredAccessibility == Accessibility.Public)
                    {
                        found.Add(t.ToDisplayString());
                    }
                }
            }
            // Only the top-level Tekla namespace is searched, so the hint never points at a System
            // or other type with the same name.
            var tekla = compilation.GlobalNamespace.GetNamespaceMembers().FirstOrDefault(n => n.Name == "Tekla");
            if (tekla != null)
            {
                Walk(tekla);
            }
            // Distinct guards against the same display name arriving from more than one referenced
            // assembly.
            return found.Count == 0 ? null : "In the Tekla API it is " + string.Join(" or ", found.Distinct()) + ": write the full name (scripts import only a few namespaces).";
        }
        catch (Exception)
        {
            return null;
        }
    }

    // References are resolved only from the installed Tekla folders the server enumerates itself.
    private sealed class NoDirectiveMetadataResolver : MetadataReferenceResolver
    {
        private readonly IReadOnlyList<string> _probeFolders;

        public NoDirectiveMetadataResolver(IReadOnlyList<string> probeFolders)
        {
            _probeFolders = probeFolders;
        }

        /// <summary>
        /// Missing assemblies are probed only when folders were supplied. An empty list turns off
        /// resolution of transitive references entirely.
        /// </summary>
        public override bool ResolveMissingAssemblies => _probeFolders.Count > 0;

        public override ImmutableArray<PortableExecutableReference> ResolveReference(string reference, string? baseFilePath, MetadataReferenceProperties properties)
        {
            // #r is compiled as a syntax error, so this is normally unreachable.
            return ImmutableArray<PortableExecutableReference>.Empty;
        }

        public override PortableExecutableReference? ResolveMissingAssembly(MetadataReference definition, AssemblyIdentity referenceIdentity)
        {
            foreach (var folder in _probeFolders)
            {
                // Only a file named exactly after the assembly, with a .dll extension, is
                // accepted. The first folder that has it wins, so folder order decides which
                // installation is used.
                var candidate = Path.Combine(folder, referenceIdentity.Name + ".dll");
                if (File.Exists(candidate))
                {
                    return MetadataReference.CreateFromFile(candidate);
                }
            }

            return null;
        }

        /// <summary>
        /// Equality is by instance, so two resolvers with the same folders never count as equal.
        /// </summary>
        public override bool Equals(object? other) => ReferenceEquals(other as NoDirectiveMetadataResolver, this);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    }

    // Refuses #load.
    private sealed class NoSourceResolver : SourceReferenceResolver
    {
        /// <summary>
        /// Returning null from both methods makes every #load unresolvable, so OpenRead is not
        /// normally reached.
        /// </summary>
        public override string? NormalizePath(string path, string? baseFilePath) => null;

        public override string? ResolveReference(string path, string? baseFilePath) => null;

        public override Stream OpenRead(string resolvedPath) => throw new FileNotFoundException("#load is not supported in obdedor_run_script.", resolvedPath);

        /// <summary>
        /// All NoSourceResolver instances behave the same, so they compare equal and share one
        /// constant hash.
        /// </summary>
        public override bool Equals(object? other) => other is NoSourceResolver;

        public override int GetHashCode() => 17;
    }
}
