/*
 * Turns batched JSON lists of welds, bolt groups and fitting planes into checked specs, and later
 * turns the per-item results into rows and one summary message. A *FromJson entry parses the array
 * with ParseItems and the shared `defaults` with ParseDefaults. The matching Build* method then
 * refuses single-item parameters that differ from the tool's baseline, forbids per-item fields in
 * defaults, and hands every item to BuildAll, which merges in the defaults and runs the per-item
 * builder. BuildAll collects every failure so a batch is refused whole. Reflection over each DTO's
 * public writable properties drives key lists, merging and difference checks, so a new DTO
 * property joins all three without further code.
 */
namespace TeklaMcpServer.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

/// <summary>
/// Shared machinery for batched model editing (createWelds / createBoltGroups / createFittings).
///
/// The rules:
///  • every item is read and checked before anything is built, and every bad item is reported;
///  • a mis-keyed field is refused;
///  • a field an item leaves out takes its value from `defaults`, which must not name a field that
///    differs per item;
///  • a call gives either the list or the single-item parameters, not both.
/// </summary>
public static class DetailSpecs
{
    /// <summary>
    /// MemberwiseClone is protected on object, so it is reached by reflection; Merge uses it for a
    /// shallow copy, which keeps the caller's item unchanged while list-valued properties stay
    /// shared between item and copy.
    /// </summary>
    private static readonly MethodInfo CloneMethod = typeof(object).GetMethod(
        "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Default limit for BuildAll, and also the most guids a single fitting item may name.
    /// </summary>
    public const int MaxBatchItems = 100;

    /// <summary>
    /// Checked on the summed guids of all fitting items, and only after every item has been built.
    /// </summary>
    public const int MaxBatchFittingParts = 500;

    /// <summary>
    /// Case-insensitive binding lets "mainPart", "MainPart" and "MAINPART" all fill the same
    /// property.
    /// </summary>
    private static readonly JsonSerializerOptions ItemOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Group 1 captures the bolt count, for example "4" from "all 4 bolts pass through it"; BoltRow
    /// reads it from the first matching check.
    /// </summary>
    private static readonly Regex AllBoltsPass = new(
        @"all (\d+) bolts? pass(?:es)? through it", RegexOptions.CultureInvariant);

    /// A JSON array -> typed items; every bad item is reported, not only the first one.
    public static List<T> ParseItems<T>(JsonElement? list, string name) where T : class, IBatchItem
    {
        // Null, absent or non-array input (for example a single object) is refused before any
        // element is read, and the message lists the accepted fields.
        if (list is not { ValueKind: JsonValueKind.Array })
        {
            throw new ModelEditValidationException($"{name} must be an array of objects with the fields {AllowedKeys<T>()}.");
        }

        var items = new List<T>();
        var problems = new List<string>();
        var index = 0;
        foreach (var element in list.Value.EnumerateArray())
        {
            try
            {
                // A JSON null element keeps its slot as null; BuildAll later reports it as
                // "welds[3]: is null." with the right index.
                items.Add(element.ValueKind == JsonValueKind.Null
                    ? null!
                    : ParseOne<T>(element, $"{name}[{index}]"));
            }
            catch (ModelEditValidationException exception)
            {
                // keep the slot so one bad object does not shift every later item
                problems.Add(exception.Message);
                items.Add(null!);
            }

            index += 1;
        }

        // Any bad element refuses the whole list, so BuildAll never sees a partly parsed batch; at
        // most the first ten messages are joined.
        if (problems.Count > 0)
        {
            throw new ModelEditValidationException($"Refused, nothing was created: {string.Join(" | ", problems.Take(10))}");
        }

        return items;
    }

    /// <summary>Defaults for the fields an item leaves out (`null` or absent means none).</summary>
    public static T? ParseDefaults<T>(JsonElement? defaults) where T : class, IBatchItem =>
        defaults is null || defaults.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
            ? null
            : ParseOne<T>(defaults.Value, "defaults");

    /// <summary>
    /// Re-parses the raw element into a mutable JsonObject so numbers can be rewritten as text
    /// first, then deserializes into T, and turns any JsonException into a validation error that
    /// names the item and the field path.
    /// </summary>
    private static T ParseOne<T>(JsonElement element, string label) where T : class, IBatchItem
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new ModelEditValidationException($"{label} must be an object with the fields {AllowedKeys<T>()}.");
        }

        try
        {
            // The ValueKind check above guarantees an object here, so the fallback to an empty
            // JsonObject is not reached for valid input.
            var obj = (JsonNode.Parse(element.GetRawText()) as JsonObject) ?? new JsonObject();
            TextFromNumbers(obj, typeof(T));
            // Serializing the rewritten node back to text is what lets the number-to-text changes
            // reach the typed deserializer.
            return JsonSerializer.Deserialize<T>(obj.ToJsonString(), ItemOptions)!;
        }
        catch (JsonException exception)
        {
            // JsonException.Path looks like "$.sizeAbove"; dropping the "$" and appending it to
            // the label gives "welds[2].sizeAbove".
            var path = (exception.Path ?? string.Empty).TrimStart('$');
            // Only the text up to the first period is kept, so the reason stays one short clause.
            var reason = exception.Message.Split('.')[0];
            throw new ModelEditValidationException(
                $"{label}{path}: could not be read ({reason}). Fields: {AllowedKeys<T>()}.");
        }
    }

    /// <summary>
    /// A number given for a text field (or inside a list of texts) is read as its text.
    /// </summary>
    private static void TextFromNumbers(JsonObject obj, Type type)
    {
        // Works only on the DTO's own writable fields, and matches JSON keys case-insensitively to
        // mirror ItemOptions; a key that matches no field is left as it is.
        foreach (var property in Fields(type))
        {
            var name = obj.Select(kv => kv.Key).FirstOrDefault(
                k => string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase));
            if (name is null)
            {
                continue;
            }

            if (property.PropertyType == typeof(string)
                && obj[name] is JsonValue value
                && value.GetValueKind() == JsonValueKind.Number)
            {
                // For example {"spacingX": 75} becomes {"spacingX": "75"}, so a caller may send a
                // text field as a bare number without a deserialization error.
                obj[name] = JsonValue.Create(value.ToJsonString());
            }
            else if (property.PropertyType == typeof(IReadOnlyList<string>)
                && obj[name] is JsonArray array)
            {
                // Only number elements inside a list of texts are rewritten; other kinds stay
                // unchanged and are left to the deserializer to accept or refuse.
                for (var i = 0; i < array.Count; i += 1)
                {
                    if (array[i] is JsonValue element && element.GetValueKind() == JsonValueKind.Number)
                    {
                        array[i] = JsonValue.Create(element.ToJsonString());
                    }
                }
            }
        }
    }

    /// <summary>
    /// UnknownKeys is excluded because it collects unmatched keys rather than being a field a
    /// caller sets; the remaining properties drive AllowedKeys, Merge, Differences and
    /// TextFromNumbers.
    /// </summary>
    private static IEnumerable<PropertyInfo> Fields(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.Name != nameof(IBatchItem.UnknownKeys) && p.CanWrite);

    /// <summary>
    /// "MainPart" becomes "mainPart"; the name must not be empty because index 0 is read.
    /// </summary>
    private static string CamelCase(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);

    /// <summary>
    /// The comma-separated field list quoted in every parse and unknown-key message.
    /// </summary>
    public static string AllowedKeys<T>() where T : class, IBatchItem =>
        string.Join(", ", Fields(typeof(T)).Select(p => CamelCase(p.Name)));

    /// <summary>An item with the defaults applied to every field it left unset.</summary>
    public static T Merge<T>(T item, T? defaults) where T : class, IBatchItem
    {
        // Without defaults the same item object is returned, not a copy.
        if (defaults is null)
        {
            return item;
        }

        // Properties are set on the clone, not on the item, so the parsed item list stays as the
        // caller gave it.
        var merged = (T)CloneMethod.Invoke(item, null)!;
        foreach (var property in Fields(typeof(T)))
        {
            // Only null counts as unset, so an explicit false or 0 in the item beats any value in
            // defaults.
            if (property.GetValue(item) is not null)
            {
                continue; // the item decides its own value
            }

            var inherited = property.GetValue(defaults);
            if (inherited is not null)
            {
                property.SetValue(merged, inherited);
            }
        }

        return merged;
    }

    /// <summary>
    /// The field names where <paramref name="given" /> differs from <paramref name="baseline" />:
    /// the writing a change point refuses to mix with its items.
    /// </summary>
    public static IReadOnlyList<string> Differences<T>(T given, T baseline) where T : class, IBatchItem =>
        Fields(typeof(T))
            .Where(p => !Equals(p.GetValue(given), p.GetValue(baseline)))
            .Select(p => CamelCase(p.Name))
            .ToList();

    /// <summary>
    /// Defaults shared by every item must not name a field that has to differ per item, or the
    /// caller copies a value into all of them.
    /// </summary>
    public static void CheckDefaults<T>(T? defaults, params string[] perItemFields) where T : class, IBatchItem
    {
        // Absent defaults need no checks.
        if (defaults is null)
        {
            return;
        }

        // Unknown keys in defaults are refused here, once, instead of inside every item's build.
        ModelEditValidation.RejectUnknownKeys(defaults.UnknownKeys, "defaults", AllowedKeys<T>());
        foreach (var field in perItemFields)
        {
            // perItemFields are passed with nameof by the Build* callers, so the lookup finds the
            // property and the null-forgiving operator holds.
            var property = typeof(T).GetProperty(field, BindingFlags.Public | BindingFlags.Instance)!;
            // Any non-null value counts, even one equal to the baseline.
            if (property.GetValue(defaults) is not null)
            {
                throw new ModelEditValidationException($"defaults.{CamelCase(field)} is not allowed: it differs per item. Put it in each item.");
            }
        }
    }

    /// <summary>Validate and build every item, reporting item-oriented failures in one pass.</summary>
    public static List<TSpec> BuildAll<TItem, TSpec>(string list, IReadOnlyList<TItem> items, TItem? defaults,
        Func<TItem, TSpec> build, int maxItems = MaxBatchItems)
        where TItem : class, IBatchItem
    {
        // Both a null list and an empty list are refused, because a batch that creates nothing is
        // treated as a caller error.
        if (items is null || items.Count == 0)
        {
            throw new ModelEditValidationException($"{list} must contain at least one item.");
        }

        // The size limit is checked before any item is built, so an oversized call does no
        // per-item work.
        if (items.Count > maxItems)
        {
            throw new ModelEditValidationException($"{list} has {items.Count} items; at most {maxItems} per call. Split it into calls.");
        }

        var specs = new List<TSpec>(items.Count);
        var problems = new List<string>();
        for (var i = 0; i < items.Count; i += 1)
        {
            var label = $"{list}[{i}]";
            try
            {
                // A null slot from a JSON null element is reported as an ordinary item problem, so
                // it joins the other failures.
                var merged = items[i] ?? throw new ModelEditValidationException("is null.");
                // Unknown keys are checked on the item itself, before merging, so a misspelt key
                // is reported against the item that carries it.
                ModelEditValidation.RejectUnknownKeys(merged.UnknownKeys, label, AllowedKeys<TItem>());
                // The builder sees the merged item; for example, defaults {"sizeAbove": 6} fills
                // sizeAbove for every weld that left it out.
                specs.Add(build(Merge(merged, defaults)));
            }
            catch (ModelEditValidationException exception)
            {
                // Messages that already start with the label are kept as they are; others get the
                // prefix, so "is null." becomes "welds[3]: is null.".
                problems.Add(exception.Message.StartsWith(label, StringComparison.Ordinal)
                    ? exception.Message
                    : $"{label}: {exception.Message}");
            }
        }

        if (problems.Count > 0)
        {
            // For example 12 bad items out of 40 gives "12 of 40 item(s) in welds are invalid.",
            // the first ten messages, and "and 2 more.".
            throw new ModelEditValidationException(
                $"Refused, nothing was created: {problems.Count} of {items.Count} item(s) in {list} are invalid. "
                + string.Join(" | ", problems.Take(10)) + (problems.Count > 10 ? $" | and {problems.Count - 10} more." : string.Empty));
        }

        return specs;
    }

    /// <summary>
    /// Empty or whitespace-only text counts as missing; otherwise the value is returned untrimmed.
    /// </summary>
    private static string Need(string? value, string name) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new ModelEditValidationException($"{name} is required.")
            : value!;

    // ---------------------------------------------------------------- what each tool's defaults are

    /// <summary>
    /// The weld tool's own single-call values; single-item parameters that differ from them make
    /// a batch call mixed.
    /// </summary>
    public static WeldItemDto WeldBaseline => new(
        MainPart: null,
        SecondaryPart: null,
        SizeAbove: null,
        TypeAbove: null,
        SizeBelow: 0,
        TypeBelow: null,
        ShopWeld: true,
        AroundWeld: null,
        Position: null,
        Along: null,
        NearPoint: null,
        MaxDistance: 5);

    /// <summary>Checks one weld item and turns it into a weld spec.</summary>
    public static WeldSpec BuildWeld(WeldItemDto item)
    {
        // Need refuses a missing guid first; NormalizeGuids with a limit of 1 then returns the
        // single normalized guid.
        var main = ModelEditValidation.NormalizeGuids(new[] { Need(item.MainPart, "mainPart") }, 1)[0];
        var secondary = ModelEditValidation.NormalizeGuids(new[] { Need(item.SecondaryPart, "secondaryPart") }, 1)[0];
        // The comparison is case-insensitive, so the same guid written in different letter case is
        // still refused.
        if (string.Equals(main, secondary, StringComparison.OrdinalIgnoreCase))
        {
            throw new ModelEditValidationException("mainPart and secondaryPart must be different parts.");
        }

        // A missing type means a fillet above the line and no weld below it.
        var above = DetailValidation.ParseWeldType(item.TypeAbove, "fillet", "typeAbove");
        var below = DetailValidation.ParseWeldType(item.TypeBelow, "none", "typeBelow");
        // A missing size is allowed only when there is no weld above the line.
        if (item.SizeAbove is null && above != "WELD_TYPE_NONE")
        {
            throw new ModelEditValidationException(
                "sizeAbove is required (mm) unless typeAbove is none.");
        }

        // Missing sizes become 0, which the checks below accept only for a side whose type is
        // none.
        var sizeAbove = item.SizeAbove ?? 0;
        var sizeBelow = item.SizeBelow ?? 0;
        DetailValidation.RequireNonNegative(sizeAbove, "sizeAbove");
        DetailValidation.RequireNonNegative(sizeBelow, "sizeBelow");
        // For example typeAbove none with typeBelow fillet and sizeBelow 6 passes these checks as
        // a weld below the line only.
        if (above != "WELD_TYPE_NONE" && sizeAbove <= 0)
        {
            throw new ModelEditValidationException("sizeAbove must be greater than 0 for a weld above the line.");
        }

        if (below != "WELD_TYPE_NONE" && sizeBelow <= 0)
        {
            throw new ModelEditValidationException("sizeBelow must be greater than 0 when typeBelow is not none.");
        }

        // Both sides none would leave nothing to create, so the item is refused even though each
        // size is valid.
        if (above == "WELD_TYPE_NONE" && below == "WELD_TYPE_NONE")
        {
            throw new ModelEditValidationException("typeAbove and typeBelow are both none, so there is no weld to create.");
        }

        // A blank position means none is given rather than an error.
        var position = string.IsNullOrWhiteSpace(item.Position)
            ? null
            : ModelEditValidation.ParseEnum(item.Position, DetailValidation.WeldPositions, string.Empty, "position");
        // The shape of along is checked even when it is null; the point values are checked next,
        // only when PlainPoints gives a list.
        WeldPlacement.ValidateAlongShape(item.Along);
        // the points are checked before the first item of the batch is created
        if (item.Along is not null)
        {
            var along = WeldPlacement.PlainPoints(item.Along);
            if (along is not null)
            {
                WeldPlacement.ValidateAlongPoints(along);
            }
        }

        if (item.NearPoint is not null)
        {
            GridSyntax.ValidateLocation(item.NearPoint, "nearPoint");
        }

        // When both nearPoint and position are given, the message names nearPoint.
        if (item.Along is not null && (item.NearPoint is not null || position is not null))
        {
            throw new ModelEditValidationException(
                $"along places the weld exactly, so it cannot be combined with {(item.NearPoint is not null ? "nearPoint" : "position")} "
                + "(they only describe or hint at a plain weld).");
        }

        // A missing maxDistance takes 5 mm, which matches WeldBaseline; the accepted range is
        // greater than 0 and at most 100.
        var maxDistance = item.MaxDistance ?? 5;
        ModelEditValidation.RequireFinite(maxDistance, "maxDistance");
        if (maxDistance <= 0 || maxDistance > 100)
        {
            throw new ModelEditValidationException($"maxDistance must be greater than 0 and at most {100:0} mm (got {maxDistance}).");
        }

        // The last argument is true only when along is absent; shopWeld defaults to true as in
        // WeldBaseline.
        return new WeldSpec(main, secondary, above, sizeAbove, below, sizeBelow,
            item.ShopWeld ?? true, item.AroundWeld, position, item.Along, item.NearPoint, maxDistance,
            item.Along is null);
    }

    /// <summary>
    /// Build the welds a batch names: refuse a call that also gives single-item parameters, check
    /// the defaults, then validate and build every item.
    /// </summary>
    public static List<WeldSpec> BuildWelds(
        IReadOnlyList<WeldItemDto> welds, WeldItemDto? defaults, WeldItemDto singleForm)
    {
        // Single-item parameters equal to WeldBaseline count as not given, so a caller that passes
        // tool defaults such as maxDistance 5 beside `welds` is not refused.
        RefuseMixed("welds", Differences(singleForm, WeldBaseline));
        // Parts and placement must differ per weld, so defaults may not set them; shared sizes and
        // types are allowed.
        CheckDefaults(defaults, nameof(WeldItemDto.MainPart), nameof(WeldItemDto.SecondaryPart),
            nameof(WeldItemDto.Along), nameof(WeldItemDto.NearPoint));
        // nameof(welds) gives the label "welds" used in every item message.
        return BuildAll(nameof(welds), welds, defaults, BuildWeld, MaxBatchItems);
    }

    /// <summary>Reads the JSON list and defaults, then builds the welds.</summary>
    public static List<WeldSpec> BuildWeldsFromJson(JsonElement? welds, JsonElement? defaults, WeldItemDto singleForm) =>
        BuildWelds(ParseItems<WeldItemDto>(welds, nameof(welds)), ParseDefaults<WeldItemDto>(defaults), singleForm);

    /// <summary>
    /// singleFields are the camel-case names returned by Differences; an empty list means the call
    /// is a clean batch.
    /// </summary>
    private static void RefuseMixed(string list, IReadOnlyList<string> singleFields)
    {
        if (singleFields.Count > 0)
        {
            throw new ModelEditValidationException(
                $"Give either {list} or the single-item parameters, not both: {string.Join(", ", singleFields)} "
                + $"{(singleFields.Count == 1 ? "was" : "were")} also given. Put a value shared by every item in `defaults`.");
        }
    }

    // --------------------------------------------------------------- batch bolt groups

    /// <summary>
    /// The bolt tool's own single-call values; single-item parameters that differ from them make
    /// a batch call mixed.
    /// </summary>
    public static BoltGroupItemDto BoltBaseline => new(
        PartToBeBolted: null, PartToBoltTo: null, FirstPoint: null, SecondPoint: null, BoltSize: null,
        SpacingX: null, SpacingY: null, BoltStandard: null, OtherParts: null, BoltDirection: null,
        BoltType: null, RowsFrom: null, Tolerance: null, CutLength: 100, ExtraLength: 0,
        Bolt: true, Nut1: true, Nut2: false, Washer1: false, Washer2: false, Washer3: true,
        PositionPlane: null, PlaneOffset: 0, PositionRotation: null, RotationOffset: 0,
        PositionDepth: null, DepthOffset: 0, Holes: null);

    /// <summary>Checks one bolt group item and turns it into a bolt spec.</summary>
    public static BoltSpec BuildBolt(BoltGroupItemDto item)
    {
        // Both parts are required and normalized one guid each, as in BuildWeld.
        var plate = ModelEditValidation.NormalizeGuids(new[] { Need(item.PartToBeBolted, "partToBeBolted") }, 1)[0];
        var connection = ModelEditValidation.NormalizeGuids(new[] { Need(item.PartToBoltTo, "partToBoltTo") }, 1)[0];
        // A null or empty otherParts becomes an empty list, so BoltRow can append it without a
        // null check; at most 20 guids are accepted.
        var others = (item.OtherParts is { Count: > 0 })
            ? ModelEditValidation.NormalizeGuids(item.OtherParts, 20)
            : new List<string>();
        // Both points must be given and each must pass GridSyntax.ValidateLocation before the size
        // is read.
        var first = item.FirstPoint ?? throw new ModelEditValidationException("firstPoint is required.");
        var second = item.SecondPoint ?? throw new ModelEditValidationException("secondPoint is required.");
        GridSyntax.ValidateLocation(first, "firstPoint");
        GridSyntax.ValidateLocation(second, "secondPoint");

        // The pattern both tests for null and binds the value to size.
        if (item.BoltSize is not { } size)
        {
            throw new ModelEditValidationException(
                "boltSize is required (mm, e.g. 20 for M20).");
        }

        DetailValidation.RequirePositive(size, "boltSize");
        // Tolerance is optional; when absent the spec receives double.NaN instead of a number.
        if (item.Tolerance is { } given)
        {
            DetailValidation.RequireNonNegative(given, "tolerance");
        }

        // These fallbacks are the same values as BoltBaseline, so leaving a field out and sending
        // its baseline value build the same spec.
        var cutLength = item.CutLength ?? 100;
        var extraLength = item.ExtraLength ?? 0;
        var planeOffset = item.PlaneOffset ?? 0;
        var rotationOffset = item.RotationOffset ?? 0;
        var depthOffset = item.DepthOffset ?? 0;
        DetailValidation.RequirePositive(cutLength, "cutLength");
        DetailValidation.RequireNonNegative(extraLength, "extraLength");
        ModelEditValidation.RequireFinite(planeOffset, "planeOffset");
        ModelEditValidation.RequireFinite(rotationOffset, "rotationOffset");
        ModelEditValidation.RequireFinite(depthOffset, "depthOffset");

        // Holes without bolts switch every bolt part off; holes with bolts must not be combined
        // with bolt=false.
        var bolt = item.Bolt ?? true;
        // The part switches fall back to the BoltBaseline values: bolt, first nut and third washer
        // on.
        var nut1 = item.Nut1 ?? true;
        var nut2 = item.Nut2 ?? false;
        var washer1 = item.Washer1 ?? false;
        var washer2 = item.Washer2 ?? false;
        var washer3 = item.Washer3 ?? true;
        // Validate may return null, in which case neither hole branch below applies.
        var holes = BoltHoleSettings.Validate(item.Holes, true, "holes");
        // Holes without bolts turn off every bolt part, even ones the item set to true.
        if (holes is { BoltsIncluded: false })
        {
            bolt = nut1 = nut2 = washer1 = washer2 = washer3 = false;
        }
        else if (holes is { BoltsIncluded: true } && item.Bolt is { } requestedBolt && requestedBolt == false)
        {
            throw new ModelEditValidationException("holes.boltsIncluded=true contradicts bolt=false. Give one of them.");
        }

        // A blank bolt standard becomes an empty string; boltType is trimmed and lower-cased with
        // "site" as default; position defaults are MIDDLE, FRONT and MIDDLE with zero offsets; the
        // rows flag is true only when rowsFrom resolves to "firstPoint".
        var spec = new BoltSpec(plate, connection, others, first, second,
            ModelEditValidation.OptionalText(item.BoltStandard) ?? string.Empty, size,
            DetailValidation.ParseSpacing(Need(item.SpacingX, "spacingX"), "spacingX"),
            DetailValidation.ParseSpacing(Need(item.SpacingY, "spacingY"), "spacingY"),
            ModelEditValidation.ParseEnum(item.BoltType?.Trim().ToLowerInvariant(), DetailValidation.BoltTypes, "site", "boltType"),
            item.Tolerance ?? double.NaN, cutLength, extraLength,
            bolt, nut1, nut2, washer1, washer2, washer3,
            new PartPositionDto(
                ModelEditValidation.ParseEnum(item.PositionPlane, ModelEditValidation.PlaneValues, "MIDDLE", "positionPlane"), planeOffset,
                ModelEditValidation.ParseEnum(item.PositionRotation, ModelEditValidation.RotationValues, "FRONT", "positionRotation"), rotationOffset,
                ModelEditValidation.ParseEnum(item.PositionDepth, ModelEditValidation.DepthValues, "MIDDLE", "positionDepth"), depthOffset),
            DetailValidation.ValidateDirection(item.BoltDirection, "boltDirection"),
            null,
            BoltLayout.ParseRowsFrom(item.RowsFrom, "centre", "rowsFrom") == "firstPoint",
            holes);
        // This check needs the finished position, so it runs after the spec is built rather than
        // with the other field checks.
        if (spec.RowsFromFirstPoint && !DetailValidation.RowsFromFirstPointAllowed(spec.Position))
        {
            throw new ModelEditValidationException(
                "rowsFrom=firstPoint needs positionPlane MIDDLE with planeOffset 0 and rotationOffset 0: with another plane position Tekla moves the rows itself and the shift would be wrong. Use the default position, or rowsFrom=centre.");
        }

        return spec;
    }

    /// <summary>
    /// Build the bolt groups a batch names: refuse a call that also gives single-item parameters,
    /// check the defaults, then validate and build every item.
    /// </summary>
    public static List<BoltSpec> BuildBoltGroups(
        IReadOnlyList<BoltGroupItemDto> boltGroups, BoltGroupItemDto? defaults, BoltGroupItemDto singleForm)
    {
        // Same order as BuildWelds: mixed-call check, then defaults, then items.
        RefuseMixed("boltGroups", Differences(singleForm, BoltBaseline));
        // Parts and both points are per-item fields, while size, spacing and standard may be
        // shared through defaults.
        CheckDefaults(defaults, nameof(BoltGroupItemDto.PartToBeBolted), nameof(BoltGroupItemDto.PartToBoltTo),
            nameof(BoltGroupItemDto.FirstPoint), nameof(BoltGroupItemDto.SecondPoint));
        return BuildAll(nameof(boltGroups), boltGroups, defaults, BuildBolt, MaxBatchItems);
    }

    /// <summary>Reads the JSON list and defaults, then builds the bolt groups.</summary>
    public static List<BoltSpec> BuildBoltGroupsFromJson(JsonElement? boltGroups, JsonElement? defaults, BoltGroupItemDto singleForm) =>
        BuildBoltGroups(ParseItems<BoltGroupItemDto>(boltGroups, nameof(boltGroups)),
            ParseDefaults<BoltGroupItemDto>(defaults), singleForm);

    /// <summary>
    /// The bolt size every item shares, read straight off the arguments before validation; null
    /// when the sizes differ, one is missing or the list cannot be read.
    /// </summary>
    public static double? CommonBoltSizeFromJson(JsonElement? boltGroups, JsonElement? defaults)
    {
        // Parsing is repeated here only to read sizes; any parse or validation error just gives
        // null.
        try
        {
            return CommonBoltSize(ParseItems<BoltGroupItemDto>(boltGroups, nameof(boltGroups)),
                ParseDefaults<BoltGroupItemDto>(defaults));
        }
        catch (ModelEditValidationException)
        {
            // Returning null instead of throwing leaves the real error to the build step.
            return null; // each item is refused with its own message further down
        }
    }

    /// <summary>The one bolt size a batch uses, with defaults filled in, or null when there are several.</summary>
    public static double? CommonBoltSize(IReadOnlyList<BoltGroupItemDto> items, BoltGroupItemDto? defaults)
    {
        // An item's own size wins, then the defaults size. For example sizes [20, missing] with
        // defaults 20 give {20} and return 20, while [20, 24] return null.
        var distinct = (items ?? Array.Empty<BoltGroupItemDto>())
            .Select(i => i?.BoltSize ?? defaults?.BoltSize).Distinct().ToList();
        // An empty list gives no values and returns null; a list where every size is missing gives
        // the single value null, so null is returned too.
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>
    /// allowSelection lets a single call fall back to the current selection; batch calls pass
    /// false, so every item must list its guids.
    /// </summary>
    public static PlaneSpec BuildFittingPlane(FittingItemDto item, bool allowSelection)
    {
        // Both paths accept at most MaxBatchItems guids per item.
        var parts = allowSelection
            ? ModelEditValidation.NormalizeGuidsOrSelection(item.Guids, MaxBatchItems)
            : item.Guids is null
                ? throw new ModelEditValidationException(
                    "guids is required: the parts fitted to this plane (a selection cannot be used in a batch).")
                : ModelEditValidation.NormalizeGuids(item.Guids, MaxBatchItems);
        // The origin is required and must be a valid location before the axes are checked.
        var origin = item.Origin ?? throw new ModelEditValidationException("origin is required: a point on the plane.");
        GridSyntax.ValidateLocation(origin, "origin");
        // Both axes are checked together, so the per-field error messages come from
        // DetailValidation.
        DetailValidation.ValidatePlaneAxes(item.AxisX, item.AxisY);
        return new PlaneSpec(parts, origin, item.AxisX, item.AxisY);
    }

    /// <summary>Reads the JSON list and defaults, then builds the fitting planes.</summary>
    public static List<PlaneSpec> BuildFittingsFromJson(
        JsonElement? fittings, JsonElement? defaults, FittingItemDto singleForm) =>
        BuildFittings(ParseItems<FittingItemDto>(fittings, nameof(fittings)),
            ParseDefaults<FittingItemDto>(defaults), singleForm);

    /// <summary>
    /// Fitting batches use an all-null FittingItemDto as baseline, so any single-item field the
    /// caller gives makes the call mixed.
    /// </summary>
    public static List<PlaneSpec> BuildFittings(
        IReadOnlyList<FittingItemDto> fittings, FittingItemDto? defaults, FittingItemDto singleForm)
    {
        // guids and origin have to be stated by every item
        RefuseMixed("fittings", Differences(singleForm, new FittingItemDto(null, null, null, null)));
        // guids and origin are the per-item fields forbidden in defaults, while axes may be
        // shared.
        CheckDefaults(defaults, nameof(FittingItemDto.Guids), nameof(FittingItemDto.Origin));
        // The lambda fixes allowSelection to false, so no batch item can use the current
        // selection.
        var specs = BuildAll(nameof(fittings), fittings, defaults, item => BuildFittingPlane(item, false), MaxBatchItems);
        // A spec without part guids counts as 0; the total is checked only after every item has
        // built.
        var parts = specs.Sum(s => s.PartGuids?.Count ?? 0);
        if (parts > MaxBatchFittingParts)
        {
            throw new ModelEditValidationException(
                $"fittings names {parts} parts in all; at most {MaxBatchFittingParts} per call. Split it into calls.");
        }

        return specs;
    }

    /// <summary>
    /// Invariant culture keeps decimals as "7.5" whatever the server locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a short label such as "fillet 6 / fillet 4 along 3 points": each side with a weld
    /// appears as lower-case type and size, and the along point count is added when given.
    /// </summary>
    public static string WeldWhat(WeldSpec spec)
    {
        // "WELD_TYPE_" is 10 characters, so "WELD_TYPE_FILLET" becomes "fillet"; other names pass
        // through unchanged.
        static string Name(string type) =>
            type.StartsWith("WELD_TYPE_", StringComparison.Ordinal) ? type.Substring(10).ToLowerInvariant() : type;

        var sides = new List<string>();
        if (spec.TypeAbove != "WELD_TYPE_NONE")
        {
            sides.Add(Invariant($"{Name(spec.TypeAbove)} {spec.SizeAbove:0.#}"));
        }

        if (spec.TypeBelow != "WELD_TYPE_NONE")
        {
            sides.Add(Invariant($"{Name(spec.TypeBelow)} {spec.SizeBelow:0.#}"));
        }

        // Sides are joined with " / "; with a single side there is no separator.
        var what = string.Join(" / ", sides);
        return what + (spec.Along is { } points ? $" along {points.Count} points" : string.Empty);
    }

    /// <summary>
    /// Only exactly 1 is singular: 1 gives "1 bolt", while 0 and 4 give "0 bolts" and "4 bolts".
    /// </summary>
    public static string BoltCount(int n) => Invariant($"{n} bolt") + (n == 1 ? string.Empty : "s");

    /// <summary>
    /// For example size 20 and count 4 give "M20 " plus the standard and " 4 bolts"; without a
    /// count only the size and standard are shown.
    /// </summary>
    public static string BoltWhat(BoltSpec spec, int? count = null) =>
        Invariant($"M{spec.Size:0.#} {spec.Standard}") + (count is { } n ? " " + BoltCount(n) : string.Empty);

    /// <summary>The checks a caller has to look at: warnings and anything that was not checked.</summary>
    public static List<string> Attention(IReadOnlyList<string> checks) =>
        (checks ?? Array.Empty<string>())
            .Where(c => c.StartsWith("WARNING", StringComparison.Ordinal)
                || c.Contains("could not be")
                || c.Contains("was not checked")
                || c.Contains("were not checked")
                || c.Contains("was not compared")
                || c.StartsWith("Bolt check failed", StringComparison.Ordinal))
            .ToList();

    /// <summary>
    /// A short note is added only to a clean success: the contact side and gap when known,
    /// otherwise the first check text.
    /// </summary>
    public static BatchItemResultDto WeldRow(int index, WeldSpec spec, CreateDetailResultDto r, bool verbose)
    {
        // Attention rows are the warning and not-checked lines; when there are any, the note stays
        // null.
        var attention = Attention(r.Checks);
        string? note = null;
        if (r.Success && attention.Count == 0)
        {
            note = r.ContactSide is { } side
                ? Invariant($"parts touch {side}, gap {r.ContactGap.GetValueOrDefault():0.#}")
                : (r.Checks ?? Array.Empty<string>()).FirstOrDefault();
        }

        // Full checks appear only in verbose mode, warnings are null when empty, and the error
        // text is set only for a failed weld.
        return new BatchItemResultDto(index, r.Success, r.Guid, r.Id,
            new[] { spec.MainPart, spec.SecondaryPart }, WeldWhat(spec), note,
            attention.Count > 0 ? attention : null, verbose ? r.Checks : null, r.Success ? null : r.Message);
    }

    /// <summary>
    /// Shapes a bolt group result the same way as WeldRow, but its note comes from the checks that
    /// report every bolt passing through a part.
    /// </summary>
    public static BatchItemResultDto BoltRow(int index, BoltSpec spec, CreateBoltGroupResultDto r, bool verbose)
    {
        var attention = Attention(r.Checks);
        string? note = null;
        if (r.Success && attention.Count == 0)
        {
            // Each check is matched separately, so the count of matches is the number of parts
            // every bolt passes through.
            var passes = (r.Checks ?? Array.Empty<string>())
                .Select(c => AllBoltsPass.Match(c))
                .Where(m => m.Success)
                .ToList();
            if (passes.Count == 0)
            {
                // A clean success with no pass check still gets the note "ok".
                note = "ok";
            }
            else
            {
                var bolts = passes[0].Groups[1].Value;
                // The bolt count comes from the first match only; if those digits cannot be parsed
                // into an int, 2 is used.
                var count = int.TryParse(bolts, out var parsed) ? parsed : 2;
                // For example two checks saying "all 4 bolts pass through it" give "all 4 bolts
                // pass through 2 part(s)", while a count of 1 gives "all 1 bolt passes through".
                note = Invariant($"all {BoltCount(count)} pass{(bolts == "1" ? "es" : string.Empty)} through {passes.Count} part(s)");
            }
        }

        // The row lists the bolted part, the part it is bolted to, then any other parts, in that
        // order.
        var parts = new List<string> { spec.PartToBeBolted, spec.PartToBoltTo };
        parts.AddRange(spec.OtherParts);
        // The bolt count is added to the label only when the result carries a layout.
        return new BatchItemResultDto(index, r.Success, r.Guid, r.Id, parts, BoltWhat(spec, r.Layout?.BoltCount), note,
            attention.Count > 0 ? attention : null, verbose ? r.Checks : null, r.Success ? null : r.Message);
    }

    /// <summary>
    /// Row for an item that has no creation result; only the index, parts, label and error are
    /// filled in.
    /// </summary>
    public static BatchItemResultDto FailedRow(int index, IReadOnlyList<string> parts, string what, string error) =>
        new BatchItemResultDto(index, false, null, null, parts, what, null, null, null, error);

    /// <summary>The summary of a batch: what was created, what failed, what did not run and what needs a look.</summary>
    public static string BatchMessage(string nouns, IReadOnlyList<BatchItemResultDto> rows, bool dryRun, string status)
    {
        // A single row makes the noun singular, for example "welds" becomes "weld".
        if (rows.Count == 1 && nouns.EndsWith("s", StringComparison.Ordinal))
        {
            nouns = nouns.Substring(0, nouns.Length - 1);
        }

        var made = rows.Count(r => r.Ok);
        // Time-budget rows are told apart from failures only by this exact error text, so any row
        // whose text differs is counted as failed.
        var failed = rows
            .Where(r => !r.Ok && r.Error != "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.")
            .ToList();
        var notRun = rows
            .Where(r => !r.Ok && r.Error == "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.")
            .Select(r => r.Index)
            .ToList();
        // Only successful rows with warnings are listed; failed rows are already covered by the
        // failure text.
        var warned = rows
            .Where(r => r.Ok && r.Warnings is { Count: > 0 })
            .Select(r => r.Index)
            .ToList();
        // For example 3 made out of 4 rows gives "3 of 4 welds created.", or "DRY RUN: 3 of 4
        // welds would be created.".
        var message = dryRun
            ? Invariant($"DRY RUN: {made} of {rows.Count} {nouns} would be created.")
            : Invariant($"{made} of {rows.Count} {nouns} created.");
        if (failed.Count > 0)
        {
            // At most five failures are quoted, each as "[index] error" shortened by Trim; the
            // rest are counted.
            message = message + $" {failed.Count} failed: "
                + string.Join("; ", failed.Take(5).Select(r => $"[{r.Index}] {Trim(r.Error)}"))
                + (failed.Count > 5 ? $"; and {failed.Count - 5} more (see items)." : ".");
        }

        message += NotRunSentence(notRun);
        if (warned.Count > 0)
        {
            // At most twenty warned indices are listed, and the wording follows whether one item
            // or several are meant.
            message += $" {warned.Count} with a WARNING ({(warned.Count == 1 ? "item" : "items")} {string.Join(", ", warned.Take(20))}): "
                + $"look at {(warned.Count == 1 ? "its warning" : "their warnings")} before relying on {(warned.Count == 1 ? "it" : "them")}.";
        }

        // The caller's status is always added after a space, even when it is empty.
        return message + " " + status;
    }

    /// <summary>
    /// Makes an error fit on one line for the summary: null becomes "failed", newlines become
    /// spaces, and trailing periods are dropped.
    /// </summary>
    private static string Trim(string? text)
    {
        var trimmed = (text ?? "failed").Replace('\n', ' ').Trim().TrimEnd('.');
        // Anything longer than 200 characters becomes its first 197 characters plus "...", exactly
        // 200 in all.
        return trimmed.Length > 200 ? trimmed.Substring(0, 197) + "..." : trimmed;
    }

    /// <summary>
    /// One row for each part result, all tagged with the same item index; a message is kept only
    /// for failed parts.
    /// </summary>
    public static List<FittingBatchRowDto> FittingRows(int item, PlaneOperationsResultDto result) =>
        result.Results
            .Select(r => new FittingBatchRowDto(item, r.PartGuid, r.Success, r.Guid, r.End, r.LengthChange,
                r.Success ? null : r.Message))
            .ToList();

    /// <summary>The summary of a fitting batch: parts fitted, parts that failed and items that did not run.</summary>
    public static string FittingMessage(IReadOnlyList<FittingBatchRowDto> rows, int planes, bool dryRun, string status)
    {
        // Counts are per part, not per plane, so one plane with three parts adds three rows.
        var fitted = rows.Count(r => r.Ok);
        var failed = rows
            .Where(r => !r.Ok && r.Error != "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.")
            .ToList();
        // Distinct is needed because every part row of a skipped item carries the same item index;
        // for example rows for items 4, 4, 5 give [4, 5].
        var notRun = rows
            .Where(r => !r.Ok && r.Error == "Not run: the plan's time budget (maxSeconds) ran out before this item; nothing of it was created.")
            .Select(r => r.Item)
            .Distinct()
            .ToList();
        // The plane count comes from the caller, because rows alone do not show planes with no
        // part rows.
        var message = dryRun
            ? Invariant($"DRY RUN: {fitted} of {rows.Count} part(s) on {planes} plane(s) would be fitted.")
            : Invariant($"{fitted} of {rows.Count} part(s) on {planes} plane(s) fitted.");
        if (failed.Count > 0)
        {
            // Each quoted failure names its item and part, for example "[2] <part guid>: <error>".
            message = message + $" {failed.Count} failed: "
                + string.Join("; ", failed.Take(5).Select(r => $"[{r.Item}] {r.Part}: {Trim(r.Error)}"))
                + (failed.Count > 5 ? $"; and {failed.Count - 5} more (see fittings)." : ".");
        }

        return message + NotRunSentence(notRun) + " " + status;
    }

    /// <summary>
    /// Returns an empty string when nothing was skipped, so callers can append the result without
    /// checking first.
    /// </summary>
    public static string NotRunSentence(IReadOnlyList<int> items)
    {
        if (items.Count == 0)
        {
            return string.Empty;
        }

        // Several items are shown as first and last index, for example [7, 8, 9] gives "7-9".
        var range = items.Count == 1
            ? Invariant($"{items[0]}")
            : Invariant($"{items[0]}-{items[items.Count - 1]}");
        // For example [7, 8, 9] gives " 3 not run (items 7-9): the plan's time budget (maxSeconds)
        // ran out before them.".
        return Invariant($" {items.Count} not run (item{(items.Count == 1 ? string.Empty : "s")} {range}): the plan's time budget (maxSeconds) ran out before {(items.Count == 1 ? "it" : "them")}.");
    }
}
