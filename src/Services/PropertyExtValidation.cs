namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

/// <summary>
/// Argument validation for obdedor_property_ext: the cap on guid-scoped reads, the
/// set-or-clear checks of a write call, and the parsing of UDA values. Every
/// argument combination that would write is validated here before anything is
/// changed: properties and clear are mutually exclusive, and so are the two ways
/// clear can be spelled - the names list and the clearAll flag that empties every
/// UDA of the object.
/// </summary>
public static class PropertyExtValidation
{
    /// <summary>
    /// Cap on the number of GUIDs a single guid-scoped read may name; a larger list
    /// ends in a validation error.
    /// </summary>
    public const int MaxReadGuids = 1_000;

    /// <summary>
    /// Rejects guids lists that would silently change a call's answer or meaning:
    /// an empty list and one beyond MaxReadGuids. Omitted guids (null) are fine.
    /// </summary>
    public static void ValidateReadGuidCap(IReadOnlyList<string>? guids)
    {
        // Null means the caller left guids out, so the read falls back to the objects currently
        // selected in the model view.
        if (guids == null)
        {
            return;
        }

        // An empty list is kept apart from an omitted one so that a filter that matched nothing is
        // not answered with the current selection.
        if (guids.Count == 0)
        {
            throw new ArgumentException(
                "guids was given as an empty list. Omit the parameter entirely to read the objects "
                + "currently selected in the Tekla model view; an empty list is refused so that a "
                + "filter which matched nothing is not answered with the current selection instead.");
        }

        // Exactly MaxReadGuids (1000) GUIDs still pass; 1001 fail.
        if (guids.Count > MaxReadGuids)
        {
            throw new ArgumentException(
                $"{guids.Count} GUIDs exceeds the limit of {MaxReadGuids} per call; split the request into smaller batches.");
        }
    }

    /// <summary>
    /// Rejects a write call that names more than one of, or none of, a properties
    /// array for setting, a clear list and clearAll for clearing; an empty clear
    /// list or a blank name in it; and allowUndefined passed to a call that only
    /// clears - the switch only means something for the write path. Returns whether
    /// the call is a clear (no properties given); a set returns false.
    /// </summary>
    public static bool ValidateSetOrClear(
        IReadOnlyList<UdaPropertyInputDto>? properties,
        IReadOnlyList<string>? clear,
        bool clearAll,
        bool allowUndefined,
        bool confirm)
    {
        // Counts how many of the three write modes were given, and exactly one is required. An
        // empty properties list still counts as given here; ValidateUdaProperties refuses it
        // later.
        var provided = (properties == null ? 0 : 1) + (clear == null ? 0 : 1) + (clearAll ? 1 : 0);

        if (provided != 1)
        {
            throw new ArgumentException(provided == 0
                ? "Give properties ([{name, value}] to set), clear ([names] to clear) or clearAll=true (clear every UDA set). Nothing was changed."
                : "Give only one of properties (set), clear (names to clear) and clearAll (clear every UDA). Nothing was changed.");
        }

        // This runs after the mode count, so an empty clear list gets its own reason instead of
        // the generic one.
        if (clear is { Count: 0 })
        {
            throw new ArgumentException(
                "clear was given as an empty list. List the UDA names to clear, or pass clearAll=true "
                + "to clear every UDA (which needs confirm=true); an empty list is refused so a filter or "
                + "query that matched nothing never clears everything instead.");
        }

        // Whitespace-only names are refused as well, since a blank name cannot match any UDA.
        if (clear != null && clear.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("clear holds an empty name; list the exact UDA names to clear.");
        }

        // With exactly one mode given, properties can only be null for clear or clearAll, so this
        // refuses allowUndefined on both kinds of clear.
        if (properties == null && allowUndefined)
        {
            throw new ArgumentException(
                "allowUndefined applies to setting (properties); a clear only touches UDAs that are set. "
                + "Nothing was changed.");
        }

        // Returns true for both clear and clearAll; callers tell the two apart by their own
        // clearAll flag.
        return properties == null;
    }

    /// <summary>
    /// Turns the properties array of a set call into write requests. Each entry
    /// needs exactly one of name and query (a query only in a dry run), an optional
    /// type of string, int or double, and a value; a named entry with a type has its
    /// value parsed up front.
    /// </summary>
    public static List<UdaWriteRequest> ValidateUdaProperties(
        IReadOnlyList<UdaPropertyInputDto>? properties,
        bool dryRun)
    {
        if (properties == null || properties.Count == 0)
        {
            throw new ArgumentException(
                "properties must contain at least one {name, value} entry (or {query, value} in a dry run).");
        }

        var requests = new List<UdaWriteRequest>();

        for (var index = 0; index < properties.Count; index++)
        {
            // A null element is refused with its index so the caller can find the bad entry.
            var property = properties[index]
                ?? throw new ArgumentException($"properties[{index}] is empty; give {{name, value}}.");

            // Name and query are trimmed before the emptiness check, so "  " counts as absent and
            // the trimmed text is what gets stored.
            var name = property.Name?.Trim();
            var query = property.Query?.Trim();
            var hasName = !string.IsNullOrEmpty(name);
            var hasQuery = !string.IsNullOrEmpty(query);
            var label = $"properties[{index}]";

            // Unknown keys are refused per entry, and the message names the entry, for example
            // "properties[2]".
            ModelEditValidation.RejectUnknownKeys(property.UnknownKeys, label, "name, query, value, type");

            // Equal flags mean either both were given or neither was.
            if (hasName == hasQuery)
            {
                throw new ArgumentException(
                    label + " needs exactly one of name and query (got " + (hasName ? "both" : "neither") + ").");
            }

            // This check comes before the type and value checks, so a query outside a dry run
            // fails first, with the advice to use dryRun.
            if (hasQuery && !dryRun)
            {
                throw new ArgumentException(
                    label + ": a query (description) is only resolved with dryRun=true, so that a guess about "
                    + "which UDA you meant never writes to the model. Run the call with dryRun=true to see which "
                    + "UDA it resolves to (or use obdedor_find_udas), then repeat with name set to that UDA's exact name.");
            }

            string? type = null;
            if (!string.IsNullOrWhiteSpace(property.Type))
            {
                // The type is matched without regard to case or padding: " Int " becomes "int".
                type = property.Type!.Trim().ToLowerInvariant();
                if (type != "string" && type != "int" && type != "double")
                {
                    throw new ArgumentException(
                        label + ": type must be one of string, int, double, or omitted to use the UDA's own type (got '"
                        + property.Type + "').");
                }
            }

            // Null is refused but "" passes; with type int or double an empty string then fails in
            // ParseUdaValue.
            var value = property.Value
                ?? throw new ArgumentException(
                    label + ": value is required (use \"\" to clear a text UDA, or clear: [names] instead of properties).");

            // Only named entries with an explicit type are parsed here, and the result is
            // discarded because the call only exists to raise the error early. Query entries, and
            // entries without a type, keep their text unparsed.
            if (hasName && type != null)
            {
                ParseUdaValue(name!, type, value);
            }

            // The request carries the original value text, not a parsed value.
            requests.Add(new UdaWriteRequest(hasName ? name : null, hasQuery ? query : null, type, value));
        }

        return requests;
    }

    /// <summary>
    /// Parses a UDA value text for the given type (string, int or double) with the
    /// invariant culture; a double must be finite.
    /// </summary>
    public static ParsedUdaProperty ParseUdaValue(string name, string type, string? text)
    {
        switch (type)
        {
            case "string":
                // Null text becomes an empty string, so a string UDA never gets a null value.
                return new ParsedUdaProperty(name, "string", text ?? string.Empty, null, null);

            case "int":
                // NumberStyles.Integer allows a sign and surrounding whitespace but no decimal
                // point or group separator, so "1.0" and "1,000" fail. Values outside the int
                // range fail as well.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                {
                    throw new ArgumentException(
                        "Property '" + name + "': value '" + text + "' is not a valid integer for type=int.");
                }

                return new ParsedUdaProperty(name, "int", null, intValue, null);

            case "double":
                // Uses the invariant culture, so "2.5" parses as 2.5 whatever the machine locale
                // is. NumberStyles.Float allows an exponent: "1e3" gives 1000.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
                {
                    throw new ArgumentException(
                        "Property '" + name + "': value '" + text + "' is not a valid number for type=double.");
                }

                // Some text that TryParse accepts still yields a value that is not finite, such as
                // NaN; such values are refused here.
                if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
                {
                    throw new ArgumentException(
                        "Property '" + name + "': value '" + text + "' is not a finite number for type=double.");
                }

                return new ParsedUdaProperty(name, "double", null, null, doubleValue);

            // ValidateUdaProperties only passes the three known types, so this case is reached
            // only by other callers.
            default:
                throw new ArgumentException(
                    "Property '" + name + "': type must be one of string, int, double (got '" + type + "').");
        }
    }

    /// <summary>A UDA value parsed for its type; only the field of that type is set.</summary>
    public sealed record ParsedUdaProperty(
        string Name,
        string Type,
        string? StringValue,
        int? IntValue,
        double? DoubleValue);
}
