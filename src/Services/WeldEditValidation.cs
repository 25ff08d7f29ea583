/*
 * Checks the rows of a modify_weld call and turns each into a WeldEditSpec before Tekla is
 * touched. Validate walks the rows in order. For each row it checks keys and the identifier,
 * rejects duplicates, and checks sizes, angles, weld types, reference text and position. The first
 * bad value throws ModelEditValidationException, so the caller gets either the full list or
 * nothing. In the returned specs, identifiers are trimmed and weld types and position are parsed.
 * Sizes, angles, the flags and the reference text pass through as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// One weld's settings to apply. Only the parts that are set are applied. The weld is addressed
/// by its GUID or its model-object ID.
/// </summary>
public sealed record WeldEditSpec(string Guid, double? SizeAbove, double? SizeBelow, string? TypeAbove,
    string? TypeBelow, bool? ShopWeld, string? ReferenceText, double? AngleAbove, double? AngleBelow,
    bool? AroundWeld = null, string? Position = null);

/// <summary>
/// Shape checks for <c>modify_weld</c>, run before Tekla is touched. A bad value is an error, never
/// a silent use of a default.
/// </summary>
public static class WeldEditValidation
{
    /// <summary>Welds per call.</summary>
    public const int MaxWelds = 50;

    /// <summary>Longest accepted reference text.</summary>
    public const int MaxReferenceTextLength = 200;

    /// <summary>
    /// Names every key a row may carry. It is passed with each row to RejectUnknownKeys, so a new
    /// WeldEditSpec field must be added here as well, or rows that use it are rejected.
    /// </summary>
    public const string AllowedKeys = "guid, sizeAbove, sizeBelow, typeAbove, typeBelow, shopWeld, " +
        "referenceText, angleAbove, angleBelow, aroundWeld, position";

    public static List<WeldEditSpec> Validate(IReadOnlyList<WeldEditInputDto>? welds)
    {
        // A call that changes nothing is an error whether the list is null or empty.
        if (welds is null || welds.Count == 0)
        {
            throw new ModelEditValidationException("welds must list at least one weld to change " +
                "({guid, sizeAbove?, sizeBelow?, typeAbove?, typeBelow?, shopWeld?, referenceText?, " +
                "angleAbove?, angleBelow?, aroundWeld?, position?}).");
        }

        // The whole call is refused rather than cut short: 51 rows throws, and 50 is accepted.
        if (welds.Count > MaxWelds)
        {
            throw new ModelEditValidationException($"welds has {welds.Count} rows; at most {MaxWelds} per " +
                "call (nothing is truncated).");
        }

        var specs = new List<WeldEditSpec>();
        // Duplicates are matched ignoring case on the trimmed identifier, so " ABC " and "abc"
        // count as the same weld.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < welds.Count; index++)
        {
            var input = welds[index] ?? throw new ModelEditValidationException($"welds[{index}] is null.");
            var where = $"welds[{index}]";

            // Extra keys are an error: a typo silently changing less is exactly the mistake
            // the tool exists to prevent.
            ModelEditValidation.RejectUnknownKeys(input.UnknownKeys, where, AllowedKeys);

            if (string.IsNullOrWhiteSpace(input.Guid))
            {
                throw new ModelEditValidationException($"{where}.guid is required (a weld's GUID or ID).");
            }

            // The trimmed value is what the spec stores and what the duplicate check sees.
            var key = input.Guid.Trim();
            if (!ModelEditValidation.IsWellFormedIdentifier(key))
            {
                throw new ModelEditValidationException(
                    $"{where}.guid '{key}' is neither a GUID nor a Tekla object ID.");
            }

            if (!seen.Add(key))
            {
                throw new ModelEditValidationException($"{where}.guid '{key}' appears twice; give each weld " +
                    $"once, with all its changes.");
            }

            if (input.SizeAbove is { } above)
            {
                DetailValidation.RequireNonNegative(above, $"{where}.sizeAbove");
            }

            if (input.SizeBelow is { } below)
            {
                DetailValidation.RequireNonNegative(below, $"{where}.sizeBelow");
            }

            // Each angle is checked only when it is given. RequireFinite runs before the range
            // test, and the bounds are inclusive: 360 and -360 pass, while 360.5 throws.
            foreach (var (angle, name) in new[] { (input.AngleAbove, "angleAbove"), (input.AngleBelow, "angleBelow") })
            {
                if (angle is not { } degrees)
                {
                    continue;
                }

                ModelEditValidation.RequireFinite(degrees, $"{where}.{name}");
                if (Math.Abs(degrees) > 360)
                {
                    throw new ModelEditValidationException($"{where}.{name} {degrees.ToString("0.###", CultureInfo.InvariantCulture)} " +
                        $"is out of range; give degrees between -360 and 360.");
                }
            }

            // A null type means "leave as is". A given type is parsed, and the spec keeps the
            // parsed result rather than the raw text.
            var typeAbove = input.TypeAbove is null ? null
                : DetailValidation.ParseWeldType(input.TypeAbove, "fillet", $"{where}.typeAbove");
            var typeBelow = input.TypeBelow is null ? null
                : DetailValidation.ParseWeldType(input.TypeBelow, "fillet", $"{where}.typeBelow");

            if (input.ReferenceText is { } reference)
            {
                // Length counts UTF-16 characters, so 200 passes and 201 throws. An empty string
                // passes both checks and counts as a change.
                if (reference.Length > MaxReferenceTextLength)
                {
                    throw new ModelEditValidationException($"{where}.referenceText is {reference.Length} " +
                        $"characters; at most {MaxReferenceTextLength}.");
                }

                if (reference.Any(char.IsControl))
                {
                    throw new ModelEditValidationException($"{where}.referenceText must not contain control characters.");
                }
            }

            // A position of only spaces is an error rather than being taken as omitted.
            string? position = null;
            if (input.Position is not null)
            {
                var raw = input.Position.Trim();
                if (raw.Length == 0)
                {
                    throw new ModelEditValidationException($"{where}.position is empty; give one of " +
                        $"{string.Join(", ", DetailValidation.WeldPositions)}, or omit it.");
                }

                // The prefix is stripped in any letter case, so both the prefixed and the bare
                // name reach ParseEnum as the bare name.
                if (raw.StartsWith("WELD_POSITION_", StringComparison.OrdinalIgnoreCase))
                {
                    raw = raw.Substring("WELD_POSITION_".Length);
                }

                position = ModelEditValidation.ParseEnum(raw, DetailValidation.WeldPositions, "", $"{where}.position");
            }

            var spec = new WeldEditSpec(key, input.SizeAbove, input.SizeBelow, typeAbove, typeBelow,
                input.ShopWeld, input.ReferenceText, input.AngleAbove, input.AngleBelow, input.AroundWeld, position);

            // A flag set to false is still a change. Only a row where every optional field is null
            // is rejected.
            if (spec.SizeAbove is null && spec.SizeBelow is null && spec.TypeAbove is null && spec.TypeBelow is null
                && spec.ShopWeld is null && spec.ReferenceText is null && spec.AngleAbove is null &&
                spec.AngleBelow is null && spec.AroundWeld is null && spec.Position is null)
            {
                throw new ModelEditValidationException($"{where} changes nothing: give at least one of " +
                    "sizeAbove, sizeBelow, typeAbove, typeBelow, shopWeld, referenceText, angleAbove, angleBelow, " +
                    "aroundWeld, position.");
            }

            specs.Add(spec);
        }

        // Specs are returned in input order, one per row.
        return specs;
    }
}
