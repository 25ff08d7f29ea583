using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Turns a plug-in definition + Joint.cs into the body assembly (the joint, the generated body and the
    /// engine) and, for the plug-in, the loader assembly (the generated plug-in and the shim loader), each
    /// with a Win32 version resource.
    ///
    /// OBDEDOR0001 (Joint.cs does not declare the class Joint) comes first; then Joint.cs is reviewed: a
    /// blocking violation refuses the compile, the writes are reported with it.
    /// </summary>
    public static class PluginCompiler
    {
        /// <summary>What the user wrote: the joint.</summary>
        public const string JointFile = "Joint.cs";

        /// <summary>Generated: the plug-in.</summary>
        public const string PluginFile = "Plugin.g.cs";

        public const string AssemblyInfoFile = "AssemblyInfo.g.cs";

        /// <summary>Generated, compiled only for the preview.</summary>
        public const string PreviewFile = "PreviewEntry.g.cs";

        /// <summary>Generated: the Body, compiled into the body assembly and written as FileName.body.</summary>
        public const string BodyFile = "Body.g.cs";

        /// <summary>The server's folder of the connection engine sources.</summary>
        public static string EngineFolder => Path.Combine(ServerPaths.InstallFolder, EngineFolderName);

        /// <summary>The folder of the fixed shim the plug-in DLL is compiled from.</summary>
        public static string ShimFolder => Path.Combine(ServerPaths.InstallFolder, ShimFolderName);

        public const string EngineFolderName = "connection-engine";
        public const string ShimFolderName = "connection-shim";

        /// <summary>The shim's body loader, compiled into the plug-in.</summary>
        public const string LoaderFile = "HotBody.cs";

        /// <summary>The assembly the body is compiled as: <c>FileName</c> + this.</summary>
        public const string BodyAssemblySuffix = ".Body";

        /// <summary>The extension the body is written with beside the plug-in DLL.</summary>
        public const string HotBodyExtension = ".body";

        /// <summary>Every .cs file of the engine, in a fixed order: (path in the compilation, source).</summary>
        public static List<(string Path, string Source)> EngineSources()
        {
            string folder = EngineFolder;
            // A missing folder gives an empty list, which Compile reports as OBDEDOR0002.
            if (!Directory.Exists(folder)) return new List<(string Path, string Source)>();
            // Files are sorted case-insensitively so the engine's order, and the deterministic
            // compile, do not depend on what order the file system returns them in. Paths become
            // "Engine/sub/file.cs" with forward slashes.
            return Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => ("Engine/" + f.Substring(folder.Length).TrimStart('\\', '/').Replace('\\', '/'), File.ReadAllText(f)))
                .ToList();
        }

        /// <summary>The Tekla assemblies a plug-in is compiled against, looked for in the installed Tekla.</summary>
        public static readonly IReadOnlyList<string> TeklaNames = new[] { "Tekla.Structures", "Tekla.Structures.Model", "Tekla.Structures.Datatype", "Tekla.Structures.Plugins", "Tekla.Structures.Catalogs", "Tekla.Common.Geometry", "Tekla.Common.Geometry.Primitives", "Tekla.Common.Geometry.Algorithms", "Tekla.Common.Geometry.Shapes", "Tekla.Common.Geometry.Shapes.Tools", "Tekla.Common.Geometry.Topology" };

        /// <summary>The folder of the installed Tekla assemblies the compile runs against; null when there is none.</summary>
        public static string TeklaBin() => TeklaInstalledAssemblies.BinFolder();

        /// <summary>The Tekla assemblies found in the installed Tekla, and a description of what is compiled against.</summary>
        public static (Dictionary<string, string> Files, string Against) TeklaReferences(bool installedFirst)
        {
            string bin = TeklaBin();
            Dictionary<string, string> files = TeklaInstalledAssemblies.FindAll(bin, TeklaNames);

            List<string> missing = TeklaNames.Where(name => !files.ContainsKey(name)).ToList();
            // With no bin folder there are no Tekla references at all; the missing list names the
            // Tekla assemblies that were not found in the installed folder.
            string against = bin == null
                ? "no Tekla installation (none was found, and the server ships no Tekla assemblies)"
                : "the installed Tekla at " + bin + " (" + string.Join(", ", files.Keys) + ")" + (missing.Count == 0 ? string.Empty : "; not found there: " + string.Join(", ", missing));
            return (files, against);
        }

        /// <summary>HotBody.cs from the shim folder; null when it is missing.</summary>
        public static string LoaderSource()
        {
            string path = Path.Combine(ShimFolder, LoaderFile);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>Compiles the plug-in (and writes the sources to outputFolder when given).</summary>
        /// <param name="d">The plug-in definition.</param>
        /// <param name="code">Joint.cs.</param>
        /// <param name="picture">The plug-in's picture.</param>
        /// <param name="contentHash">The content hash: the build id.</param>
        /// <param name="assemblyName">The output assembly's name.</param>
        /// <param name="outputFolder">Where to write the sources and assemblies (null: nothing is written).</param>
        /// <param name="preview">True for the preview (the body alone, with the preview entry); false for the plug-in (the body and the loader).</param>
        public static PluginCompileResult Compile(PluginDefinition d, string code, PluginPicture.Picture picture, string contentHash, string assemblyName, string outputFolder, bool preview)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            PluginCompileResult result = new PluginCompileResult();
            string typeName = PluginGenerator.JointTypeName(code);
            if (typeName == null)
            {
                result.Diagnostics.Add(new PluginDiagnosticDto("error", "OBDEDOR0001", JointFile, 1, 1, "Joint.cs declares no class named Joint: it must declare public static class Joint { public static void Build(JointContext ctx) { ... } } (namespace optional)."));
                result.Message = "Joint.cs declares no class Joint; nothing was compiled.";
                return result;
            }
            List<(string Path, string Source)> engine = EngineSources();
            if (engine.Count == 0)
            {
                result.Diagnostics.Add(new PluginDiagnosticDto("error", "OBDEDOR0002", EngineFolderName, null, null, "The engine sources were not found in " + EngineFolder + "; rebuild or republish the server (they ship from TeklaConnectionPlugins/Engine)."));
                result.Message = "The connection engine is missing from the server folder; nothing was compiled.";
                return result;
            }

            string loader = preview ? null : LoaderSource();
            if (!preview && loader == null)
            {
                result.Diagnostics.Add(new PluginDiagnosticDto("error", "OBDEDOR0003", ShimFolderName, null, null, "The shim loader HotBody.cs was not found in " + ShimFolder + "; rebuild or republish the server (it ships from TeklaConnectionPlugins/Shim)."));
                result.Message = "The plug-in loader is missing from the server folder; nothing was compiled.";
                return result;
            }

            // The body: Joint.cs + the generated Body and metadata (+ the preview entry point) + the
            // engine, compiled to the body assembly and written as FileName.body.

            // The plug-in: the generated plug-in and metadata + the shim loader, compiled to FileName.dll.
            string versionInfo = PluginGenerator.AssemblyInfoSource(d, contentHash);

            List<(string Path, string Source)> bodySources = new List<(string Path, string Source)>
            {
                (JointFile, code),
                (BodyFile, PluginGenerator.BodySource(d, typeName, contentHash)),
                (AssemblyInfoFile, versionInfo)
            };
            if (preview) bodySources.Add((PreviewFile, PluginGenerator.PreviewSource(d, typeName)));
            bodySources.AddRange(engine);
            // The preview body takes the requested name itself, while the plug-in body takes the
            // name plus ".Body" so it cannot clash with the loader DLL of the same name.
            string bodyAssemblyName = preview ? assemblyName : assemblyName + BodyAssemblySuffix;
            (CSharpCompilation bodyCompilation, string against) = Build(bodySources, bodyAssemblyName, true);
            // Only a reference set drawn from an installed Tekla counts as installed; the check
            // reads the start of the "against" text, so that text must keep beginning with "the
            // installed" for the fallback to run.
            bool installed = against.StartsWith("the installed", StringComparison.Ordinal);
            // When the body fails against the installed Tekla, it is built again with
            // installedFirst false; the second build is kept only if it has no errors, otherwise
            // the first build's errors are the ones reported.
            if (bodyCompilation.GetDiagnostics().Any(x => x.Severity == DiagnosticSeverity.Error) && installed)
            {
                (CSharpCompilation fallback, string fallbackAgainst) = Build(bodySources, bodyAssemblyName, false);
                if (!fallback.GetDiagnostics().Any(x => x.Severity == DiagnosticSeverity.Error))
                {
                    bodyCompilation = fallback;
                    against = fallbackAgainst + " (it did not compile against the installed Tekla assemblies)";
                    // The loader is then built the same way as the body, so the two assemblies are
                    // compiled against the same Tekla reference set.
                    installed = false;
                }
            }
            result.CompiledAgainst = against;

            // Joint.cs is reviewed: a blocking violation refuses the compile and no assembly is written;
            // the writes are reported with it.
            List<ScriptViolationDto> review = PluginReview.Review(bodyCompilation);
            // Only blocking violations refuse the compile; the writes allowed with a report go to
            // Writes, at most 50 of them.
            result.Violations = ScriptPolicy.Cap(ScriptPolicy.Blocking(review, true));
            result.Writes = review.Where(v => v.AllowedWithWrites).Take(50).ToList();

            List<Diagnostic> diagnostics = bodyCompilation.GetDiagnostics().ToList();
            // The body is emitted only with no compile error and no blocking violation, so a
            // refused review never produces bytes, even when the code compiles.
            byte[] bodyBytes = !diagnostics.Any(x => x.Severity == DiagnosticSeverity.Error) && result.Violations.Count == 0 ? Emit(bodyCompilation, diagnostics) : null;
            List<(string Path, string Source)> loaderSources = null;
            byte[] loaderBytes = null;
            if (!preview)
            {
                loaderSources = new List<(string Path, string Source)>
                {
                    (PluginFile, PluginGenerator.PluginSource(d, picture, contentHash)),
                    (AssemblyInfoFile, versionInfo),
                    ("Shim/HotBody.cs", loader)
                };
                // The loader is always compiled, even when the body failed, so its errors are
                // reported too; it is emitted only when the body emitted and the loader has no
                // errors.
                CSharpCompilation loaderCompilation = Build(loaderSources, assemblyName, installed).Compilation;
                List<Diagnostic> loaderDiagnostics = loaderCompilation.GetDiagnostics().ToList();
                // Only the loader's errors are kept; its warnings never reach the report.
                diagnostics.AddRange(loaderDiagnostics.Where(x => x.Severity == DiagnosticSeverity.Error));
                // An emit that fails leaves loaderBytes null, and the message further down then
                // reads "did not emit".
                if (bodyBytes != null && !loaderDiagnostics.Any(x => x.Severity == DiagnosticSeverity.Error)) loaderBytes = Emit(loaderCompilation, diagnostics);
                result.ShimSignature = PluginGenerator.ShimSignature(d, picture);
            }

            // Errors from every file, warnings only from Joint.cs: errors first, Joint.cs before the
            // generated code and the engine, at most 50.
            result.Diagnostics = diagnostics
                .Where(x => x.Severity == DiagnosticSeverity.Error || (x.Severity == DiagnosticSeverity.Warning && FileOf(x) == JointFile))
                .OrderByDescending(x => x.Severity)
                .ThenBy(x => FileOf(x) == JointFile ? 0 : 1)
                .ThenBy(x => x.Location.SourceSpan.Start)
                .Take(50)
                .Select(ToDto)
                .ToList();

            // The count covers every error, including those beyond the 50 listed, and the loader
            // errors added above.
            int errors = diagnostics.Count(x => x.Severity == DiagnosticSeverity.Error);
            if (errors > 0)
            {
                PluginDiagnosticDto first = result.Diagnostics.FirstOrDefault(x => x.Severity == "error");
                result.Message = "The plug-in does not compile (" + errors.ToString(CultureInfo.InvariantCulture) + " error(s))." + (first == null ? string.Empty : $" First: {first.File} line {first.Line}: {first.Id} {first.Message}");
            }
            else if (result.Violations.Count > 0)
            {
                result.Message = "The review of " + JointFile + " refused it: " + ScriptPolicy.CountText(result.Violations.Count) + " (see violations); nothing was built. A plug-in runs inside Tekla: no commit, Operation, macros, events, files, processes, registry, network, reflection invoke, threads or UI.";
            }
            else if (bodyBytes == null || (!preview && loaderBytes == null))
            {
                result.Message = "The plug-in did not emit.";
            }
            else
            {
                result.Success = true;
                result.Message = "Compiled.";
            }

            if (outputFolder != null)
            {
                Directory.CreateDirectory(outputFolder);
                HashSet<string> written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only generated .g.cs files are written. AssemblyInfo.g.cs appears in both source
                // lists, so the set writes it once, and Joint.cs and the engine sources are never
                // copied.
                foreach ((string Path, string Source) source in bodySources.Concat(loaderSources ?? new List<(string Path, string Source)>()).Where(s => s.Path.EndsWith(".g.cs", StringComparison.Ordinal)))
                {
                    if (!written.Add(source.Path)) continue;
                    PluginStore.WriteText(Path.Combine(outputFolder, source.Path), source.Source);
                }
                // The preview writes the body alone as the DLL; for the plug-in, nothing is
                // written unless both assemblies emitted, so a .body never sits beside a stale or
                // missing loader.
                if (preview && bodyBytes != null)
                {
                    string dllPath = Path.Combine(outputFolder, assemblyName + ".dll");
                    File.WriteAllBytes(dllPath, bodyBytes);
                    result.DllPath = dllPath;
                }
                else if (bodyBytes != null && loaderBytes != null)
                {
                    // The hidden body beside the loader in the output folder.
                    string bodyPath = Path.Combine(outputFolder, assemblyName + HotBodyExtension);
                    File.WriteAllBytes(bodyPath, bodyBytes);
                    string dllPath = Path.Combine(outputFolder, assemblyName + ".dll");
                    File.WriteAllBytes(dllPath, loaderBytes);
                    result.BodyPath = bodyPath;
                    result.DllPath = dllPath;
                }
                result.Folder = outputFolder;
            }

            result.Milliseconds = stopwatch.ElapsedMilliseconds;
            return result;
        }

        private static byte[] Emit(CSharpCompilation compilation, List<Diagnostic> diagnostics)
        {
            using (MemoryStream ms = new MemoryStream())
            using (Stream win32 = compilation.CreateDefaultWin32Resources(true, true, null, null)) // no icon
            {
                // The PDB is embedded, so the single byte array carries the debug information and
                // no separate file is written.
                EmitResult emit = compilation.Emit(ms, win32Resources: win32, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.Embedded));
                // Emit diagnostics can repeat those already gathered from GetDiagnostics, so only
                // new ones are added; the list is the caller's own and is changed in place.
                diagnostics.AddRange(emit.Diagnostics.Where(x => !diagnostics.Contains(x)));
                return emit.Success ? ms.ToArray() : null;
            }
        }

        private static (CSharpCompilation Compilation, string Against) Build(List<(string Path, string Source)> sources, string assemblyName, bool installedFirst)
        {
            CSharpParseOptions parse = CSharpParseOptions.Default
                .WithLanguageVersion(LanguageVersion.Preview) // the parser must take what the format admits (raw string literals are C# 11)
                .WithPreprocessorSymbols("NETFRAMEWORK", "NET48");
            // Each tree's path is its name in the compilation; FileOf, the sort and the review
            // filter all compare it with exact strings such as "Joint.cs".
            List<SyntaxTree> trees = sources.Select(s => CSharpSyntaxTree.ParseText(s.Source, parse, s.Path, Encoding.UTF8)).ToList();

            List<MetadataReference> references = new List<MetadataReference>(ScriptCompiler.FrameworkReferences());
            (Dictionary<string, string> files, string against) = TeklaReferences(installedFirst);
            references.AddRange(files.Values.Select(Reference));

            // Deterministic output means the same sources and references give the same bytes; the
            // content hash inside the generated sources separates one build from another.
            CSharpCompilationOptions options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release, platform: Platform.X64, deterministic: true, nullableContextOptions: NullableContextOptions.Enable);
            return (CSharpCompilation.Create(assemblyName, trees, references, options), against);
        }

        private static readonly ConcurrentDictionary<string, (DateTime When, MetadataReference Ref)> References = new ConcurrentDictionary<string, (DateTime When, MetadataReference Ref)>(StringComparer.OrdinalIgnoreCase);

        private static MetadataReference Reference(string path)
        {
            DateTime when = File.GetLastWriteTimeUtc(path);
            // The cache is keyed on the path, and a cached reference is reused only while the
            // file's last write time is unchanged, so a Tekla update is picked up without a
            // restart.
            if (References.TryGetValue(path, out (DateTime When, MetadataReference Ref) cached) && cached.When == when) return cached.Ref;
            // The reference is built from bytes read into memory, so the DLL on disk is not held
            // open by the compilation.
            MetadataReference reference = MetadataReference.CreateFromImage(File.ReadAllBytes(path), documentation: null, filePath: path);
            References[path] = (when, reference);
            return reference;
        }

        /// <summary>
        /// Diagnostics with no source location give an empty file, so they sort after Joint.cs, and
        /// a warning of that kind is dropped.
        /// </summary>
        private static string FileOf(Diagnostic diagnostic) => diagnostic.Location.IsInSource ? (diagnostic.Location.SourceTree?.FilePath ?? string.Empty) : string.Empty;

        private static PluginDiagnosticDto ToDto(Diagnostic diagnostic)
        {
            int? line = null, column = null;
            if (diagnostic.Location.IsInSource)
            {
                FileLinePositionSpan span = diagnostic.Location.GetLineSpan();
                // Roslyn line positions start at zero; the DTO reports them from one, for example
                // line 0, character 4 becomes line 1, column 5.
                line = span.StartLinePosition.Line + 1;
                column = span.StartLinePosition.Character + 1;
            }
            return new PluginDiagnosticDto(diagnostic.Severity == DiagnosticSeverity.Error ? "error" : "warning", diagnostic.Id, FileOf(diagnostic), line, column, diagnostic.GetMessage(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The review of Joint.cs: the script policy's scanner with the rules of a connection plug-in, which
    /// runs inside Tekla on every modify, with no UI. Only Joint.cs is reviewed.
    /// </summary>
    public static class PluginReview
    {
        /// <summary>
        /// The filter keeps the review to the tree whose path is exactly Joint.cs; the generated
        /// code and the engine are compiled but never scanned.
        /// </summary>
        public static List<ScriptViolationDto> Review(CSharpCompilation compilation) => ScriptPolicy.Review(compilation, typeof(PluginReview).Assembly.GetName().Name, string.Empty, new ScriptReviewOptions(t => t.FilePath == PluginCompiler.JointFile, compilation.AssemblyName, TypeRule, MemberRule));

        /// <summary>Types: files (bar Path), UI and drawings, Operation and ModelHandler, and threads (bar CancellationToken and Interlocked) are refused.</summary>
        private static (string Economy, string Reason)? TypeRule(string ns, string fullName)
        {
            // Path is let through because it only works on strings; every other type in System.IO
            // and its child namespaces is refused.
            if (In(ns, "System.IO") && fullName != "System.IO.Path") return ("file", "files are not available to a connection plug-in (it runs inside Tekla on every modify); ctx.Note(...) writes to the joint's log.");
            if (In(ns, "System.Windows") || In(ns, "System.Xaml") || In(ns, "Tekla.Structures.Dialog") || In(ns, "Tekla.Structures.Model.UI") || In(ns, "Tekla.Structures.Drawing")) return ("ui", "UI, pickers, the selection and drawings are not available to a connection plug-in: it runs inside Tekla whenever its members change, with no one to answer.");
            if (In(ns, "Tekla.Structures.Model.Operations") || fullName == "Tekla.Structures.Model.ModelHandler" || fullName == "Tekla.Structures.ModelInternal.Operation") return ("operation", "Tekla's Operation class and ModelHandler (macros, numbering, saving, opening models) are not available to a connection plug-in.");
            // The Tasks namespace is excluded here because MemberRule refuses it member by member;
            // CancellationToken and Interlocked are the only types of System.Threading that are
            // let through.
            if (In(ns, "System.Threading") && !In(ns, "System.Threading.Tasks") && fullName != "System.Threading.CancellationToken" && fullName != "System.Threading.Interlocked") return ("threads", "threads, timers and locks are not available to a connection plug-in: Tekla runs it on its own thread.");
            return null;
        }

        /// <summary>
        /// Members: the environment (reading, setting, exiting) and tasks are refused.
        /// </summary>
        private static (string Economy, string Reason)? MemberRule(string ns, string typeName, string member, bool isWrite)
        {
            if (typeName == "System.Environment" && (member == "SetEnvironmentVariable" || member == "Exit" || member == "FailFast" || member == "GetEnvironmentVariable" || member == "ExpandEnvironmentVariables")) return ("environment", "the environment is not available to a connection plug-in.");
            if (In(ns, "System.Threading.Tasks")) return ("threads", "tasks are not available to a connection plug-in: Tekla runs it on its own thread and every Tekla call must stay on it.");
            return null;
        }

        /// <summary>
        /// The match is whole-segment: "System.IO" matches "System.IO" and "System.IO.Compression"
        /// but not "System.IOX".
        /// </summary>
        private static bool In(string ns, string prefix) => ns.Length >= prefix.Length && ns.StartsWith(prefix, StringComparison.Ordinal) && (ns.Length == prefix.Length || ns[prefix.Length] == '.');
    }
}
