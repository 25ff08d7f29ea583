using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis.CSharp;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The rules of a plug-in definition (plugin.json): its JSON form, the names, kinds, input, parameter and
    /// source types it may use, and the checks a definition and its test cases must pass before anything is written.
    /// </summary>
    public static class PluginDefinitionRules
    {
        /// <summary>
        /// plugin.json and the files beside it: camelCase, indented, nulls left out; read case-insensitively.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>What a component input picks: a part, a point, or a route of points.</summary>
        public static readonly IReadOnlyList<string> InputTypes = new[] { "part", "point", "points" };

        /// <summary>How a connection test case places its members (see the preview host's rig; end: the primary and the secondaries end at the joint).</summary>
        public static readonly IReadOnlyList<string> TestLayouts = new[] { "flange", "web", "beam", "splice", "end", "free" };

        public static readonly IReadOnlyList<string> SourceKinds = new[] { "image", "pdf", "dxf", "calculation", "other" };

        /// <summary>distance, angle and number are doubles; integer, option and yesno integers; the rest text.</summary>
        public static readonly IReadOnlyList<string> ParameterTypes = new[] { "distance", "angle", "number", "integer", "option", "yesno", "text", "profile", "material", "boltStandard" };

        /// <summary>The files kept as a plug-in's sources.</summary>
        public static readonly IReadOnlyList<string> SourceExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".svg", ".webp",
            ".pdf", ".dxf", ".dwg", ".xls", ".xlsx", ".csv", ".txt", ".md", ".doc", ".docx", ".json"
        };

        private static readonly string[] Kinds = { "connection", "component" };
        private static readonly string[] PositionTypes = { "COLLISION_PLANE", "BOX_PLANE", "MIDDLE_PLANE", "END_END_PLANE", "GUSSET_PLANE" };
        private static readonly string[] Expects = { "built", "refused" };

        /// <summary>A name is a C# identifier: it names the plug-in class, its DLL and its body entry.</summary>
        private static readonly Regex NamePattern = new Regex("^[A-Za-z][A-Za-z0-9_]{0,63}$", RegexOptions.CultureInvariant);

        /// <summary>Null when the name can name a plug-in (or a parameter), else what is wrong with it.</summary>
        public static string NameProblem(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "a name is required";
            if (!NamePattern.IsMatch(name)) return "'" + name + "' is not a usable name: a letter, then letters, digits or _ (at most 64 characters)";
            // Reserved C# keywords such as class are refused because the name becomes a class name
            // in generated code.
            return SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None ? null : "'" + name + "' is a C# keyword; choose another name";
        }

        /// <summary>
        /// Option and yesno are stored as int but are not numeric here, so min and max are refused
        /// for them.
        /// </summary>
        public static bool IsNumeric(string type) => type is "distance" or "angle" or "number" or "integer";

        /// <summary>The attribute type a parameter is stored as in Tekla: int, double or string.</summary>
        public static string FieldType(string type) => type switch
        {
            "distance" or "angle" or "number" => "double",
            "integer" or "option" or "yesno" => "int",
            _ => "string",
        };

        /// <summary>The default as text (a number in invariant form), or null when none is given.</summary>
        public static string DefaultText(PluginParameter parameter)
        {
            // JSON true and false become 1 and 0 so a yesno default fits its int field. A number
            // keeps its JSON text, which always uses a dot.
            if (parameter.Default is not JsonElement value) return null;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                _ => null,
            };
        }

        /// <summary>The inputs a component needs at least: those before the first optional one.</summary>
        public static int RequiredInputs(PluginDefinition definition)
        {
            List<PluginInput> inputs = definition.Inputs ?? new List<PluginInput>();
            // Optional is nullable, and only an explicit true counts as optional.
            int first = inputs.FindIndex(i => i.Optional == true);
            return first < 0 ? inputs.Count : first;
        }

        /// <summary>Every problem of a definition; empty when it is valid.</summary>
        public static List<string> Validate(PluginDefinition d)
        {
            var problems = new List<string>();
            string nameProblem = NameProblem(d.Name);
            if (nameProblem != null) problems.Add("name: " + nameProblem + ".");
            if (string.IsNullOrWhiteSpace(d.Title)) problems.Add("title is required.");
            // Kind and positionType are matched case-sensitively, so Connection is refused.
            if (!Kinds.Contains(d.Kind)) problems.Add("kind must be " + string.Join(" or ", Kinds) + " (got '" + d.Kind + "').");
            if (!PositionTypes.Contains(d.PositionType)) problems.Add("positionType must be one of " + string.Join(", ", PositionTypes) + ".");

            List<PluginInput> inputs = d.Inputs ?? new List<PluginInput>();
            // Which checks apply depends on kind. An unknown kind gets only the kind error here,
            // with neither input nor primary checks.
            if (d.Kind == "component")
            {
                if (inputs.Count == 0) problems.Add("a component needs inputs (" + string.Join(", ", InputTypes) + ").");
                for (int i = 0; i < inputs.Count; i++)
                {
                    if (inputs[i] == null) { problems.Add("inputs[" + i + "] must be an object."); continue; }
                    if (!InputTypes.Contains(inputs[i].Type)) problems.Add("inputs[" + i + "].type must be " + string.Join(", ", InputTypes) + ".");
                    if (string.IsNullOrWhiteSpace(inputs[i].Prompt)) problems.Add("inputs[" + i + "].prompt is required.");
                    // Only the last inputs may be optional: the picks are taken in order.
                    if (inputs[i].Optional != true && i > RequiredInputs(d)) problems.Add("inputs[" + i + "] follows an optional input, so it must be optional too.");
                }
            }
            else if (d.Kind == "connection")
            {
                if (inputs.Count > 0) problems.Add("inputs are for a component; a connection has a primary and secondaries.");
                if (string.IsNullOrWhiteSpace(d.Primary)) problems.Add("primary (the prompt for the main member) is required.");
                if (d.Secondaries.Count == 0 || d.Secondaries.Any(string.IsNullOrWhiteSpace)) problems.Add("secondaries must name one secondary (one) or more (several).");
            }

            if (d.Tabs.Any(string.IsNullOrWhiteSpace) || d.Tabs.Distinct(StringComparer.Ordinal).Count() != d.Tabs.Count)
                problems.Add("tabs must be distinct, non-empty names.");
            // Parameter names clash case-insensitively (Width and width count as named twice), but
            // tags clash only when they match exactly.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tags = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < d.Parameters.Count; i++)
            {
                PluginParameter p = d.Parameters[i];
                string where = "parameters[" + i + "]";
                if (p == null) { problems.Add(where + " must be an object."); continue; }
                string problem = NameProblem(p.Name);
                if (problem != null) problems.Add(where + ".name: " + problem + ".");
                else if (!seen.Add(p.Name)) problems.Add(where + ": " + p.Name + " is named twice.");
                if (string.IsNullOrWhiteSpace(p.Label)) problems.Add(where + ".label is required.");
                // The checks below depend on a known type, so an unknown one ends this parameter's
                // checks.
                if (!ParameterTypes.Contains(p.Type)) { problems.Add(where + ".type must be one of " + string.Join(", ", ParameterTypes) + "."); continue; }
                if ((p.Min != null || p.Max != null) && !IsNumeric(p.Type)) problems.Add(where + ": min and max are for numbers only.");
                if (p.Min != null && p.Max != null && p.Min > p.Max) problems.Add(where + ": min is above max.");
                if (p.Type == "option" && (p.Options == null || p.Options.Count == 0)) problems.Add(where + ": an option parameter needs options.");
                if (p.Type != "option" && p.Options != null) problems.Add(where + ": options are for an option parameter only.");
                if (p.Options != null && p.Options.Any(o => o == null || string.IsNullOrWhiteSpace(o.Label))) problems.Add(where + ".options: each option needs a label.");
                // An explicit null default counts as no default.
                if (p.Default is JsonElement value && value.ValueKind != JsonValueKind.Null)
                {
                    bool number = value.ValueKind == JsonValueKind.Number;
                    if (FieldType(p.Type) == "string" ? value.ValueKind != JsonValueKind.String : !number)
                        problems.Add(where + ".default must be " + (FieldType(p.Type) == "string" ? "text" : "a number") + ".");
                    else if (FieldType(p.Type) == "int" && value.GetDouble() % 1 != 0) problems.Add(where + ".default must be a whole number.");
                }
                // A tab must match one of the tabs exactly, including case.
                if (p.Tab != null && !d.Tabs.Contains(p.Tab, StringComparer.Ordinal)) problems.Add(where + ".tab " + p.Tab + " is not one of the tabs.");
                if (p.Tag != null && !tags.Add(p.Tag)) problems.Add(where + ".tag " + p.Tag + " is used twice.");
            }

            List<PluginTestCase> tests = d.Tests ?? new List<PluginTestCase>();
            for (int i = 0; i < tests.Count; i++)
                if (tests[i] == null) problems.Add("tests[" + i + "] must be an object.");
                else CheckTestCase(problems, d, tests[i], "tests[" + i + "]");
            foreach (PluginSource source in d.Sources ?? new List<PluginSource>())
                if (source == null || !SourceKinds.Contains(source.Kind)) problems.Add("sources: " + source?.File + " has kind '" + source?.Kind + "', not one of " + string.Join(", ", SourceKinds) + ".");
            PluginCatalogRequest.CheckNeeds(d.Catalog, problems);
            return problems;
        }

        /// <summary>What a save still allows but the author should hear.</summary>
        public static List<string> Notes(PluginDefinition d, string namePrefix)
        {
            var notes = new List<string>();
            // An empty prefix turns this note off. When a prefix is given, it must match
            // case-sensitively.
            if (!string.IsNullOrEmpty(namePrefix) && !d.Name.StartsWith(namePrefix, StringComparison.Ordinal))
                notes.Add("The name does not start with the office prefix " + namePrefix + ".");
            // These are notes, not problems: an unbounded number still saves.
            List<string> unbounded = d.Parameters.Where(p => IsNumeric(p.Type) && p.Min == null && p.Max == null).Select(p => p.Name).ToList();
            if (unbounded.Count > 0)
                notes.Add("Number parameter(s) " + string.Join(", ", unbounded) + " have no min or max: no value of them is ever out of range.");
            return notes;
        }

        /// <summary>Adds the problems of one test case to <paramref name="problems"/>, each starting with <paramref name="where"/>.</summary>
        public static void CheckTestCase(List<string> problems, PluginDefinition d, PluginTestCase test, string where)
        {
            if (string.IsNullOrWhiteSpace(test.Name)) problems.Add(where + ".name is required.");
            if (test.Expect != null && !Expects.Contains(test.Expect)) problems.Add(where + ".expect must be built or refused.");
            if (d.Kind == "component")
            {
                List<PluginInput> declared = d.Inputs ?? new List<PluginInput>();
                List<PluginTestInput> given = test.Inputs ?? new List<PluginTestInput>();
                // Example: with inputs part, point, points (optional), a case gives 2 or 3
                // entries. Only the overlap with the declared inputs is checked below.
                if (given.Count < RequiredInputs(d) || given.Count > declared.Count)
                    problems.Add(where + ".inputs has " + given.Count + " entries; " + d.Name + " picks " + RequiredInputs(d) + " to " + declared.Count + ".");
                for (int i = 0; i < Math.Min(given.Count, declared.Count); i++)
                {
                    PluginTestInput input = given[i];
                    string type = declared[i].Type;
                    // A part input needs a profile, a point input a point, and a points input at
                    // least two points.
                    bool fits = type == "part" ? input.Profile != null
                        : type == "point" ? input.PointGiven != null
                        : input.Points is { Count: >= 2 };
                    if (!fits) problems.Add(where + ".inputs[" + i + "] is a " + type + " input: give " + (type == "part" ? "a profile (and from, to)" : type == "point" ? "point" : "points, at least two") + ".");
                }
            }
            else
            {
                // A case without a layout is placed as flange.
                string layout = test.Layout ?? "flange";
                if (!TestLayouts.Contains(layout)) problems.Add(where + ".layout must be one of " + string.Join(", ", TestLayouts) + ".");
                if (string.IsNullOrWhiteSpace(test.Primary)) problems.Add(where + ".primary (a profile) is required.");
                int secondaries = test.Secondaries?.Count ?? 0;
                // When the definition declares one secondary, a case gives exactly one. When it
                // declares several, a case gives at least one.
                if (secondaries == 0 || (d.Secondaries.Count == 1 && secondaries != 1))
                    problems.Add(where + ".secondaries: " + d.Name + " takes " + (d.Secondaries.Count == 1 ? "one secondary" : "one or more secondaries") + " (profiles).");
                // Example: a free case with three secondaries needs at least two primaryPoints and
                // six secondaryPoints.
                if (layout == "free" && ((test.PrimaryPoints?.Count ?? 0) < 2 || (test.SecondaryPoints?.Count ?? 0) < 2 * secondaries))
                    problems.Add(where + ": the free layout needs primaryPoints (two) and secondaryPoints (two per secondary).");
            }
            if (test.Values is JsonElement values && values.ValueKind != JsonValueKind.Null)
                TypedValues(d, values, problems, where + ".values");
        }

        /// <summary>
        /// The values of a call or a case, by parameter name, typed as their parameters are stored: int, double or
        /// string. A name that is no parameter or a value of the wrong type is added to <paramref name="errors"/>.
        /// </summary>
        public static List<(string Name, string Kind, double? Number, string Text)> TypedValues(PluginDefinition d, JsonElement values, List<string> errors, string what)
        {
            var typed = new List<(string Name, string Kind, double? Number, string Text)>();
            if (values.ValueKind != JsonValueKind.Object)
            {
                errors.Add(what + " must be an object of values by parameter name.");
                return typed;
            }
            foreach (JsonProperty property in values.EnumerateObject())
            {
                // Parameters are looked up case-sensitively here, although names were checked for
                // clashes case-insensitively.
                PluginParameter p = d.Parameters.FirstOrDefault(x => x != null && x.Name == property.Name);
                if (p == null)
                {
                    errors.Add(what + "." + property.Name + " is not a parameter of " + d.Name + " (" + string.Join(", ", d.Parameters.Where(x => x != null).Select(x => x.Name)) + ").");
                    continue;
                }
                string kind = FieldType(p.Type);
                JsonElement v = property.Value;
                // Text-stored parameters take only JSON strings. A number given for a profile is
                // refused, not converted.
                if (kind == "string")
                {
                    if (v.ValueKind == JsonValueKind.String) typed.Add((p.Name, kind, null, v.GetString()));
                    else errors.Add(what + "." + p.Name + " is " + p.Type + ": give text.");
                    continue;
                }
                // Booleans are accepted only for yesno, as 1 and 0. Every other numeric parameter
                // needs a JSON number.
                double? number = v.ValueKind == JsonValueKind.Number ? v.GetDouble()
                    : v.ValueKind == JsonValueKind.True && p.Type == "yesno" ? 1
                    : v.ValueKind == JsonValueKind.False && p.Type == "yesno" ? 0
                    : (double?)null;
                if (number == null) errors.Add(what + "." + p.Name + " is " + p.Type + ": give a number.");
                else if (kind == "int" && number.Value % 1 != 0) errors.Add(what + "." + p.Name + " is " + p.Type + ": give a whole number (got " + number.Value.ToString(CultureInfo.InvariantCulture) + ").");
                else typed.Add((p.Name, kind, number, null));
            }
            return typed;
        }
    }
}
