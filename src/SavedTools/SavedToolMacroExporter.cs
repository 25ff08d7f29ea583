using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.SavedTools;

/// <summary>
/// The work behind a macro file the server writes: its template filled in, and its source compiled the way the host's
/// macro compiler takes it (a class library against the framework, the installed host assemblies and the host's
/// macro assemblies that its "#pragma reference" lines name) before the file is written.
/// </summary>
internal static class SavedToolMacroExporter
{
    /// <summary>The "#pragma reference" lines of a macro: the host assemblies its compiler adds.</summary>
    private static readonly Regex PragmaReference = new(@"^\s*#pragma\s+reference\s+""([^""]+)""", RegexOptions.Multiline);

    /// <summary>The template with each "@@KEY@@" placeholder replaced by its value; a placeholder left unfilled is refused.</summary>
    public static string FillTemplate(string template, IReadOnlyDictionary<string, string> values)
    {
        string filled = Regex.Replace(template, "@@([A-Z0-9_]+)@@",
            m => values.TryGetValue(m.Groups[1].Value, out string? value) ? value : m.Value);
        Match left = Regex.Match(filled, "@@([A-Z0-9_]+)@@");
        if (left.Success)
            throw new ArgumentException("The macro template's placeholder " + left.Value + " has no value.");
        return filled;
    }

    /// <summary>
    /// Compiles a macro's source (errors only in <see cref="MacroExportResult.Diagnostics"/>, "file(line,col): id: message").
    /// Nothing is written; Success when it compiles.
    /// </summary>
    public static MacroExportResult CompileCheckAkitMacro(string source, string fileName)
    {
        var names = ScriptCompiler.TeklaAssemblyNames
            .Concat(PragmaReference.Matches(source).Cast<Match>().Select(m => m.Groups[1].Value))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var references = ScriptCompiler.FrameworkReferences();
        references.AddRange(TeklaInstalledAssemblies.FindAll(TeklaInstalledAssemblies.BinFolder(), names).Values
            .Select(path => MetadataReference.CreateFromFile(path)));
        var tree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.CSharp7_3), fileName, Encoding.UTF8);
        var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(fileName), new[] { tree }, references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        using var pe = new MemoryStream();
        var errors = compilation.Emit(pe).Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)
            .Select(d => d.ToString()).ToList();
        return new MacroExportResult(errors.Count == 0, null, null, source, errors, Array.Empty<string>(),
            errors.Count == 0 ? "The macro compiles." : errors.Count + " compile error(s).");
    }
}
