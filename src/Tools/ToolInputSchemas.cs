using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Repairs the tools' input schemas after the host is built. A tool without number types whose
    /// schema holds an untyped node is built again with the SDK's default serializer options. Every
    /// schema then loses its <c>"null"</c> type alternatives, its null defaults and any description
    /// text that restates the default. The tools in <see cref="ShareNestedIn"/> also get their
    /// repeated nested objects written once under <c>$defs</c>.
    /// </summary>
    public static class ToolInputSchemas
    {
        /// <summary>
        /// The tools whose repeated nested objects are written once under <c>$defs</c> and
        /// pointed at by <c>$ref</c>.
        /// </summary>
        internal static readonly HashSet<string> ShareNestedIn = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Rebuilds the input schemas. A schema is rebuilt from a scratch copy of the tool's
        /// method and not from the tool the host registered. Returns how many tools it rebuilt.
        /// </summary>
        public static int Restore(IEnumerable<McpServerTool> tools, System.IServiceProvider services, ILogger logger)
        {
            // Any failure while the schemas are walked leaves every tool with the schema it was
            // built with, so a schema problem never stops the server from starting.
            try
            {
                return RestoreAll(tools, services, logger);
            }
            catch (System.Exception exception)
            {
                logger.LogWarning("Could not rebuild the tools' input schemas; number parameters may show no type: {Message}",
                                  exception.Message);
                return 0;
            }
        }

        private static int RestoreAll(IEnumerable<McpServerTool> tools, System.IServiceProvider services, ILogger logger)
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The reflection index is built only when the first tool needs a rebuild, so a host
            // where no schema qualifies never scans the assembly.
            Dictionary<string, MethodInfo> methods = null;
            int restored = 0;
            int kept = 0;
            foreach (McpServerTool tool in tools)
            {
                string name = tool.ProtocolTool.Name;
                // Only a tool without number types whose schema holds an untyped node is rebuilt;
                // every other schema is kept as it was built.
                JsonElement schema = tool.ProtocolTool.InputSchema;
                // The name lookup needs an exact tool-name match; a tool whose method is not found
                // is counted as neither rebuilt nor kept.
                if (!ToolRegistration.HasNumberTypes(name) && HasUntypedNode(schema)
                    && (methods ??= ToolMethods()).TryGetValue(name, out MethodInfo method))
                {
                    try
                    {
                        var options = new McpServerToolCreateOptions
                        {
                            Name = name,
                            SerializerOptions = McpJsonUtilities.DefaultOptions,
                            Services = services,
                        };
                        // An instance method needs a target factory, but this copy only serves to
                        // read its schema, so the factory throws if anything ever tries to invoke
                        // it.
                        schema = (method.IsStatic
                                    ? McpServerTool.Create(method, (object)null, options)
                                    : McpServerTool.Create(method,
                                          (RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> _) =>
                                              throw new System.InvalidOperationException("schema copy only"),
                                          options)).ProtocolTool.InputSchema;
                        restored++;
                    }
                    catch (System.Exception exception)
                    {
                        logger.LogWarning("Could not rebuild the input schema of {Tool}; it keeps the one built with the result options: {Message}",
                                          name, exception.Message);
                    }
                }
                else
                {
                    kept++;
                }
                // Every tool passes through the null-marker cleanup, whether rebuilt, kept, or
                // left as it was after a failed rebuild.
                JsonElement final = Final(schema);
                // Sharing runs after the cleanup, so two objects that differed only in null
                // markers print the same and become one definition.
                tool.ProtocolTool.InputSchema = ShareNestedIn.Contains(name)
                                                    ? ShareRepeatedNested(final)
                                                    : final;
            }

            logger.LogDebug("Input schemas: {Restored} rebuilt with the default options, {Kept} kept as built, in {Ms} ms.",
                            restored, kept, stopwatch.ElapsedMilliseconds);
            return restored;
        }

        /// <summary>
        /// Drops the SDK's nullability markers: a <c>type</c> naming <c>null</c> beside a real
        /// one, a <c>default</c> of <c>null</c>, and a <c>description</c> sentence restating a
        /// non-null <c>default</c>. Returns the schema unchanged when nothing was dropped.
        /// </summary>
        internal static JsonElement Final(JsonElement schema)
        {
            if (schema.ValueKind != JsonValueKind.Object)
            {
                return schema;
            }
            // The element is read-only, so it is edited as a mutable node tree and parsed back
            // afterwards.
            JsonNode root = JsonNode.Parse(schema.GetRawText());
            if (!Simplify(root))
            {
                return schema;
            }
            // Cloning detaches the root from the document, which is disposed when the method
            // returns.
            using var document = JsonDocument.Parse(root.ToJsonString());
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Writes each identical object node with <c>properties</c> that occurs more than once below
        /// the top level of the schema's <c>properties</c>, and whose printed text is at least
        /// <paramref name="minChars"/> long, once under <c>$defs</c>. Each occurrence is replaced by
        /// a <c>$ref</c> to it. A definition takes the field name of its first occurrence, with a
        /// number appended when a different object already took that name.
        /// </summary>
        internal static JsonElement ShareRepeatedNested(JsonElement schema, int minChars = 150)
        {
            JsonObject root;
            JsonObject properties;
            // A schema that is not an object, or has no properties object, is returned as it came
            // in.
            if (schema.ValueKind != JsonValueKind.Object
                || (root = JsonNode.Parse(schema.GetRawText()) as JsonObject) == null
                || (properties = root["properties"] as JsonObject) == null)
            {
                return schema;
            }
            // Which of the objects at least as long as the bound repeat, with how often.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var property in properties)
            {
                CountNested(property.Value, 1, counts, minChars);
            }
            // When no object repeats, the schema is returned untouched and no empty $defs is
            // added.
            if (!counts.Any(c => c.Value > 1))
            {
                return schema;
            }
            var defs = new JsonObject();
            var labels = new Dictionary<string, string>(StringComparer.Ordinal);
            // The member list is copied first because ShareNested replaces entries of the objects
            // it walks.
            foreach (var property in properties.ToList())
            {
                ShareNested(property.Value, 1, counts, labels, defs, minChars);
            }
            // Counts also include objects nested inside a repeated object; those vanish from the
            // tree once their parent is replaced, so this pass can still produce no definitions.
            if (defs.Count == 0)
            {
                return schema;
            }
            root["$defs"] = defs;
            using var document = JsonDocument.Parse(root.ToJsonString());
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Depth 1 is the value of a top-level property, so only objects deeper than that are
        /// shared, and top-level parameters stay inline.
        /// </summary>
        private static bool IsSharable(JsonNode node, int depth, int minChars) =>
            depth >= 2 && node is JsonObject object_ && object_["type"] is JsonValue type
                       && type.TryGetValue(out string name) && name == "object"
                       && object_["properties"] is JsonObject
                       && object_.ToJsonString().Length >= minChars;

        /// <summary>
        /// Counting uses the same depth numbering and the same length bound as the replacement
        /// pass; if the two differ, a counted object could be skipped or a lone object could be
        /// shared.
        /// </summary>
        private static void CountNested(JsonNode node, int depth, Dictionary<string, int> counts, int minChars)
        {
            if (node is JsonObject object_)
            {
                if (IsSharable(object_, depth, minChars))
                {
                    string printed = object_.ToJsonString();
                    // The printed text is the key, so two objects count as identical only when
                    // their members print in the same order.
                    counts[printed] = counts.TryGetValue(printed, out int count) ? count + 1 : 1;
                }
                foreach (var member in object_)
                {
                    CountNested(member.Value, depth + 1, counts, minChars);
                }
            }
            else if (node is JsonArray array)
            {
                foreach (JsonNode member in array)
                {
                    CountNested(member, depth + 1, counts, minChars);
                }
            }
        }

        /// <summary>
        /// Replaces every repeated sharable node below <paramref name="node"/> by a <c>$ref</c> to
        /// its definition, and descends into the nodes it does not replace.
        /// </summary>
        private static void ShareNested(JsonNode node, int depth, Dictionary<string, int> counts,
                                        Dictionary<string, string> labels, JsonObject defs, int minChars)
        {
            if (node is JsonObject object_)
            {
                foreach (KeyValuePair<string, JsonNode> member in object_.ToList())
                {
                    // Sharability is tested on the child at its own depth (depth + 1), matching
                    // how CountNested saw it.
                    if (member.Value is JsonObject child && IsSharable(child, depth + 1, minChars)
                        && counts.TryGetValue(child.ToJsonString(), out int occurrences) && occurrences > 1)
                    {
                        string printed = child.ToJsonString();
                        // The first occurrence fixes the definition name; later copies of the same
                        // object reuse it.
                        if (!labels.TryGetValue(printed, out string name))
                        {
                            name = member.Key;
                            // When another object already holds the field name, a suffix is
                            // appended: a second "point" becomes "point2", then "point3".
                            for (int suffix = 2; defs.ContainsKey(name); suffix++)
                            {
                                name = member.Key + suffix.ToString(CultureInfo.InvariantCulture);
                            }
                            labels[printed] = name;
                            // The definition is a clone, because a node cannot have two parents
                            // and the original is replaced right after.
                            defs[name] = child.DeepClone();
                        }
                        // A replaced object is not descended into, so objects nested inside it
                        // keep their inline form.
                        object_[member.Key] = new JsonObject { ["$ref"] = "#/$defs/" + name };
                    }
                    else
                    {
                        ShareNested(member.Value, depth + 1, counts, labels, defs, minChars);
                    }
                }
            }
            else if (node is JsonArray array)
            {
                foreach (JsonNode member in array)
                {
                    ShareNested(member, depth + 1, counts, labels, defs, minChars);
                }
            }
        }

        private static bool Simplify(JsonNode node)
        {
            bool changed = false;
            if (node is JsonArray array)
            {
                foreach (JsonNode item in array)
                {
                    changed |= Simplify(item);
                }
                return changed;
            }
            if (node is not JsonObject object_)
            {
                return false;
            }
            // A null default is removed; a non-null default stays, and only a description sentence
            // restating it is removed.
            if (object_.TryGetPropertyValue("default", out JsonNode fallback))
            {
                // The node parser reads a JSON null as a present key with a null value, and this
                // is how null defaults are found.
                if (fallback is null)
                {
                    object_.Remove("default");
                    changed = true;
                }
                else if (object_["description"] is JsonValue description && description.TryGetValue(out string text))
                {
                    // A null result means there was no restated default, and the description is
                    // left as it was.
                    string stripped = WithoutRestatedDefault(text, fallback);
                    if (stripped is not null)
                    {
                        object_["description"] = stripped;
                        changed = true;
                    }
                }
            }
            if (object_["type"] is JsonArray alternatives && alternatives.Any(IsNullName))
            {
                // The remaining types are cloned because a node that still belongs to the old
                // array cannot be added elsewhere.
                JsonNode[] named = alternatives.Where(t => !IsNullName(t)).Select(t => t?.DeepClone()).ToArray();
                // A single remaining type is written as a plain string; ["number","null"] becomes
                // "number".
                object_["type"] = named.Length == 1 ? named[0] : new JsonArray(named);
                changed = true;
            }
            foreach (var member in object_.ToList())
            {
                changed |= Simplify(member.Value);
            }
            return changed;
        }

        private static bool IsNullName(JsonNode type) =>
            type is JsonValue value && value.TryGetValue(out string name) && name == "null";

        internal static string WithoutRestatedDefault(string description, JsonNode fallback)
        {
            // Removes a "Default <value>." or "Default: <value>." sentence, the value bare or in
            // double or single quotes, that starts the text or follows whitespace. "efault" is the
            // quick check before any pattern is built.
            if (description.IndexOf("efault", StringComparison.Ordinal) < 0 || fallback is not JsonValue value)
            {
                return null;
            }
            string text = value.GetValueKind() switch
            {
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => value.ToJsonString(),
                JsonValueKind.String => value.GetValue<string>(),
                _ => null,
            };
            // An empty string default would build a pattern that matches "Default ." and similar
            // text, so it is skipped.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            string literal = System.Text.RegularExpressions.Regex.Escape(text);
            string quoted = "\"" + literal + "\"";
            string quotedSingle = "'" + literal + "'";
            // Example: for a default of 5, "Count. Default: 5. Max 9." becomes "Count. Max 9.".
            // The captured leading whitespace is put back, and the lookahead requires the period
            // to end a word.
            string pattern = "(^|\\s)Default:? (?:" + literal + "|" + quoted + "|" + quotedSingle + ")\\.(?=\\s|$)";
            string stripped = System.Text.RegularExpressions.Regex.Replace(
                description, pattern, "$1",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // The length comparison tells whether anything was removed; the doubled spaces the
            // removal leaves are then collapsed.
            return stripped.Length != description.Length
                       ? System.Text.RegularExpressions.Regex.Replace(stripped, "  +", " ").Trim()
                       : null;
        }

        /// <summary>This assembly's types; with no host assembly, those that fail to load (built on a host type) are left out.</summary>
        internal static System.Type[] LoadableTypes()
        {
            try
            {
                return typeof(ToolInputSchemas).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException caught)
            {
                // When some types fail to load, the types that did load are still searched, so
                // most tools can still be rebuilt.
                return caught.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>
        /// Indexes the tool methods of this assembly's tool types by tool name; of several
        /// methods with one name, the first is taken.
        /// </summary>
        private static Dictionary<string, MethodInfo> ToolMethods()
        {
            System.Type[] types = LoadableTypes();
            // Static and instance methods are included because tool methods may be declared
            // either way; tools are public, and a private helper is not read.
            return (from type in types
                    where type.GetCustomAttribute<McpServerToolTypeAttribute>() != null
                    from method in type.GetMethods(BindingFlags.Static | BindingFlags.Public
                                                   | BindingFlags.Instance)
                    let attribute = method.GetCustomAttribute<McpServerToolAttribute>()
                    where attribute != null && !string.IsNullOrEmpty(attribute.Name)
                    select (Method: method, attribute.Name))
                .GroupBy(x => x.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Method, StringComparer.Ordinal);
        }

        /// <summary>
        /// Whether the schema holds an untyped node: a boolean schema, or an object with neither a
        /// type nor a reference, an enumeration, a constant or a combining keyword, at the top or
        /// nested under properties, definitions, items, additional properties or an alternatives list.
        /// </summary>
        internal static bool HasUntypedNode(JsonElement schema)
        {
            // A true or false schema carries no type at all, so it counts as untyped.
            if (schema.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return true;
            }
            if (schema.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Any one of these keywords constrains the node enough that it is treated as typed.
            if (!schema.TryGetProperty("type", out _) && !schema.TryGetProperty("$ref", out _)
                && !schema.TryGetProperty("enum", out _) && !schema.TryGetProperty("const", out _)
                && !schema.TryGetProperty("anyOf", out _) && !schema.TryGetProperty("oneOf", out _)
                && !schema.TryGetProperty("allOf", out _) && !schema.TryGetProperty("not", out _))
            {
                return true;
            }
            foreach (JsonProperty member in schema.EnumerateObject())
            {
                JsonElement value = member.Value;
                bool nested = member.Name switch
                {
                    "properties" or "$defs" or "definitions" or "patternProperties"
                        => value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Any(p => HasUntypedNode(p.Value)),
                    "items" or "additionalProperties" or "not" or "contains"
                        => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Any(HasUntypedNode) : HasUntypedNode(value),
                    "anyOf" or "allOf" or "oneOf" or "prefixItems"
                        => value.ValueKind == JsonValueKind.Array && value.EnumerateArray().Any(HasUntypedNode),
                    _ => false,
                };
                if (nested)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
