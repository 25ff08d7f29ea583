using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services;

/// <summary>
/// Ranking candidate registered profile strings (catalogue keys) by their similarity to the
/// profile string a request mentioned.
///
/// Keys with the same prefix and the same canonical dimensions come first, shortest first. Then
/// come keys with the same prefix and the same first dimension: same suffix first, then the
/// nearest dimensions. The caller's fallback order fills the rest, so a truncated list reads as
/// relevance rather than as an alphabetical cut.
/// </summary>
public static class ProfileNameRanking
{
    /// <summary>
    /// A profile string split into its brand letters, its numbers and the letters that follow
    /// the numbers.
    /// </summary>
    public sealed record ParsedName(string Prefix, IReadOnlyList<double> Numbers, string Suffix);

    /// <summary>
    /// Only ASCII letters count toward the prefix, and a name starting with a digit gets an empty
    /// prefix.
    /// </summary>
    private static readonly Regex Prefix = new("^[A-Za-z]+", RegexOptions.CultureInvariant);
    private static readonly Regex Token = new("[0-9]+(?:\\.[0-9]+)?|[A-Za-z]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses a profile string the way the catalogue is written: brand letters, then the
    /// dimensions they stand for, separated by <c>x</c>, and optionally closed by a letter marker.
    /// </summary>
    public static ParsedName Parse(string name)
    {
        // All whitespace is removed, so "L 100 x 8" parses the same as "L100x8". A null name is
        // treated as empty.
        var text = Regex.Replace(name ?? string.Empty, @"\s+", string.Empty);
        var prefixMatch = Prefix.Match(text);
        var prefix = prefixMatch.Success ? prefixMatch.Value.ToUpperInvariant() : string.Empty;
        var rest = text[prefix.Length..];

        var numbers = new List<double>();
        var suffix = string.Empty;
        foreach (Match m in Token.Matches(rest))
        {
            var value = m.Value;
            // Tokens are digit runs or letter runs, and any other character is skipped. This way
            // "PL10*200" still yields the numbers 10 and 200.
            if (char.IsDigit(value[0]))
            {
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    numbers.Add(number);
            }
            else if (!string.Equals(value, "x", StringComparison.OrdinalIgnoreCase))
            {
                // Every letter run except a lone x is appended, wherever it appears after the
                // prefix.
                suffix += value.ToUpperInvariant();
            }
        }
        return new ParsedName(prefix, numbers, suffix);
    }

    /// <summary>
    /// The numbers <paramref name="numbers"/> with a repeated leading dimension dropped.
    ///
    /// L100x100x8 and L100x8 describe the same equal-leg angle; both become 100, 8.
    /// </summary>
    public static IReadOnlyList<double> Canonical(IReadOnlyList<double> numbers)
    {
        // Only a three-number name whose first two numbers are exactly equal is shortened. For
        // example, 100,100,8 becomes 100,8, while 100,50,8 is kept as is.
        if (numbers.Count != 3 || numbers[0] != numbers[1]) return numbers;
        return (IReadOnlyList<double>)new[] { numbers[0], numbers[2] };
    }

    /// <summary>
    /// Whether two profile names describe the same section: same brand letters, the same suffix
    /// and the same canonical dimensions.
    /// </summary>
    public static bool SameShape(ParsedName a, ParsedName b) =>
        string.Equals(a.Prefix, b.Prefix, StringComparison.Ordinal)
        && string.Equals(a.Suffix, b.Suffix, StringComparison.Ordinal)
        && Canonical(a.Numbers) is { Count: > 0 } an
        && Canonical(b.Numbers) is { Count: var count } bn
        && count == an.Count
        && an.Zip(bn, (x, y) => Math.Abs(x - y) <= 1e-9).All(same => same);

    /// <summary>
    /// <paramref name="known"/> keys ranked nearest-first to <paramref name="name"/>: keys of the
    /// same section first, then keys with the same prefix and first dimension, same suffix first
    /// and closest dimensions first. The <paramref name="fallback"/> keys follow in their own
    /// order; when the request's name cannot be parsed into a prefix and a number, only they are
    /// used. At most <paramref name="max"/> keys are returned.
    /// </summary>
    public static List<string> Rank(
        string name,
        IReadOnlyList<string> known,
        IEnumerable<string> fallback,
        int max)
    {
        var wanted = Parse(name);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Take(string candidate)
        {
            // Take enforces both the limit and uniqueness. A key found by several passes appears
            // once, and a max of zero or less yields an empty list.
            if (result.Count < max && seen.Add(candidate)) result.Add(candidate);
        }

        // Without a prefix and at least one number there is nothing to compare, so only the
        // fallback is used.
        if (wanted.Prefix.Length > 0 && wanted.Numbers.Count > 0)
        {
            // Each key is parsed once and reused by both passes.
            var parsed = known.Select(k => (name: k, parsed: Parse(k))).ToList();
            // Same brand and same section first, shortest key first.
            foreach (var k in parsed
                .Where(k => string.Equals(k.parsed.Prefix, wanted.Prefix, StringComparison.Ordinal))
                .Where(k => SameShape(k.parsed, wanted))
                .OrderBy(k => k.name.Length)
                .ThenBy(k => k.name, StringComparer.Ordinal))
                Take(k.name);

            // Then the same brand with the same first dimension.
            var wantedCanonical = Canonical(wanted.Numbers);
            // This pass also meets the keys already taken above, and Take skips them, so their
            // first-pass position stands.
            foreach (var k in parsed
                .Where(k => string.Equals(k.parsed.Prefix, wanted.Prefix, StringComparison.Ordinal))
                .Where(k => k.parsed.Numbers.Count > 0 && Math.Abs(k.parsed.Numbers[0] - wanted.Numbers[0]) < 1e-9)
                .Select(k => (k.name, distance: Distance(Canonical(k.parsed.Numbers), wantedCanonical),
                              suffixDiffers: k.parsed.Suffix != wanted.Suffix))
                .OrderBy(k => k.suffixDiffers)
                .ThenBy(k => k.distance)
                .ThenBy(k => k.name, StringComparer.Ordinal))
                Take(k.name);
        }
        foreach (var k in fallback)
        {
            // Stopping here avoids enumerating a possibly long fallback once the list is full.
            if (result.Count >= max) break;
            Take(k);
        }
        return result;
    }

    private static double Distance(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        // a different dimension count ranks behind every matching count
        var count = Math.Min(a.Count, b.Count);
        double d = 0;
        for (var i = 0; i < count; i++) d += Math.Abs(a[i] - b[i]);
        // A count mismatch adds 1e6 on top of the summed differences. Against a wanted 100,8, the
        // key 100,10 scores 2, while 100,50,8 scores 1e6 + 42.
        return (a.Count == b.Count ? 0 : 1e6) + d;
    }
}
