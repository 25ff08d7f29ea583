using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Argument renames a caller may use instead of the names a tool was written with:
/// <c>guid</c> and <c>guids</c> read as each other where the tool takes only one of
/// them, <c>part</c> and <c>id</c> read as <c>guid</c>, <c>limit</c>/<c>maxResults</c>,
/// <c>query</c>/<c>search</c> and <c>phase</c>/<c>phaseNumber</c>. Switches the tool
/// does not have (<c>commit</c>, <c>commitMessage</c>, <c>dryRun</c>) are dropped
/// rather than bound. Values of the wrong JSON type are converted where the tool's
/// schema says what they were meant as.
///
/// Every change is told in a note. A call that sends both names of a pair is read as
/// written. A list of several objects where the tool takes one is refused.
/// </summary>
internal static class ToolArgumentAliases
{
    /// <summary>What the alias pass did: the notes, a refusal, and the notes kept out of the banner.</summary>
    public sealed record Outcome(
        IReadOnlyList<string> Notes,
        string? Refusal,
        IReadOnlyList<string>? Quiet = null)
    {
        /// <summary>No renames and no refusal: the arguments are used exactly as written.</summary>
        public static readonly Outcome None = new(Array.Empty<string>(), null);

        public IReadOnlyList<string> Notes { get; init; } = Notes;
        public string? Refusal { get; init; } = Refusal;
        public IReadOnlyList<string>? Quiet { get; init; } = Quiet;

        /// <summary>Every note there is to say, banner-worthy or not.</summary>
        public IReadOnlyList<string> All
            => Quiet is { Count: > 0 }
                ? Notes.Concat(Quiet).ToList()
                : Notes;
    }

    /// <summary>A value converted to the type the tool takes, and how to tell it.</summary>
    internal sealed record Coerced(JsonElement Value, string Description, string Wanted);

    /// <summary>The field of a tool result that carries the notes.</summary>
    public const string ResultField = "argumentAliases";

    /// <summary>
    /// Reads a JSON string whose text is a JSON object as that object: produced by
    /// models that serialize an object argument to a string.
    /// </summary>
    public static bool TryReadObjectString(JsonElement value, out JsonElement obj)
    {
        obj = default;
        // Checking for the surrounding braces first keeps ordinary strings such as a GUID from
        // going through a parse that throws.
        if (value.ValueKind is not JsonValueKind.String
            || value.GetString()?.Trim() is not { Length: >= 2 } text
            || text[0] is not '{' || text[text.Length - 1] is not '}')
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind is not JsonValueKind.Object)
            {
                return false;
            }

            // Clone is needed because the document is disposed when this block ends, and an
            // element not cloned would still point into it.
            obj = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            // Not JSON after all ("{not valid}"), and that is a string the object
            // checks were always right to refuse.
            return false;
        }
    }

    public static string ObjectStringNote(string what)
        => what + " was sent as a JSON string holding an object; it was read as" +
           " that object (send it as an object next time).";

    /// <summary>
    /// The hint starts with a space because it is appended to a message. The kind is lowercased,
    /// for example "array" or "number".
    /// </summary>
    public static string NotAnObjectHint(string what, JsonValueKind kind)
        => kind is JsonValueKind.String
            ? " A string is read as the object only when its text is a valid JSON" +
              " object such as {\"guids\": [\"...\"]}; send " + what +
              " as an object of parameter names to values."
            : " Send " + what + " as one object of parameter names to values, not a " +
              kind.ToString().ToLowerInvariant() + ".";

    public static Outcome Apply(
        string toolName,
        JsonElement inputSchema,
        IDictionary<string, JsonElement> arguments)
        => ApplyCore(toolName, inputSchema, arguments, false);

    /// <summary>
    /// The same renames and conversions as <see cref="Apply"/>, except that a string
    /// argument that reads as a plan reference is left as it was sent.
    /// </summary>
    public static Outcome ApplyBeforeReferences(
        string toolName,
        JsonElement inputSchema,
        IDictionary<string, JsonElement> arguments)
        => ApplyCore(toolName, inputSchema, arguments, true);

    // Names whose description counts as a selection fallback when it mentions
    // "selection" at all.
    private static readonly HashSet<string> SelectionFallbackNames = new(StringComparer.Ordinal)
    {
        "guids", "guid", "parts", "partGuids", "targetGuids"
    };

    /// <summary>
    /// Whether the property's description says that leaving it out makes the tool
    /// use the objects selected in Tekla.
    /// </summary>
    internal static bool IsSelectionFallback(string name, JsonElement property)
    {
        if (property.ValueKind is not JsonValueKind.Object
            || !property.TryGetProperty("description", out var description)
            || description.ValueKind is not JsonValueKind.String)
        {
            return false;
        }

        // "Tekla selection" counts for any property. Plain "selection" counts only for the listed
        // names, so "uses the current selection if omitted" marks guids but not some other
        // property.
        var text = description.GetString() ?? string.Empty;
        return text.IndexOf("Tekla selection", StringComparison.OrdinalIgnoreCase) >= 0
               || (SelectionFallbackNames.Contains(name)
                   && text.IndexOf("selection", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// The order of the passes matters. Nulls go first, so an optional guid sent as null is never
    /// renamed to guids. The guid and guids passes run before part and id, so those two only fill a
    /// guid still missing. Every rename runs before the conversion loop, which looks up each schema
    /// property under the name the tool uses, so maxResults "10" ends up as limit 10.
    /// </summary>
    private static Outcome ApplyCore(
        string toolName,
        JsonElement inputSchema,
        IDictionary<string, JsonElement> arguments,
        bool planReferences)
    {
        if (arguments is null || arguments.Count == 0)
        {
            return Outcome.None;
        }

        // No property schema, nothing to check against; the tool's own reply
        // is the best account left.
        if (inputSchema.ValueKind is not JsonValueKind.Object
            || !inputSchema.TryGetProperty("properties", out var properties)
            || properties.ValueKind is not JsonValueKind.Object)
        {
            return Outcome.None;
        }

        // Names compare ordinally, so "GUID" is not taken for "guid".
        var names = new HashSet<string>(
            properties.EnumerateObject().Select(p => p.Name),
            StringComparer.Ordinal);
        var notes = new List<string>(2);
        var quiet = new List<string>();

        // Non-string entries in required become the empty string, which matches no argument name.
        var required = inputSchema.TryGetProperty("required", out var requiredEl)
                       && requiredEl.ValueKind is JsonValueKind.Array
            ? new HashSet<string>(
                requiredEl.EnumerateArray().Select(n => n.GetString() ?? string.Empty),
                StringComparer.Ordinal)
            : new HashSet<string>();

        // A null for an optional property means "not given". What is dropped here is
        // named, because the default it falls back to depends on the tool.
        foreach (var name in arguments.Keys.ToList())
        {
            var value = arguments[name];
            // A null is kept when the property is required, so the tool reports it. It is also
            // kept when the schema does not list the name at all.
            if (value.ValueKind is not JsonValueKind.Null
                || required.Contains(name)
                || !properties.TryGetProperty(name, out var property))
            {
                continue;
            }

            // Removed, not set to an empty array: an empty array would say "none
            // are wanted" where not saying anything says the tool's own default
            // does.
            arguments.Remove(name);
            var said = "'" + name + "' was null and was read as not given (" +
                       toolName + " uses the default).";
            // A null that falls back to the Tekla selection is a banner note, because it changes
            // what the call acts on. A plain default is a banner note only when the schema
            // declares one, and otherwise it goes to the quiet notes.
            if (IsSelectionFallback(name, property))
            {
                notes.Add("'" + name + "' was null and was read as not given, " +
                          "so " + toolName + " used the objects selected in Tekla now. " +
                          "If that was not meant, pass '" + name + "' with the objects.");
            }
            else if (property.ValueKind is JsonValueKind.Object
                     && property.TryGetProperty("default", out _))
            {
                notes.Add(said);
            }
            else
            {
                quiet.Add(said);
            }
        }

        // The tool takes guids but the call sent guid: read it as a list.
        if (Only(names, "guids", "guid") && Only(arguments, "guid", "guids"))
        {
            // The Only check guarantees 'guid' is present here. An object or boolean sent as guid
            // matches none of the branches and is left as sent.
            var sent = arguments["guid"];
            if (sent.ValueKind is JsonValueKind.String)
            {
                arguments["guids"] = JsonSerializer.SerializeToElement(new[] { sent });
                arguments.Remove("guid");
                notes.Add("'guid' was read as guids: [" + Quote(sent) +
                          "] (" + toolName + " takes guids, a list).");
            }
            else if (sent.ValueKind is JsonValueKind.Number)
            {
                // A number is passed on as its raw text, so guid 12345 becomes guids ["12345"].
                arguments["guids"] = JsonSerializer.SerializeToElement(
                    new[] { sent.GetRawText() });
                arguments.Remove("guid");
                notes.Add("'guid' was read as guids: [\"" + sent.GetRawText() +
                          "\"] (" + toolName + " takes guids, a list).");
            }
            else if (sent.ValueKind is JsonValueKind.Array)
            {
                arguments["guids"] = sent;
                arguments.Remove("guid");
                notes.Add("'guid' was read as guids (" + toolName +
                          " takes guids, a list).");
            }
        }
        // The tool takes one guid but the call sent guids: only a one-item list
        // is that object; an empty or longer list is refused.
        else if (Only(names, "guid", "guids") && Only(arguments, "guids", "guid"))
        {
            var sentGuids = arguments["guids"];
            if (sentGuids.ValueKind is JsonValueKind.Array)
            {
                var items = sentGuids.EnumerateArray().ToList();
                // A single item that is neither a string nor a number, for example an object, is
                // refused like a longer list.
                if (items.Count is 1 &&
                    items[0].ValueKind is JsonValueKind.String or JsonValueKind.Number)
                {
                    arguments["guid"] = items[0];
                    arguments.Remove("guids");
                    notes.Add("'guids' was read as guid: " + Quote(items[0]) +
                              " (" + toolName + " takes one object).");
                }
                else
                {
                    // A refusal returns no notes, including any null-removal notes already
                    // gathered. The arguments have still been changed by that pass.
                    return new Outcome(
                        Array.Empty<string>(),
                        toolName + ": " +
                        (items.Count is 0
                            ? "'guids' is empty. Nothing was done. This tool takes ONE " +
                              "object as 'guid' (a GUID or Tekla object ID)."
                            : "'guids' has " + items.Count.ToString(CultureInfo.InvariantCulture) +
                              " items, but this tool takes ONE object as 'guid' (a GUID or " +
                              "Tekla object ID). Nothing was done. Call it once per object; " +
                              "only a one-item guids list is read as guid."));
                }
            }
            else if (sentGuids.ValueKind is JsonValueKind.String)
            {
                arguments["guid"] = sentGuids;
                arguments.Remove("guids");
                notes.Add("'guids' was read as guid: " + Quote(sentGuids) +
                          " (" + toolName + " takes one object).");
            }
        }

        // A list sent as guid where the tool takes only guid: a one-item list is
        // that object, anything else is refused.
        if (Only(names, "guid", "guids") &&
            arguments.TryGetValue("guid", out var soleGuid) &&
            soleGuid.ValueKind is JsonValueKind.Array)
        {
            // Nested lists and an empty list both land in the refusal. An empty list reads as
            // "list of 0 item(s)".
            var items = soleGuid.EnumerateArray().ToList();
            if (items.Count == 1 &&
                items[0].ValueKind is JsonValueKind.String or JsonValueKind.Number)
            {
                arguments["guid"] = items[0];
                notes.Add("'guid' was a list with one item and was read as guid: " +
                          Quote(items[0]) + " (" + toolName + " takes one object).");
            }
            else
            {
                return new Outcome(
                    Array.Empty<string>(),
                    toolName + ": 'guid' must be ONE GUID or Tekla object ID, but a " +
                    "list of " + items.Count.ToString(CultureInfo.InvariantCulture) +
                    " item(s) was given. Nothing was done. Call it once per object; " +
                    "only a one-item list is read as guid.");
            }
        }

        // Where the tool takes both guid and guids, a list sent as guid is one
        // object when it has one item and the guids list when it has more.
        if (names.Contains("guid") && names.Contains("guids") &&
            !arguments.ContainsKey("guids") &&
            arguments.TryGetValue("guid", out var pairedGuid) &&
            pairedGuid.ValueKind is JsonValueKind.Array)
        {
            // An empty list, or a single item that is not a string or number, is left under guid
            // as sent.
            var items = pairedGuid.EnumerateArray().ToList();
            if (items.Count == 1 &&
                items[0].ValueKind is JsonValueKind.String or JsonValueKind.Number)
            {
                arguments["guid"] = items[0];
                notes.Add("'guid' was a list with one item and was read as guid: " +
                          Quote(items[0]) + ".");
            }
            else if (items.Count > 1)
            {
                arguments["guids"] = pairedGuid;
                arguments.Remove("guid");
                notes.Add("'guid' was a list of " +
                          items.Count.ToString(CultureInfo.InvariantCulture) +
                          " items and was read as guids (" + toolName +
                          " takes a list as guids).");
            }
        }

        // "part" and "id" name the object the tool calls guid, unless the tool
        // takes them as its own or the call already sent guid or guids.
        foreach (var alias in new[] { "part", "id" })
        {
            // 'part' is tried before 'id'. If both are sent, part becomes guid and id is left as
            // it was, because guid now exists.
            if (names.Contains("guid") && !names.Contains(alias) &&
                !arguments.ContainsKey("guids") &&
                arguments.TryGetValue(alias, out var aliased) &&
                !arguments.ContainsKey("guid"))
            {
                arguments["guid"] = aliased;
                arguments.Remove(alias);
                notes.Add("'" + alias + "' was read as guid (" + toolName +
                          " calls it guid).");
            }
        }

        if (Only(names, "limit", "maxResults") && Only(arguments, "maxResults", "limit"))
        {
            arguments["limit"] = arguments["maxResults"];
            arguments.Remove("maxResults");
            notes.Add("'maxResults' was read as limit (" + toolName + " calls it limit).");
        }
        else if (Only(names, "maxResults", "limit") && Only(arguments, "limit", "maxResults"))
        {
            arguments["maxResults"] = arguments["limit"];
            arguments.Remove("limit");
            notes.Add("'limit' was read as maxResults (" + toolName + " calls it maxResults).");
        }

        if (Only(names, "search", "query") && Only(arguments, "query", "search"))
        {
            Rename(arguments, "query", "search");
            notes.Add("'query' was read as search (" + toolName + " calls it search).");
        }
        else if (Only(names, "query", "search") && Only(arguments, "search", "query"))
        {
            Rename(arguments, "search", "query");
            notes.Add("'search' was read as query (" + toolName + " calls it query).");
        }

        // Only a whole number is renamed, so any other value reaches the tool
        // under the name it was sent with.
        if (Only(names, "phaseNumber", "phase") && Only(arguments, "phase", "phaseNumber") &&
            LooksLikeInteger(arguments["phase"]))
        {
            Rename(arguments, "phase", "phaseNumber");
            notes.Add("'phase' was read as phaseNumber (" + toolName + " calls it phaseNumber).");
        }

        // A confirmation switch the tool does not have is dropped with its note and
        // the call proceeds: refusing would only ask for the same call again without it.
        if (!names.Contains("commit") &&
            arguments.TryGetValue("commit", out var sentCommit) && IsBoolean(sentCommit, true))
        {
            // Only a commit of true reaches here, as a boolean or as its text. A commit of false
            // stays in the arguments.
            arguments.Remove("commit");
            // The && stops commitMessage from being removed when the tool does take it.
            var dropped = !names.Contains("commitMessage") && arguments.Remove("commitMessage")
                ? " and 'commitMessage'"
                : string.Empty;
            notes.Add("'commit'" + dropped + " was ignored: " +
                      ToolArgumentCheck.NoSuchSwitch(toolName, names, "commit"));
        }
        else if (!names.Contains("commit") && !names.Contains("commitMessage") &&
                 !arguments.ContainsKey("commit") && arguments.Remove("commitMessage"))
        {
            // "commitMessage" with no "commit" at all is the same stray switch.
            notes.Add("'commitMessage' was ignored: " +
                      ToolArgumentCheck.NoSuchSwitch(toolName, names, "commit"));
        }

        // A dry run asked of a tool without that switch is dropped the same way.
        if (!names.Contains("dryRun") &&
            arguments.TryGetValue("dryRun", out var sentPreview) && IsBoolean(sentPreview, false))
        {
            // Only a dryRun of false is dropped, as a boolean or its text. A dryRun of true stays
            // in the arguments.
            arguments.Remove("dryRun");
            notes.Add("'dryRun' was ignored: " +
                      ToolArgumentCheck.NoSuchSwitch(toolName, names, "dryRun"));
        }

        // The keys are copied first because entries are replaced inside the loop. Names the schema
        // does not list are passed over untouched.
        foreach (var name in arguments.Keys.ToList())
        {
            if (!properties.TryGetProperty(name, out var schema))
            {
                continue;
            }

            // A string that reads as a plan reference is left for the reference pass.
            if (planReferences && arguments[name].ValueKind is JsonValueKind.String &&
                PlanSteps.TryParse(arguments[name].GetString(), out _, out _))
            {
                continue;
            }

            // The value is converted first, and the two text checks below read the converted
            // value. So 5, where the tool takes a list of strings, is first wrapped to [5] and
            // then becomes ["5"].
            var coerced = CoerceValue(arguments[name], schema);
            if (coerced is not null)
            {
                // The note quotes the value as sent, so it has to be written before the value is
                // replaced.
                notes.Add("'" + name + "' " + Quote(arguments[name]) + " was read as " +
                          coerced.Description + " (" + toolName + " takes " + coerced.Wanted + ").");
                arguments[name] = coerced.Value;
            }

            // Numbers where the tool takes only text are read as that text.
            var value = arguments[name];
            if (value.ValueKind is JsonValueKind.Number && TakesTextOnly(schema))
            {
                // The raw text is kept, so 1.50 becomes "1.50", not "1.5".
                arguments[name] = JsonSerializer.SerializeToElement(value.GetRawText());
                quiet.Add("'" + name + "' " + value.GetRawText() +
                          " was read as the text \"" + value.GetRawText() +
                          "\" (" + toolName + " takes it as a string).");
            }
            else
            {
                if (value.ValueKind is JsonValueKind.Array &&
                    schema.TryGetProperty("items", out var stringItems) &&
                    TakesTextOnly(stringItems))
                {
                    if (value.EnumerateArray().Any(
                            item => item.ValueKind is JsonValueKind.Number))
                    {
                        var quoted = value.EnumerateArray()
                            .Select(item => item.ValueKind is JsonValueKind.Number
                                ? JsonSerializer.SerializeToElement(item.GetRawText())
                                : item)
                            .ToList();
                        arguments[name] = JsonSerializer.SerializeToElement(quoted);
                        quiet.Add("numbers in '" + name + "' were read as text (" +
                                  toolName + " takes a list of strings).");
                        // A list whose numbers were quoted skips the comma-join below for this
                        // property.
                        continue;
                    }
                }

                // A list sent where the tool describes the property as one
                // comma-separated string is joined into that string.
                if (value.ValueKind is JsonValueKind.Array &&
                    TakesTextOnly(schema) && IsCommaList(schema) &&
                    value.EnumerateArray().All(item =>
                        item.ValueKind is JsonValueKind.String or JsonValueKind.Number))
                {
                    // Items are joined with no spaces, so ["a", 2] becomes "a,2". An empty list
                    // passes the All check and becomes "".
                    var joined = string.Join(",",
                        value.EnumerateArray()
                            .Select(item => item.ValueKind is JsonValueKind.String
                                ? item.GetString()
                                : item.GetRawText()));
                    arguments[name] = JsonSerializer.SerializeToElement(joined);
                    notes.Add("'" + name + "' was sent as a list and read as \"" + joined +
                              "\" (" + toolName + " takes it as one comma-separated string).");
                }
            }
        }

        // When nothing changed, the shared None instance is returned instead of empty lists.
        return notes.Count > 0 || quiet.Count > 0
            ? new Outcome(notes, null, quiet)
            : Outcome.None;
    }

    /// <summary>
    /// One human line per argument whose JSON type is none the tool's schema declares
    /// for it. An integer is accepted where a number is declared, and a null for an
    /// optional property is not reported.
    /// </summary>
    public static IReadOnlyList<string> DescribeTypeMismatches(
        JsonElement inputSchema,
        IEnumerable<KeyValuePair<string, JsonElement>> arguments)
    {
        var problems = new List<string>();
        if (inputSchema.ValueKind is not JsonValueKind.Object
            || !inputSchema.TryGetProperty("properties", out var properties)
            || properties.ValueKind is not JsonValueKind.Object)
        {
            return problems;
        }

        var required = inputSchema.TryGetProperty("required", out var requiredEl)
                       && requiredEl.ValueKind is JsonValueKind.Array
            ? requiredEl.EnumerateArray().Select(n => n.GetString() ?? string.Empty).ToList()
            : new List<string>();

        foreach (var argument in arguments)
        {
            if (!properties.TryGetProperty(argument.Key, out var property))
            {
                continue;
            }

            if (!property.TryGetProperty("type", out var declared))
            {
                continue;
            }

            if (argument.Value.ValueKind is JsonValueKind.Null && !required.Contains(argument.Key))
            {
                continue;
            }

            var wanted = declared.ValueKind is JsonValueKind.Array
                ? declared.EnumerateArray()
                    .Where(t => t.ValueKind is JsonValueKind.String)
                    .Select(t => t.GetString() ?? string.Empty)
                    .ToList()
                : new List<string>(1) { declared.GetString() ?? string.Empty };

            var givenKind = argument.Value.ValueKind switch
            {
                JsonValueKind.String => "string",
                JsonValueKind.Number => argument.Value.TryGetInt64(out _) ? "integer" : "number",
                JsonValueKind.True or JsonValueKind.False => "boolean",
                JsonValueKind.Array => "array",
                JsonValueKind.Object => "object",
                _ => "null",
            };

            // An integer is accepted where "number" is declared. The reverse is not.
            if (wanted.Contains(givenKind) || (givenKind == "integer" && wanted.Contains("number")))
            {
                continue;
            }

            // "null" is left out of the wording, so ["integer","null"] reads as "takes integer".
            var wantedText = string.Join(" or ", wanted.Where(kind => kind != "null"));
            // Integer, array and object take "an". String, number, boolean and null take "a".
            problems.Add(
                "'" + argument.Key + "' is " +
                (givenKind is "integer" or "array" or "object" ? "an " : "a ") + givenKind +
                ", but the tool takes " + wantedText + ".");
        }

        return problems;
    }

    /// <summary>
    /// Converts a value to the type the schema declares where that reading is
    /// unambiguous: "true"/"false" to a boolean, numeric text to a number, a whole
    /// double to an integer, and a single value to a one-item list.
    /// </summary>
    internal static Coerced? CoerceValue(JsonElement value, JsonElement schema)
    {
        var types = SchemaTypes(schema);
        if (types.Count == 0)
        {
            return null;
        }

        var takesString = types.Contains("string");
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                if (takesString)
                {
                    break;
                }

                var text = (value.GetString() ?? string.Empty).Trim();
                // "true" and "false" match in any case once trimmed, but only when the schema
                // takes no number or integer.
                if (types.Contains("boolean") && !types.Contains("integer") && !types.Contains("number")
                    && (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)))
                {
                    var flag = string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                    return new Coerced(JsonSerializer.SerializeToElement(flag), flag ? "true" : "false", "a boolean");
                }

                if (types.Contains("integer") || types.Contains("number"))
                {
                    // A long is tried first so that whole text such as "12" stays exact. Only a
                    // leading sign is allowed, and the text has already been trimmed. "1e3" and
                    // "2.0" fall through to the double parse below.
                    if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
                    {
                        return new Coerced(
                            JsonSerializer.SerializeToElement(whole),
                            whole.ToString(CultureInfo.InvariantCulture),
                            types.Contains("integer") ? "an integer" : "a number");
                    }

                    // With NumberStyles.Float the invariant culture also parses "NaN" and
                    // "Infinity", and "1e400" overflows to infinity. System.Text.Json refuses to
                    // write these by default, so they are left as text.
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)
                        && !double.IsNaN(real) && !double.IsInfinity(real))
                    {
                        if (!types.Contains("number"))
                        {
                            // If the schema takes an integer but not a number, "2.5" is not
                            // converted and stays as text. "1e3" becomes 1000.
                            if (!IsWhole(real))
                            {
                                return null;
                            }

                            return new Coerced(
                                JsonSerializer.SerializeToElement((long)real),
                                ((long)real).ToString(CultureInfo.InvariantCulture),
                                "an integer");
                        }

                        // "R" writes the shortest text that parses back to the same double.
                        return new Coerced(
                            JsonSerializer.SerializeToElement(real),
                            real.ToString("R", CultureInfo.InvariantCulture),
                            "a number");
                    }
                }

                break;

            case JsonValueKind.Number:
                // JsonElement.TryGetInt64 fails for 3.0 and 1e2, so these reach here and become 3
                // and 100 when only an integer is taken.
                if (types.Contains("integer") && !types.Contains("number") && !takesString
                    && !value.TryGetInt64(out _) && value.TryGetDouble(out var fraction) && IsWhole(fraction))
                {
                    return new Coerced(
                        JsonSerializer.SerializeToElement((long)fraction),
                        ((long)fraction).ToString(CultureInfo.InvariantCulture),
                        "an integer");
                }

                break;
        }

        var wrapsInList = types.Contains("array")
                          && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Array or JsonValueKind.Null);
        // No wrapping happens when the schema also takes a string or an object, because the single
        // value may already be valid as sent. A number fits string items here and is turned into
        // text by the caller's list pass.
        if (wrapsInList && !takesString && !types.Contains("object") && schema.TryGetProperty("items", out var items))
        {
            var itemTypes = SchemaTypes(items);
            var fits = value.ValueKind switch
            {
                JsonValueKind.String => itemTypes.Contains("string"),
                JsonValueKind.Number => itemTypes.Contains("number") || itemTypes.Contains("integer") || itemTypes.Contains("string"),
                JsonValueKind.True or JsonValueKind.False => itemTypes.Contains("boolean"),
                JsonValueKind.Object => itemTypes.Contains("object"),
                _ => false,
            };
            if (fits)
            {
                return new Coerced(JsonSerializer.SerializeToElement(new[] { value }), "a one-item list", "a list");
            }
        }

        return null;
    }

    // Whole and within the range a double holds every integer exactly.
    private static bool IsWhole(double value)
        => Math.Abs(value) < 9007199254740992d && Math.Floor(value) == value;

    private static List<string> SchemaTypes(JsonElement schema)
    {
        // A schema that is not an object, or has no type, gives no types, and so nothing is
        // converted.
        if (schema.ValueKind is not JsonValueKind.Object || !schema.TryGetProperty("type", out var type))
        {
            return new List<string>();
        }

        return type.ValueKind switch
        {
            JsonValueKind.Array => type.EnumerateArray()
                .Where(t => t.ValueKind is JsonValueKind.String)
                .Select(t => t.GetString() ?? string.Empty)
                .ToList(),
            JsonValueKind.String => new List<string>(1) { type.GetString() ?? string.Empty },
            _ => new List<string>(),
        };
    }

    private static bool IsCommaList(JsonElement schema)
        => schema.TryGetProperty("description", out var description)
           && description.ValueKind is JsonValueKind.String
           && (description.GetString() ?? string.Empty)
               .IndexOf("comma-separated", StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool TakesTextOnly(JsonElement schema)
    {
        if (!schema.TryGetProperty("type", out var type))
        {
            return false;
        }

        var types = type.ValueKind switch
        {
            JsonValueKind.Array => type.EnumerateArray()
                .Where(t => t.ValueKind is JsonValueKind.String)
                .Select(t => t.GetString() ?? string.Empty)
                .ToList(),
            JsonValueKind.String => new List<string>(1) { type.GetString() ?? string.Empty },
            _ => new List<string>(),
        };

        // For example, ["string","null"] is text only, while ["string","integer"] is not.
        return types.Contains("string") && types.All(t => t is "string" or "null");
    }

    public static CallToolResult Annotate(CallToolResult result, IReadOnlyList<string> notes)
        => AnnotateField(result, ResultField, notes);

    /// <summary>
    /// Adds the notes under <paramref name="field"/> to the first text block that holds
    /// a JSON object, and to the structured content when it is an object. Errors and
    /// results without such a block are returned unchanged.
    /// </summary>
    public static CallToolResult AnnotateField(CallToolResult result, string field, IReadOnlyList<string> notes)
    {
        // Errors are never annotated, so a refusal message keeps its own shape.
        if (notes.Count == 0 || result.IsError == true)
        {
            return result;
        }

        var list = new JsonArray(notes.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
        var content = result.Content.ToList();
        var placed = false;
        // Only the first text block that parses as a JSON object gets the notes.
        for (var i = 0; i < content.Count && !placed; i++)
        {
            if (content[i] is TextContentBlock text && TryObject(text.Text) is { } body)
            {
                // A JsonNode can have only one parent, so each place gets its own deep copy of the
                // list. Attaching the same node twice throws.
                body[field] = list.DeepClone();
                content[i] = new TextContentBlock { Text = body.ToJsonString(ToolJson.Options) };
                placed = true;
            }
        }

        // When no text block took the notes, the structured content is left alone too, so the two
        // stay alike.
        if (!placed)
        {
            return result;
        }

        var structured = result.StructuredContent;
        if (structured is { ValueKind: JsonValueKind.Object } element
            && JsonNode.Parse(element.GetRawText()) is JsonObject structuredBody)
        {
            // This is a second copy, for the same reason as the text block, because the first copy
            // is already parented there.
            structuredBody[field] = list.DeepClone();
            structured = JsonSerializer.SerializeToElement(structuredBody);
        }

        return new CallToolResult
        {
            Content = content,
            StructuredContent = structured,
            IsError = result.IsError,
            Meta = result.Meta,
        };
    }

    /// <summary>
    /// True when the first name is present and the second is absent.
    /// </summary>
    private static bool Only(HashSet<string> names, string has, string hasNot)
        => names.Contains(has) && !names.Contains(hasNot);

    private static bool Only(IDictionary<string, JsonElement> arguments, string has, string hasNot)
        => arguments.ContainsKey(has) && !arguments.ContainsKey(hasNot);

    private static void Rename(IDictionary<string, JsonElement> arguments, string from, string to)
    {
        arguments[to] = arguments[from];
        arguments.Remove(from);
    }

    // The JSON boolean, or its text, equal to the wanted value.
    private static bool IsBoolean(JsonElement value, bool wanted)
        => value.ValueKind == (wanted ? JsonValueKind.True : JsonValueKind.False)
           || (value.ValueKind is JsonValueKind.String
               && bool.TryParse(value.GetString()?.Trim(), out var parsed)
               && parsed == wanted);

    private static bool LooksLikeInteger(JsonElement value)
        => (value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out _))
           || (value.ValueKind is JsonValueKind.String
               && int.TryParse(value.GetString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _));

    /// <summary>
    /// String text is wrapped in quotes as it is, without escaping, and anything else shows its raw
    /// JSON.
    /// </summary>
    private static string Quote(JsonElement value)
        => value.ValueKind is JsonValueKind.String
            ? "\"" + value.GetString() + "\""
            : value.GetRawText();

    /// <summary>
    /// Text that is not JSON, or JSON that is not an object, gives null.
    /// </summary>
    private static JsonObject? TryObject(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
