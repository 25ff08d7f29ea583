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
    /// The macro file of a saved tool: the converted script as the static method <c>Script</c> of the macro class, the
    /// script's globals (Model, Drawings, Args with the inputs' defaults, Print, Result, Resolve, Selected) beside it,
    /// and the entry point the host runs, which commits a writing tool's changes and shows what the script printed.
    /// </summary>
    public const string Template =
        "// @@NAME@@: the saved tool '@@NAME@@' (revision @@REVISION@@) exported as a Tekla Structures macro by MibeTia.\r\n" +
        "// It runs outside the server's checks (no approval, no recorded writes); its inputs take their defaults.\r\n" +
        "#pragma warning disable 1633 // Unrecognized #pragma directive: Tekla's macro compiler reads the reference line below.\r\n" +
        "#pragma reference \"Tekla.Macros.Runtime\"\r\n" +
        "#pragma warning restore 1633\r\n" +
        "@@USINGS@@\r\n" +
        "namespace UserMacros\r\n" +
        "{\r\n" +
        "    public sealed class @@CLASS@@\r\n" +
        "    {\r\n" +
        "        [Tekla.Macros.Runtime.MacroEntryPoint]\r\n" +
        "        public static void Run(Tekla.Macros.Runtime.IMacroRuntime runtime)\r\n" +
        "        {\r\n" +
        "            __output.Length = 0;\r\n" +
        "            __result = null;\r\n" +
        "            __resultSet = false;\r\n" +
        "            object value = @@CALL@@;\r\n" +
        "            if (__resultSet) value = __result;\r\n" +
        "            if (@@WRITES@@) Model.CommitChanges();\r\n" +
        "            if (value != null) Print(value);\r\n" +
        "            Tekla.Structures.Model.Operations.Operation.DisplayPrompt(\"@@NAME@@: \" + (__output.Length == 0 ? \"done.\" : __output.ToString().Trim().Replace('\\n', ' ')));\r\n" +
        "        }\r\n" +
        "\r\n" +
        "        private static @@RETURNS@@ Script()\r\n" +
        "        {\r\n" +
        "@@STATEMENTS@@\r\n" +
        "            return null;\r\n" +
        "        }\r\n" +
        "\r\n" +
        "@@MEMBERS@@\r\n" +
        "        // The script's globals, as obdedor_run_script gives them.\r\n" +
        "        private static readonly System.Text.StringBuilder __output = new System.Text.StringBuilder();\r\n" +
        "        private static object __result;\r\n" +
        "        private static bool __resultSet;\r\n" +
        "        private static Tekla.Structures.Drawing.DrawingHandler __drawings;\r\n" +
        "        private static readonly Tekla.Structures.Model.Model Model = new Tekla.Structures.Model.Model();\r\n" +
        "        private static Tekla.Structures.Drawing.DrawingHandler Drawings { get { return __drawings ?? (__drawings = new Tekla.Structures.Drawing.DrawingHandler()); } }\r\n" +
        "        private static object Result { get { return __result; } set { __result = value; __resultSet = true; } }\r\n" +
        "        private static System.Threading.CancellationToken CancellationToken { get { return System.Threading.CancellationToken.None; } }\r\n" +
        "        private static readonly MacroArgs Args = new MacroArgs(new System.Collections.Generic.Dictionary<string, object> { @@ARGS@@ });\r\n" +
        "\r\n" +
        "        private static void Print(object value)\r\n" +
        "        {\r\n" +
        "            __output.Append(value == null ? \"null\" : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)).Append('\\n');\r\n" +
        "        }\r\n" +
        "\r\n" +
        "        private static Tekla.Structures.Model.ModelObject Resolve(string guidOrId)\r\n" +
        "        {\r\n" +
        "            int id;\r\n" +
        "            Tekla.Structures.Identifier identifier = int.TryParse(guidOrId, out id) ? new Tekla.Structures.Identifier(id) : new Tekla.Structures.Identifier(new System.Guid(guidOrId));\r\n" +
        "            Tekla.Structures.Model.ModelObject found = Model.SelectModelObject(identifier);\r\n" +
        "            if (found == null) throw new System.ArgumentException(\"No object \" + guidOrId + \" in the open model.\");\r\n" +
        "            return found;\r\n" +
        "        }\r\n" +
        "\r\n" +
        "        private static System.Collections.Generic.List<Tekla.Structures.Model.ModelObject> Selected()\r\n" +
        "        {\r\n" +
        "            var selected = new System.Collections.Generic.List<Tekla.Structures.Model.ModelObject>();\r\n" +
        "            Tekla.Structures.Model.ModelObjectEnumerator objects = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();\r\n" +
        "            while (objects.MoveNext()) if (objects.Current is Tekla.Structures.Model.ModelObject o) selected.Add(o);\r\n" +
        "            return selected;\r\n" +
        "        }\r\n" +
        "\r\n" +
        "        /// <summary>The inputs, each at its default: read as the server's Args reads them.</summary>\r\n" +
        "        private sealed class MacroArgs\r\n" +
        "        {\r\n" +
        "            private readonly System.Collections.Generic.Dictionary<string, object> _values;\r\n" +
        "            public MacroArgs(System.Collections.Generic.Dictionary<string, object> values) { _values = values; }\r\n" +
        "            public System.Collections.Generic.IReadOnlyList<string> Names { get { return new System.Collections.Generic.List<string>(_values.Keys); } }\r\n" +
        "            public bool Has(string name) { return _values.ContainsKey(name); }\r\n" +
        "            public double Number(string name) { return Get<double>(name, \"a number\"); }\r\n" +
        "            public double Number(string name, double fallback) { return Has(name) ? Number(name) : fallback; }\r\n" +
        "            public int Integer(string name)\r\n" +
        "            {\r\n" +
        "                double v = Number(name);\r\n" +
        "                if (System.Math.Abs(v - System.Math.Round(v)) > 0 || v > int.MaxValue || v < int.MinValue) throw new System.ArgumentException(\"Input '\" + name + \"' is not a whole number.\");\r\n" +
        "                return (int)System.Math.Round(v);\r\n" +
        "            }\r\n" +
        "            public int Integer(string name, int fallback) { return Has(name) ? Integer(name) : fallback; }\r\n" +
        "            public string Text(string name) { return Get<string>(name, \"text\"); }\r\n" +
        "            public string Text(string name, string fallback) { return Has(name) ? Text(name) : fallback; }\r\n" +
        "            public bool Flag(string name) { return Get<bool>(name, \"true or false\"); }\r\n" +
        "            public bool Flag(string name, bool fallback) { return Has(name) ? Flag(name) : fallback; }\r\n" +
        "            private T Get<T>(string name, string what)\r\n" +
        "            {\r\n" +
        "                object value;\r\n" +
        "                if (!_values.TryGetValue(name, out value)) throw new System.ArgumentException(\"Input '\" + name + \"' has no default, so the macro has no value for it.\");\r\n" +
        "                if (!(value is T)) throw new System.ArgumentException(\"Input '\" + name + \"' is not \" + what + \".\");\r\n" +
        "                return (T)value;\r\n" +
        "            }\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "}\r\n";

    /// <summary>
    /// Writes a saved tool as a macro file, <see cref="MacroExportOptions.FileName"/> or its name with ".cs", in the
    /// "modeling" folder of <paramref name="macroFolder"/>, with a BOM as the host's macro files have it. Nothing is
    /// written when the script cannot be converted, the macro does not compile, or the file exists and
    /// <see cref="MacroExportOptions.Overwrite"/> is off.
    /// </summary>
    public static MacroExportResult Export(SavedToolDefinition definition, string macroFolder, MacroExportOptions options)
    {
        var script = SavedToolMacroScript.Convert(definition.Script);
        string fileName = options.FileName ?? definition.Name + ".cs";
        string path = Path.Combine(macroFolder, "modeling", fileName);
        if (script.Problems.Count > 0)
            return new MacroExportResult(false, null, null, null, script.Problems, script.Notes, "The script of '" + definition.Name + "' cannot be written as a macro.");
        if (File.Exists(path) && !options.Overwrite)
            return new MacroExportResult(false, path, null, null, Array.Empty<string>(), script.Notes, path + " exists already.");

        string source = FillTemplate(Template, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["NAME"] = definition.Name,
            ["REVISION"] = definition.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["USINGS"] = string.Join("\r\n", script.Usings),
            ["CLASS"] = Regex.Replace("Macro_" + definition.Name, "[^A-Za-z0-9_]", "_"),
            ["CALL"] = script.IsAsync ? "Script().GetAwaiter().GetResult()" : "Script()",
            ["RETURNS"] = script.IsAsync ? "async System.Threading.Tasks.Task<object>" : "object",
            ["WRITES"] = definition.Writes ? "true" : "false",
            ["STATEMENTS"] = string.Concat(script.Statements),
            ["MEMBERS"] = string.Concat(script.Members),
            ["ARGS"] = string.Join(", ", (definition.Parameters ?? new List<SavedToolParameter>())
                .Where(p => p.Default.HasValue && DefaultLiteral(p.Default.Value) != null)
                .Select(p => "{ " + SymbolDisplay.FormatLiteral(p.Name, true) + ", " + DefaultLiteral(p.Default!.Value) + " }")),
        });
        var compile = CompileCheckAkitMacro(source, fileName);
        if (!compile.Success)
            return new MacroExportResult(false, null, null, source, compile.Diagnostics, script.Notes, "The macro does not compile, so it was not written: " + compile.Message);

        var body = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(source)).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, body);
        string sha = BelveVio.Conn.Hot.HotBody.Sha256Hex(body);
        return new MacroExportResult(true, path, sha, source, Array.Empty<string>(), script.Notes, "Wrote the macro " + path + ".");
    }

    /// <summary>An input's default as a C# value of the type the macro's Args reads; null for a default of no such type.</summary>
    private static string? DefaultLiteral(System.Text.Json.JsonElement value) => value.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => SymbolDisplay.FormatLiteral(value.GetString() ?? string.Empty, true),
        System.Text.Json.JsonValueKind.Number => value.GetDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "d",
        System.Text.Json.JsonValueKind.True => "true",
        System.Text.Json.JsonValueKind.False => "false",
        _ => null,
    };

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
