using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The set of API types the explorer can see, with their documentation and a way to
/// look a type up by name.
///
/// <para>
/// There is exactly ONE type graph: the installed assemblies, read as metadata
/// (<c>MetadataLoadContext</c>), so no code runs, and the installed XML documentation.
/// The catalog lists only what the installed Tekla produced, loaded from its assemblies;
/// when an assembly cannot be located, that is reported rather than papered over with a
/// bundled copy.
/// </para>
/// </summary>
internal sealed class ApiCatalog : IDisposable
{
    /// <summary>A lock for callers that share this catalog.</summary>
    public object Gate { get; } = new();

    private static ApiCatalog? _instance;
    private static readonly object CreateLock = new();

    private readonly MetadataLoadContext _context;
    private readonly List<Type> _types = new();
    private readonly Dictionary<string, List<Type>> _byFullName = new(StringComparer.OrdinalIgnoreCase);
    private readonly ApiXmlDocs _docs;
    private List<ApiSearchEntry>? _searchIndex;

    /// <summary>Where the catalog's types were read from: "installed".</summary>
    public string Source { get; }

    /// <summary>The assemblies the catalog loaded. <c>Path</c> is each file's location on disk.</summary>
    public IReadOnlyList<ApiAssemblyDto> Assemblies { get; }

    /// <summary>What could not be loaded, said once — not repeated on every lookup.</summary>
    public IReadOnlyList<string> Warnings { get; }

    private ApiCatalog(MetadataLoadContext context, string source, IReadOnlyList<ApiAssemblyDto> assemblies,
        List<string> warnings, ApiXmlDocs docs)
    {
        _context = context;
        Source = source;
        Assemblies = assemblies;
        Warnings = warnings;
        _docs = docs;
    }

    /// <summary>
    /// The process-wide catalog over the INSTALLED Tekla's assemblies — the one type
    /// graph, read as metadata, never loaded into the process.
    /// </summary>
    public static ApiCatalog Get()
    {
        // Creation runs under the lock so concurrent first callers share one catalog and one
        // metadata context.
        lock (CreateLock)
        {
            if (_instance is null)
            {
                _instance = Create(TeklaInstalledAssemblies.BinFolder());
                // The handler is registered once, with the instance, so the context is released at
                // process exit even though callers never dispose the shared catalog.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try { _instance?.Dispose(); } catch { /* the process is going */ }
                };
            }
            return _instance;
        }
    }

    /// <summary>Builds the catalog over the installed folder; a seam, so a caller can name another root. Throws when there is no installation to read.</summary>
    internal static ApiCatalog Create(string? installedFolder)
    {
        var warnings = new List<string>();

        if (TeklaInstalledAssemblies.Find(installedFolder, "Tekla.Structures.Model") is null)
        {
            // No installation to read — and no bundled copy to stand in with. Fail with
            // the fix, not a silent empty API.
            throw new InvalidOperationException(
                $"No Tekla Structures installation was found: teklaBinPath ('{installedFolder ?? "not set"}') holds no Tekla.Structures.Model.dll. " +
                "The explorer reads the installed Tekla's own assemblies (the server ships none); start Tekla Structures or set teklaBinPath. " +
                "Trimble's Open API reference is online at https://developer.tekla.com/doc/tekla-structures/2026/tekla-structures-64304.");
        }

        // Every named assembly the server knows, resolved from the INSTALLED folder. Listed
        // as found so the list of loaded assemblies reports where each one actually is.
        var located = new List<(string Name, string Path, string Origin)>();
        foreach (var name in ApiExplorer.AssemblyNames)
        {
            var found = TeklaInstalledAssemblies.Find(installedFolder, name);
            if (found is not null)
            {
                located.Add((name, found, "installed"));
                continue;
            }
            warnings.Add($"{name}.dll was not found in the Tekla installation, so its types are missing from the explorer.");
        }

        // The files a referenced assembly may be resolved from, by name: the located
        // assemblies, the Tekla and Trimble files of the installation's folders, the shared
        // runtime, the other files of those folders (never their own mscorlib), and the
        // server's own folder. The first file found for a name wins.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void addFile(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            // The first file added for a name wins, so the order of the addFile loops below sets
            // the precedence among same-named files.
            if (!paths.ContainsKey(name)) paths[name] = file;
        }
        foreach (var entry in located) addFile(entry.Path);
        var folderFiles = TeklaInstalledAssemblies.Folders(installedFolder)
            .SelectMany(folder => Directory.GetFiles(folder, "*.dll"))
            .ToArray();
        foreach (var file in folderFiles.Where(f => IsTeklaFile(Path.GetFileName(f)))) addFile(file);
        foreach (var file in Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll")) addFile(file);
        // Any file in the installation's folders resolves here, after the Tekla files and the
        // runtime; a folder's own mscorlib is skipped so the core library always comes from the
        // runtime directory added just before.
        foreach (var file in folderFiles)
            if (!Path.GetFileName(file).StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase)) addFile(file);

        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            addFile(file);

        var resolver = new PathAssemblyResolver(paths.Values);
        // The core assembly is named "mscorlib" because the installed assemblies target .NET
        // Framework; the resolver must hold an mscorlib, which the runtime directory supplies.
        var context = new MetadataLoadContext(resolver, coreAssemblyName: "mscorlib");
        try
        {
            var assemblies = new List<ApiAssemblyDto>();
            var types = new List<Type>();
            foreach (var (name, path, origin) in located)
            {
                Assembly asm;
                try { asm = context.LoadFromAssemblyPath(path); }
                catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException or IOException)
                {
                    warnings.Add($"{name}.dll could not be read ({ex.Message}); it is skipped.");
                    continue;
                }

                // What is reported as loaded is read FROM the file it loaded — the file on
                // disk is the verifiable thing; a claim is not.
                string? fileVersion = null;
                try { fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { /* no version record; the list still shows the file */ }
                assemblies.Add(new ApiAssemblyDto(name, origin, path, asm.GetName().Version?.ToString() ?? "?", fileVersion));

                try { types.AddRange(asm.GetExportedTypes()); }
                catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or ReflectionTypeLoadException or TypeLoadException)
                {
                    warnings.Add($"The public types of {name}.dll could not be listed completely ({ex.Message}).");
                    if (ex is ReflectionTypeLoadException rt)
                        types.AddRange(rt.Types.Where(t => t is not null && t.IsVisible));
                }
            }
            // An empty catalog is an error, not a silent result; the warnings gathered so far
            // become the message so the cause is visible.
            if (assemblies.Count == 0 || types.Count == 0)
                throw new InvalidOperationException(
                    "No Tekla types could be read from the reference assemblies. "
                    + string.Join(" ", warnings));

            // The descriptions come from the installation's XML documentation files, loaded
            // once; every member description read afterwards is a dictionary lookup. A
            // missing documentation file is announced once — it changes how every member
            // is described.
            var docFiles = TeklaInstalledAssemblies.DocumentationFiles(assemblies.Select(a => a.Path));
            var docs = ApiXmlDocs.Load(docFiles);
            warnings.AddRange(docs.Problems);
            // An assembly counts as documented only when an XML file with the same path and a .xml
            // extension is among the documentation files found.
            var withoutDocs = assemblies.Where(a => !docFiles.Contains(Path.ChangeExtension(a.Path, ".xml"),
                StringComparer.OrdinalIgnoreCase)).Select(a => a.Name).ToList();
            if (withoutDocs.Count > 0)
                warnings.Add($"The installation has no XML documentation for {string.Join(", ", withoutDocs)}, " +
                    "so those members have no descriptions; read them in Trimble's online reference: " +
                    "https://developer.tekla.com/doc/tekla-structures/2026/tekla-structures-64304");

            var catalog = new ApiCatalog(context, "installed", assemblies, warnings, docs);
            // Distinct drops a type listed twice, such as one reported by both a partial load and
            // a later path; only visible types are kept.
            catalog._types.AddRange(types.Where(t => t.IsVisible).Distinct());
            catalog.BuildLookup();
            return catalog;
        }
        catch
        {
            context.Dispose();
            throw;
        }
    }

    /// <summary>Whether a file name is one of Tekla's or Trimble's own assemblies.</summary>
    private static bool IsTeklaFile(string fileName)
        => fileName.StartsWith("Tekla.", StringComparison.OrdinalIgnoreCase)
        || fileName.StartsWith("Trimble.", StringComparison.OrdinalIgnoreCase);

    // ----------------------------------------------------------------------
    /// <summary>
    /// One member's description from the INSTALLED documentation, capped; null when the
    /// member's id cannot be read.
    /// </summary>
    public string? Summary(Func<string> docId)
    {
        // The id is built lazily inside the try, so a reflection failure while forming it yields
        // null instead of an exception.
        try { return ApiExplorer.CapSummary(_docs.Summary(docId.Invoke())); }
        catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { return null; }
    }

    /// <summary>Fully-qualified name with nesting on the outer type, dotted: "Tekla.Structures.Model.Part.PartType".</summary>
    private static string Key(Type t)
        => Regex.Replace((t.FullName ?? t.Name).Replace('+', '.'), @"`\d+", string.Empty);

    /// <summary>
    /// Several types may share one key, for example generic types differing only in arity, so each
    /// key holds a list.
    /// </summary>
    private void BuildLookup()
    {
        foreach (var t in _types)
        {
            var key = Key(t);
            if (!_byFullName.TryGetValue(key, out var list))
                _byFullName[key] = list = new List<Type>();
            list.Add(t);
        }
    }

    /// <summary>
    /// Result of a type lookup: the matching types, and — when one of several was preferred —
    /// the others that share its short name.
    /// </summary>
    public sealed record LookupResult(
        IReadOnlyList<Type> Candidates,
        IReadOnlyList<Type> AlsoNamed)
    {
        public LookupResult(IReadOnlyList<Type> candidates) : this(candidates, Array.Empty<Type>()) { }
    }

    /// <summary>
    /// Looks a type up by full or short name.
    /// <para>Single match → <c>Candidates</c> has one item. Multiple → several. Zero → empty.</para>
    /// <para>
    /// "Outer+Nested" and "Outer.Nested" name the same type. When a plain short name matches
    /// several types and exactly one of them is top-level, that one is the answer. When the
    /// public Tekla API holds exactly one of several matches, it is the answer and the other
    /// matches are listed in <c>AlsoNamed</c>, so the choice is never made by hiding them.
    /// </para>
    /// </summary>
    public LookupResult Lookup(string name)
    {
        var n = name.Trim();
        if (n.StartsWith("global::", StringComparison.Ordinal)) n = n.Substring(8);

        // Normalize nested types: both separators refer to the same CLR nested type, so "Outer.Nested"
        // resolves to the "Outer+Nested" entry the index holds. Strip generic arity and type arguments too.
        n = Regex.Replace(n.Replace('+', '.'), @"(`\d+)|(<[^>]*>)", string.Empty).Trim('.', ' ');
        // A name that normalizes to nothing, such as "<T>", matches nothing instead of every type.
        if (n.Length == 0) return new LookupResult(Array.Empty<Type>());

        // Exact full name first.
        if (_byFullName.TryGetValue(n, out var exact) && exact.Count == 1)
            return new LookupResult(exact);

        // Then by suffix ("Point" matches "Tekla.Structures.Geometry3d.Point").
        var suffix = "." + n;
        // Ordinal ordering by key makes the candidate order repeatable between calls.
        var suffixMatches = _types
            .Where(t => Key(t).EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Key(t), n, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => Key(t), StringComparer.Ordinal)
            .ToList();

        // A single plain name that matches several types means the one top-level type among them.
        if (suffixMatches.Count > 1 && n.IndexOf('.') < 0)
        {
            var topLevel = suffixMatches.Where(t => !t.IsNested).ToList();
            if (topLevel.Count == 1) return new LookupResult(topLevel);
        }
        if (suffixMatches.Count > 1)
        {
            // Several namespaces define the same short name. Types in an "Internal" namespace are
            // dropped, unless nothing else is left.
            var publicCopies = suffixMatches.Where(t => (t.Namespace ?? string.Empty).IndexOf("Internal", StringComparison.Ordinal) < 0).ToList();
            // When every match lives in an "Internal" namespace, the list is left as it was rather
            // than emptied.
            if (publicCopies.Count > 0) suffixMatches = publicCopies;
        }
        if (suffixMatches.Count > 1 && n.IndexOf('.') < 0)
        {
            // The preferred type is returned, but the rest are reported in AlsoNamed so the caller
            // sees the choice.
            var preferred = suffixMatches.Where(IsPublicTeklaApi).ToList();
            if (preferred.Count == 1)
                return new LookupResult(preferred, suffixMatches.Where(t => t != preferred[0]).ToList());
        }
        return new LookupResult(suffixMatches);
    }

    private static bool IsPublicTeklaApi(Type type)
    {
        var ns = type.Namespace ?? string.Empty;
        // Both the exact root namespace and its children qualify; any namespace segment containing
        // "Internal" or starting with "Render" disqualifies the type.
        if (ns != "Tekla.Structures" && !ns.StartsWith("Tekla.Structures.", StringComparison.Ordinal)) return false;
        return ns.Split('.').All(part => part.IndexOf("Internal", StringComparison.OrdinalIgnoreCase) < 0 &&
                                         !part.StartsWith("Render", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A handful of type names closest to the query by containment and edit distance.
    /// Reported — not substituted — when lookup finds nothing, and never used to choose among
    /// real candidates.
    /// </summary>
    public IReadOnlyList<string> ClosestNames(string name)
    {
        // Only the last dotted segment is compared; an input ending in '.' gives an empty segment
        // and no suggestions.
        var key = Regex.Replace(name.Replace('+', '.'), @"`\d+", string.Empty);
        var simple = key.Substring(key.LastIndexOf('.') + 1);
        if (simple.Length == 0) return Array.Empty<string>();

        var byName = _types
            .Where(t => t.Name.IndexOf(simple, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(t => Math.Abs(t.Name.Length - simple.Length))
            .ThenBy(t => t.Name, StringComparer.Ordinal)
            .Select(Key)
            .Take(6)
            .ToList();

        // Within an edit distance that grows with the length of the name.
        var limit = Math.Max(2, simple.Length / 3);
        var byDistance = _types
            .Select(t => (T: t, D: Distance(t.Name.ToLowerInvariant(), simple.ToLowerInvariant())))
            .Where(p => p.D <= limit)
            .OrderBy(p => p.D)
            .ThenBy(p => p.T.Name, StringComparer.Ordinal)
            .Select(p => Key(p.T))
            .Take(6)
            .ToList();

        // Containment matches come first, then distance matches; duplicates are removed and at
        // most 8 names are returned.
        return byName.Concat(byDistance)
            .Distinct(StringComparer.Ordinal)
            .Take(8)
            .ToList();
    }

    private static int Distance(string a, string b)
    {
        // Lengths that differ by more than 6 cannot fall within any limit used here for short
        // names, so 99 returns early instead of filling the table.
        if (Math.Abs(a.Length - b.Length) > 6) return 99;
        // Two rows of the Levenshtein table are kept and swapped, so memory is proportional to b's
        // length only.
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // After the final swap, prev holds the last computed row.
        return prev[b.Length];
    }

    // ------------------------------------------------------------------
    // Search index. Every type plus its public declared members, each with its summary.
    // Built once, on first search.
    // ------------------------------------------------------------------

    /// <summary>
    /// The search index; a member that cannot be read is skipped, never the whole search.
    /// </summary>
    public List<ApiSearchEntry> SearchIndex()
        => _searchIndex ?? ApiIssues.Quiet(BuildSearchIndex);

    private List<ApiSearchEntry> BuildSearchIndex()
    {
        // A second check inside the builder returns an index that was already stored.
        if (_searchIndex is not null) return _searchIndex;
        // The capacity is a guess of about 12 entries per type to limit list growth.
        var entries = new List<ApiSearchEntry>(_types.Count * 12);

        foreach (var type in _types)
        {
            HashSet<string> typeStems;
            try
            {
                var simpleName = type.Name.Split('`')[0];
                var typeSummary = Summary(() => ApiXmlDocs.TypeId(type));
                var typeEntry = new ApiSearchEntry(type, null, simpleName, typeSummary, new HashSet<string>());
                // Every member entry of this type shares the type entry's stem set instance.
                typeStems = typeEntry.NameStems;
                entries.Add(typeEntry);
            }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { continue; /* unreadable type: skip it */ }

            MemberInfo[] members;
            try
            {
                // DeclaredOnly keeps inherited members out, so each member is indexed once, under
                // the type that declares it.
                members = type.GetMembers(BindingFlags.Public | BindingFlags.Static |
                                          BindingFlags.Instance | BindingFlags.DeclaredOnly);
            }
            catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { continue; }

            foreach (var member in members)
            {
                try
                {
                    // Accessors and other special-name methods are dropped because their property
                    // or event is indexed; operators are kept.
                    if (member is MethodInfo mi && mi.IsSpecialName &&
                        !mi.Name.StartsWith("op_", StringComparison.Ordinal)) continue;
                    var simpleName = member.Name;
                    string? kind = null;
                    try
                    {
                        switch (member)
                        {
                            case PropertyInfo pi:
                                kind = ApiXmlDocs.PropertyId(pi);
                                break;
                            case MethodInfo mi2:
                                kind = ApiXmlDocs.MethodId(mi2);
                                break;
                            case FieldInfo fi:
                                // A special-name field is skipped entirely, not indexed without a
                                // description.
                                if (fi.IsSpecialName) continue;
                                kind = ApiXmlDocs.FieldId(fi);
                                break;
                            case EventInfo ei:
                                kind = ApiXmlDocs.EventId(ei);
                                break;
                            case Type _:
                                break; // nested type: listed without a description
                            default:
                                // Constructors, and any other member kind, are left out of the
                                // index.
                                continue; // constructors are not indexed
                        }
                    }
                    catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { kind = null; }
                    var memberSummary = kind is null ? null : ApiExplorer.CapSummary(_docs.Summary(kind));
                    entries.Add(new ApiSearchEntry(type, member, simpleName, memberSummary, typeStems));
                }
                catch (Exception ex) when (ApiExplorer.IsReflectionProblem(ex)) { continue; }
            }
        }
        _searchIndex = entries;
        return _searchIndex;
    }

    /// <summary>Releases the metadata context the catalog reads from.</summary>
    public void Dispose() => _context.Dispose();
}
