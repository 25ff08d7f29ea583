using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services;

/// <summary>
/// The per-call edition check, named: one tool's name, optionally the argument probed for and
/// the values that count, and whether a call that does not carry the argument counts as well.
/// </summary>
public sealed record EditionGate(
    string Tool,
    string? Argument = null,
    string[]? Values = null,
    bool WhenMissing = false)
{
    /// <summary>
    /// Whether this call matches the gate: its tool is <see cref="Tool"/>, and — when
    /// <see cref="Argument"/> is named — either the argument is present and one of
    /// <see cref="Values"/> (case-insensitive, trimmed; a non-string argument matches on its raw
    /// JSON text), or it is missing, null or blank and <see cref="WhenMissing"/> holds.
    /// </summary>
    public bool Matches(string tool, IDictionary<string, JsonElement>? arguments)
    {
        // Tool names are compared exactly and case-sensitively, unlike the argument values.
        if (!string.Equals(tool, Tool, StringComparison.Ordinal))
        {
            return false;
        }

        // A gate without an argument matches every call to its tool.
        if (Argument is null)
        {
            return true;
        }

        JsonElement value = default;
        // An absent arguments dictionary, an absent key and a JSON null all count as missing.
        var missing = arguments is null
            || !arguments.TryGetValue(Argument, out value)
            || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined;
        if (missing)
        {
            return WhenMissing;
        }

        // A number such as 2 is compared as its raw text "2", and true as "true".
        var text = value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : value.GetRawText();
        // A blank or whitespace-only string argument falls through to WhenMissing, like an absent
        // one.
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Null Values never matches a present argument.
            return (Values ?? Array.Empty<string>()).Any(v => string.Equals(v, text!.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        return WhenMissing;
    }
}
