/*
 * Checks the arguments given to a saved tool against the parameters its definition declares,
 * writes the accepted ones as a JSON object for the recipe, and describes the same parameters as a
 * JSON Schema. Build gathers all problems instead of stopping at the first one: unknown keys,
 * missing required values, and values that CheckValue rejects. CheckValue holds the per-type rules
 * for number, integer, string, boolean, objects and strings. InputSchema maps those same types to
 * schema entries, with both list types shown as arrays of strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TeklaMcpServer.SavedTools
{
    /// <summary>
    /// Checks the arguments made for a saved tool against the parameters the recipe declared, before the recipe
    /// runs, and builds the input schema the tool advertises.
    /// </summary>
    public static class SavedToolArguments
    {
        /// <summary>
        /// The arguments to hand the recipe, as JSON keyed by parameter name: the values made, with the defaults
        /// filled in for the ones left out.
        /// </summary>
        public static string Build(SavedToolDefinition definition, IReadOnlyDictionary<string, JsonElement> given,
                                   out List<string> problems) {
            problems = new List<string>();
            // ToDictionary throws if two parameters share a name under ordinal, case-sensitive
            // comparison.
            Dictionary<string, SavedToolParameter> byName = definition.Parameters.ToDictionary(
                p => p.Name, StringComparer.Ordinal);
            // For example, given {"spn":1} for a tool whose inputs are span and load, the problem
            // reads "'spn' is not an input of <name>; its inputs are span, load."
            if (given != null)
                foreach (string key in given.Keys.Where(k => !byName.ContainsKey(k)))
                    problems.Add("'" + key + "' is not an input of " + definition.Name + (byName.Count == 0
                        ? " (it takes none)." : "; its inputs are " + string.Join(", ", byName.Keys) + "."));

            using (MemoryStream stream = new MemoryStream())
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream)) {
                writer.WriteStartObject();
                // The output keeps the declaration order of the parameters, not the order in which
                // the values were given.
                foreach (SavedToolParameter p in definition.Parameters) {
                    JsonElement chosen;
                    // An explicit JSON null counts as left out, so it falls back to the default or
                    // to the required error.
                    if (given != null && given.TryGetValue(p.Name, out chosen)
                            && chosen.ValueKind != JsonValueKind.Null) {
                        // chosen
                    } else if (p.Default != null) {
                        // Defaults also go through CheckValue below, so a default outside its own
                        // minimum or maximum is reported as a problem.
                        chosen = p.Default.GetValueOrDefault();
                    } else if (p.Required) {
                        problems.Add("'" + p.Name + "' is required: " + p.Description);
                        continue;
                    } else {
                        continue;       // Not required and no default: leave out.
                    }

                    // A failing value is reported and left out while the other parameters are
                    // still written, so the JSON is returned even when problems is not empty.
                    string problem = CheckValue(p, chosen);
                    if (problem != null)
                        problems.Add("'" + p.Name + "' " + problem);
                    else {
                        writer.WritePropertyName(p.Name);
                        chosen.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
                writer.Flush();
                // Flush is needed here because the return is evaluated before the writer is
                // disposed; without it, buffered bytes would be missing from the array.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>How one supplied value differs from the parameter it fills, or null when it fits.</summary>
        public static string CheckValue(SavedToolParameter p, JsonElement value) {
            switch (p.Type) {
                case "number":
                case "integer": {
                        double number;
                        // Only JSON numbers that read as finite doubles pass, so text such as "5"
                        // is rejected.
                        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out number) || double.IsNaN(number) || double.IsInfinity(number))
                            return "must be a " + p.Type + ".";
                        // Whole-valued numbers pass as integers: 3.0 is accepted, while 2.5 gives
                        // "must be a whole number."
                        if (p.Type == "integer" && Math.Abs(number - Math.Round(number)) > 0)
                            return "must be a whole number.";
                        // The bounds are inclusive; with a minimum of 0, the value 0 passes and -1
                        // gives "is -1, below the minimum 0."
                        if (p.Minimum.HasValue && number < p.Minimum.GetValueOrDefault())
                            return "is " + number.ToString(CultureInfo.InvariantCulture) + ", below the minimum " + p.Minimum.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + ".";
                        if (p.Maximum.HasValue && number > p.Maximum.GetValueOrDefault())
                            return "is " + number.ToString(CultureInfo.InvariantCulture) + ", above the maximum " + p.Maximum.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + ".";
                        return null;
                    }
                case "string": {
                        if (value.ValueKind != JsonValueKind.String)
                            return "must be text.";
                        string text = value.GetString() ?? string.Empty;
                        // Length is counted in UTF-16 characters, and the enum match is ordinal,
                        // so "Yes" does not match "yes".
                        if (text.Length > 2000)
                            return "is longer than 2,000 characters.";
                        if (p.Enum != null && p.Enum.Count > 0 && !p.Enum.Contains(text, StringComparer.Ordinal))
                            return "must be one of " + string.Join(", ", p.Enum) + ".";
                        return null;
                    }
                case "boolean":
                    return value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False
                         ? null : "must be true or false.";
                case "objects":
                case "strings":
                    if (value.ValueKind != JsonValueKind.Array)
                        return p.Type == "objects"
                            ? "must be a list of GUIDs or Tekla object ids (as text)." : "must be a list of text values.";
                    // Every item must be a non-blank string; the first bad item ends the check
                    // with one message.
                    if (value.GetArrayLength() > 5000)
                        return "has more than 5,000 items.";
                    foreach (JsonElement item in value.EnumerateArray())
                        if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                            return "must hold only non-empty text items"
                                 + (p.Type == "objects" ? " (GUIDs or Tekla ids, e.g. \"12345\")." : ".");
                    return null;
                default:
                    // A misspelled type in a definition makes every value given or defaulted for
                    // that parameter fail.
                    return "has an unknown type '" + p.Type + "'.";
            }
        }

        /// <summary>The inputSchema a saved tool advertises, built from its declared parameters.</summary>
        public static JsonElement InputSchema(SavedToolDefinition definition) {
            using (MemoryStream stream = new MemoryStream())
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream)) {
                writer.WriteStartObject();
                writer.WriteString("type", "object");
                writer.WriteStartObject("properties");
                foreach (SavedToolParameter p in definition.Parameters) {
                    writer.WriteStartObject(p.Name);
                    // Types other than the two list types are written verbatim as the schema type,
                    // including unknown ones.
                    if (p.Type == "objects" || p.Type == "strings") {
                        writer.WriteString("type", "array");
                        writer.WriteStartObject("items");
                        writer.WriteString("type", "string");
                        writer.WriteEndObject();
                    }
                    else
                        writer.WriteString("type", p.Type);
                    // The unit is appended in brackets, for example "Span length [mm]".
                    writer.WriteString("description", p.Description + (string.IsNullOrEmpty(p.Unit) ? string.Empty : " [" + p.Unit + "]"));
                    if (p.Minimum.HasValue)
                        writer.WriteNumber("minimum", p.Minimum.GetValueOrDefault());
                    if (p.Maximum.HasValue)
                        writer.WriteNumber("maximum", p.Maximum.GetValueOrDefault());
                    if (p.Enum != null && p.Enum.Count > 0) {
                        writer.WriteStartArray("enum");
                        foreach (string choice in p.Enum)
                            writer.WriteStringValue(choice);
                        writer.WriteEndArray();
                    }
                    // The default is copied as given; it is not checked against the parameter
                    // here.
                    if (p.Default != null) {
                        writer.WritePropertyName("default");
                        p.Default.GetValueOrDefault().WriteTo(writer);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();

                // The required array is omitted entirely when no parameter is required.
                List<string> required = definition.Parameters.Where(p => p.Required).Select(p => p.Name).ToList();
                if (required.Count > 0) {
                    writer.WriteStartArray("required");
                    foreach (string name in required)
                        writer.WriteStringValue(name);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
                writer.Flush();
                // Clone copies the root out of the document, so the returned element stays usable
                // after the JsonDocument is disposed.
                using (JsonDocument document = JsonDocument.Parse(stream.ToArray()))
                    return document.RootElement.Clone();
            }
        }
    }
}
