using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One part held by a bolt group, with its role in the group.
    /// </summary>
    public sealed class BoltSearchPart
    {
        public int Id { get; set; }

        /// <summary>Part name.</summary>
        public string? Name { get; set; }

        /// <summary>Part profile.</summary>
        public string? Profile { get; set; }

        /// <summary>The part's role in the bolt group.</summary>
        public string Role { get; set; } = string.Empty;
    }

    /// <summary>
    /// One bolt group as read from the model.
    /// </summary>
    public sealed class BoltGroupRecord
    {
        public int Id { get; set; }
        public string Guid { get; set; } = string.Empty;

        /// <summary>Bolt diameter in mm.</summary>
        public double Size { get; set; }

        /// <summary>Hole tolerance in mm.</summary>
        public double Tolerance { get; set; }

        /// <summary>True for site bolts, false for workshop bolts.</summary>
        public bool Site { get; set; }

        public string Type { get; set; } = string.Empty;

        /// <summary>The bolt standard name; may be empty.</summary>
        public string Standard { get; set; } = string.Empty;

        /// <summary>The hole type — "none" | "standard" | "slotted" | "oversized" | "tapped".</summary>
        public string HoleType { get; set; } = "standard";

        /// <summary>True when the group places actual bolts, false when holes only.</summary>
        public bool BoltsIncluded { get; set; } = true;

        /// <summary>The number of bolts in the group.</summary>
        public int Count { get; set; }

        /// <summary>Slotted-hole allowance, mm; 0/0 for round holes.</summary>
        public double SlotX { get; set; }
        public double SlotY { get; set; }

        public string? At { get; set; }

        /// <summary>SlotX or SlotY beyond 1 µm.</summary>
        public bool Slotted => System.Math.Abs(SlotX) > 1e-6 || System.Math.Abs(SlotY) > 1e-6;

        /// <summary>The parts the group holds.</summary>
        public List<BoltSearchPart> Parts { get; set; } = new List<BoltSearchPart>();
    }

    /// <summary>
    /// What bolt groups to find. Tolerance is the hole tolerance in MILLIMETRES;
    /// a null tolerance bound is unbounded on that side.
    /// </summary>
    public sealed class BoltSearchCriteria
    {
        /// <summary>Bolt diameters in mm; null = any. Matched within 0.01 mm.</summary>
        public List<double>? Sizes { get; set; }

        /// <summary>The bolt standard string, exact by default (matched trimmed+case-insensitive); null = any.</summary>
        public string? Standard { get; set; }

        /// <summary>Match Standard as a case-insensitive substring instead of the whole string.</summary>
        public bool StandardContains { get; set; }

        /// <summary>Exact hole tolerance in mm; null = any. Checked ±0.001 mm.</summary>
        public double? Tolerance { get; set; }

        /// <summary>Lowest hole tolerance counted, mm, inclusive (checked ±0.001); null = no lower bound.</summary>
        public double? ToleranceMin { get; set; }

        /// <summary>Highest hole tolerance counted, mm, inclusive (checked ±0.001); null = no upper bound.</summary>
        public double? ToleranceMax { get; set; }

        /// <summary>"site" or "workshop"; null = either.</summary>
        public string? BoltType { get; set; }

        /// <summary>Fewest bolts per group, inclusive; null = no lower bound.</summary>
        public int? MinBolts { get; set; }

        /// <summary>Most bolts per group, inclusive; null = no cap.</summary>
        public int? MaxBolts { get; set; }

        /// <summary>"none" | "standard" | "slotted" | "oversized" | "tapped"; null = any.</summary>
        public string? HoleType { get; set; }

        /// <summary>True = only groups with bolts included; false = holes only; null = either.</summary>
        public bool? BoltsIncluded { get; set; }

        /// <summary>The group's bolted parts whose NAME contains this text (case-insensitive).</summary>
        public string? PartName { get; set; }

        /// <summary>The bolted parts whose PROFILE contains this text (case-insensitive).</summary>
        public string? PartProfile { get; set; }

        /// <summary>True when a part criterion is set — the bolted parts must then be read.</summary>
        public bool HasPartCriterion => PartName != null || PartProfile != null;

        /// <summary>True when no criterion is set: every bolt group in scope matches.</summary>
        public bool IsEmpty => Sizes == null && Standard == null && Tolerance == null && ToleranceMin == null && ToleranceMax == null && BoltType == null && MinBolts == null && MaxBolts == null && HoleType == null && BoltsIncluded == null && !HasPartCriterion;
    }

    /// <summary>
    /// What one obdedor_find_bolt_groups call searches and returns.
    /// Sources (at most one) and actions are listed on <see cref="BoltSearch"/>.
    /// </summary>
    public sealed class BoltSearchRequest
    {
        public string Action { get; set; } = "count";

        /// <summary>Where the groups come from: "model" | "filter" | "selection" | "guids".</summary>
        public string Scope { get; set; } = "model";

        /// <summary>Saved selection filter name (.SObjGrp suffix stripped).</summary>
        public string? FilterName { get; set; }

        public List<string>? Guids { get; set; }

        public BoltSearchCriteria Criteria { get; set; } = new BoltSearchCriteria();
        public int Limit { get; set; } = BoltSearch.DefaultLimit;
        public int Offset { get; set; }

        /// <summary>count histogram buckets, listed field by field; see <see cref="BoltSearch.ParseGroupBy"/>.</summary>
        public List<string> GroupBy { get; set; } = new List<string>();

        public TimeSpan TimeBudget { get; set; } = TimeSpan.FromSeconds(BoltSearch.DefaultTimeBudgetSeconds);
    }

    /// <summary>
    /// Validation, normalization and criteria matching for obdedor_find_bolt_groups.
    /// Static, Tekla-free, deterministic.
    /// </summary>
    public static class BoltSearch
    {
        /// <summary>The MCP tool name.</summary>
        public const string ToolName = "obdedor_find_bolt_groups";

        public static readonly string[] Actions = new[] { "count", "list", "select" };
        public static readonly string[] Scopes = new[] { "model", "selection" };

        /// <summary>
        /// count groupBy fields. Canonical field names
        /// <see cref="ParseGroupBy"/> normalizes to: tolerance, size, standard,
        /// type, count, holeType.
        /// </summary>
        public static readonly string[] GroupByFields = new[] { "tolerance", "size", "standard", "type", "count", "holeType" };

        public static readonly string[] HoleTypes = new[] { "standard", "slotted", "oversized", "tapped", "none" };
        public static readonly string[] BoltTypes = new[] { "site", "workshop" };
        public static readonly string[] StandardMatches = new[] { "exact", "contains" };

        public const int DefaultLimit = 200;
        public const int MaxLimit = 1000;
        public const int MaxSelect = 50000;
        public const int MaxGuids = 5000;

        /// <summary>Most histogram buckets a count returns.</summary>
        public const int MaxBuckets = 300;

        public const int DefaultTimeBudgetSeconds = 60;
        public const int MinTimeBudgetSeconds = 5;
        public const int MaxTimeBudgetSeconds = 300;

        private static readonly string[] DefaultGroupBy = new[] { "standard", "size", "tolerance" };

        /// <summary>
        /// Validate and normalize one call's parameters. Throws ArgumentException.
        /// Source ambiguity (two sources named, filterName's .SObjGrp suffix)
        /// resolves here.
        /// </summary>
        public static BoltSearchRequest Validate(
            string? action,
            string? scope,
            string? filterName,
            IReadOnlyList<string>? guids,
            string? boltSize,
            string? boltStandard,
            string? boltStandardMatch,
            double? tolerance,
            double? toleranceMin,
            double? toleranceMax,
            string? boltType,
            int? minBolts,
            int? maxBolts,
            string? holeType,
            bool? boltsIncluded,
            string? partName,
            string? partProfile,
            IReadOnlyList<string>? groupBy,
            int offset,
            int limit,
            int timeBudgetSeconds)
        {
            var request = new BoltSearchRequest { Action = ModelEditValidation.ParseEnum(action, Actions, "count", "action") };

            // --- source: at most one -------------------------------------------
            var filter = ModelEditValidation.OptionalText(filterName);
            var rawScope = ModelEditValidation.OptionalText(scope);
            var requestedScope = rawScope == null
                ? null
                : ModelEditValidation.ParseEnum(rawScope, Scopes, "model", "scope");
            // Selection counts as a source, so it cannot be combined with guids or filterName. An
            // explicit scope=model is not counted here; the next check rejects it when it is
            // paired with another source.
            int sources = (filter != null ? 1 : 0) + (guids != null ? 1 : 0) + (requestedScope == "selection" ? 1 : 0);
            if (sources > 1)
                throw new ArgumentException("give ONE source of bolt groups: guids, filterName (a saved selection filter) or scope=selection; omit all three for the whole model.");
            // Naming scope=model next to guids or filterName is contradictory, so it is refused
            // rather than silently letting one win.
            if (requestedScope == "model" && (filter != null || guids != null))
                throw new ArgumentException("scope=model searches the whole model; drop it to use guids or filterName.");

            if (guids != null)
            {
                request.Guids = ModelEditValidation.NormalizeGuids(guids, MaxGuids);
                request.Scope = "guids";
            }
            else if (filter != null)
            {
                // The suffix is matched case-insensitively and removed once, so "Beams.sobjgrp"
                // and "Beams" name the same filter.
                request.FilterName = filter.EndsWith(".SObjGrp", StringComparison.OrdinalIgnoreCase)
                    ? filter.Substring(0, filter.Length - ".SObjGrp".Length)
                    : filter;
                request.Scope = "filter";
            }
            else
            {
                // When no source is named, the whole model is searched, the same as scope=model.
                request.Scope = requestedScope ?? "model";
            }

            // --- criteria -------------------------------------------------------
            var criteria = request.Criteria;
            criteria.Sizes = ParseSizes(boltSize);
            criteria.Standard = ModelEditValidation.OptionalText(boltStandard);
            // Parsing first makes an unknown match mode fail even without a standard. "exact" is
            // the default, and only "contains" turns on substring matching.
            criteria.StandardContains = ModelEditValidation.ParseEnum(boltStandardMatch, StandardMatches, "exact", "boltStandardMatch") == "contains";
            // A match mode with no standard to apply it to is refused instead of being ignored.
            if (criteria.Standard == null && ModelEditValidation.OptionalText(boltStandardMatch) != null)
                throw new ArgumentException("boltStandardMatch needs boltStandard.");
            // An exact tolerance and a range are mutually exclusive. Either range bound on its own
            // is allowed, and the missing side stays open.
            if (tolerance.HasValue && (toleranceMin.HasValue || toleranceMax.HasValue))
                throw new ArgumentException("give tolerance (exact) OR toleranceMin/toleranceMax (a range), not both.");
            foreach (var bound in new[] { (tolerance, "tolerance"), (toleranceMin, "toleranceMin"), (toleranceMax, "toleranceMax") })
            {
                // Each bound is checked on its own: NaN, infinity, a negative value or a value
                // over 100 mm is refused. For example, toleranceMax=150 fails with "toleranceMax
                // must be…".
                if (bound.Item1.HasValue && (double.IsNaN(bound.Item1.Value) || double.IsInfinity(bound.Item1.Value) || bound.Item1.Value < 0 || bound.Item1.Value > 100))
                    throw new ArgumentException(bound.Item2 + " must be a hole tolerance in mm between 0 and 100 (got " + bound.Item1.Value.ToString(CultureInfo.InvariantCulture) + ").");
            }
            // Equal bounds are allowed and give an exact band, for example 2 to 2. Only an
            // inverted range is refused, because it could never match.
            if (toleranceMin.HasValue && toleranceMax.HasValue && toleranceMin.Value > toleranceMax.Value)
                throw new ArgumentException("toleranceMin is larger than toleranceMax: nothing could match.");
            criteria.Tolerance = tolerance;
            criteria.ToleranceMin = toleranceMin;
            criteria.ToleranceMax = toleranceMax;
            var rawBoltType = ModelEditValidation.OptionalText(boltType);
            criteria.BoltType = rawBoltType == null ? null : ModelEditValidation.ParseEnum(rawBoltType, BoltTypes, "site", "boltType");
            // Zero or a negative value is refused for either bound, because a group holds at least
            // one bolt.
            if ((minBolts.HasValue && minBolts.Value < 1) || (maxBolts.HasValue && maxBolts.Value < 1))
                throw new ArgumentException("minBolts and maxBolts count bolts in a group: 1 or more.");
            if (minBolts.HasValue && maxBolts.HasValue && minBolts.Value > maxBolts.Value)
                throw new ArgumentException("minBolts is larger than maxBolts: nothing could match.");
            criteria.MinBolts = minBolts;
            criteria.MaxBolts = maxBolts;
            var rawHoleType = ModelEditValidation.OptionalText(holeType);
            criteria.HoleType = rawHoleType == null ? null : ModelEditValidation.ParseEnum(rawHoleType, HoleTypes, "standard", "holeType");
            criteria.BoltsIncluded = boltsIncluded;
            criteria.PartName = ModelEditValidation.OptionalText(partName);
            criteria.PartProfile = ModelEditValidation.OptionalText(partProfile);

            // --- shape ----------------------------------------------------------
            request.GroupBy = ParseGroupBy(groupBy);
            // This tests the raw argument rather than request.GroupBy, because the parsed list is
            // never null and always holds the default fields.
            if (groupBy != null && request.Action != "count")
                throw new ArgumentException("groupBy applies to action=count only.");
            // Paging is recognised by a change from the defaults. An explicit limit=200 or
            // offset=0 on count or select therefore passes unnoticed.
            if (request.Action != "list" && (offset != 0 || limit != DefaultLimit))
                throw new ArgumentException("offset and limit apply to action=list only (count reports totals; select selects every match).");
            if (offset < 0)
                throw new ArgumentException("offset must be 0 or more.");
            // Limit is checked even for count and select, but there it can only be DefaultLimit,
            // which is inside 1..MaxLimit.
            if (limit < 1 || limit > MaxLimit)
                throw new ArgumentException($"limit must be 1-{MaxLimit} (got {limit}); page with offset for more.");
            request.Offset = offset;
            request.Limit = limit;

            // --- pace -----------------------------------------------------------
            if (timeBudgetSeconds < MinTimeBudgetSeconds || timeBudgetSeconds > MaxTimeBudgetSeconds)
                throw new ArgumentException($"timeBudgetSeconds must be {MinTimeBudgetSeconds}-{MaxTimeBudgetSeconds} (got {timeBudgetSeconds}).");
            // The budget is kept as a TimeSpan. Its range was checked in whole seconds against
            // MinTimeBudgetSeconds..MaxTimeBudgetSeconds.
            request.TimeBudget = TimeSpan.FromSeconds(timeBudgetSeconds);

            return request;
        }

        /// <summary>boltSize "16, M20;24/30" → bolt diameters in mm: numbers split on comma, semicolon, slash, pipe or space, an M prefix optional, duplicates dropped; no diameter at all = ArgumentException.</summary>
        public static List<double>? ParseSizes(string? text)
        {
            // A null or blank boltSize means any size, not an error.
            var raw = ModelEditValidation.OptionalText(text);
            if (raw == null)
                return null;
            var sizes = new List<double>();
            // Empty entries are dropped, so "16,,20" or "16 / 20" give two sizes. A space also
            // splits, so "M 20" becomes "M" and "20", and the "M" token then fails to parse.
            foreach (var token in raw.Split(new[] { ',', ';', '/', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var part = token.Trim();
                // Only one leading M is removed, case-insensitively: "m20" → "20", while "MM20" →
                // "M20", which then fails to parse.
                if (part.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                    part = part.Substring(1);
                // Any single bad token fails the whole list. Sizes must be above 0 and at most 200
                // mm.
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
                    || size <= 0 || size > 200 || double.IsNaN(size) || double.IsInfinity(size))
                    throw new ArgumentException($"boltSize '{text}' is not a bolt diameter or a list of them: write e.g. 20, M20 or \"16, 20\".");
                // Duplicates are sizes within 0.01 mm of one already kept, and the first one seen
                // is kept. For example, "20, M20, 20.005" → [20].
                if (!sizes.Any(s => Math.Abs(s - size) < 0.01))
                    sizes.Add(size);
            }
            // Only a text made entirely of separators, such as ",;/", reaches this point with no
            // sizes.
            if (sizes.Count == 0)
                throw new ArgumentException($"boltSize '{text}' names no diameter: write e.g. 20, M20 or \"16, 20\".");
            return sizes;
        }

        /// <summary>
        /// groupBy field list → canonical histogram fields: null = the default
        /// (standard, size, tolerance), field aliases are accepted (diameter →
        /// size, bolts → count, …), any other name is an error listing the
        /// canonical names.
        /// </summary>
        public static List<string> ParseGroupBy(IReadOnlyList<string>? groupBy)
        {
            // An omitted groupBy means the default fields. An empty list falls through to the
            // error below.
            if (groupBy == null)
                return DefaultGroupBy.ToList();
            var fields = new List<string>();
            foreach (var raw in groupBy)
            {
                // Null entries are read as empty text, and empty text is reported as an unknown
                // field.
                var trimmed = (raw ?? string.Empty).Trim();
                // Aliases are looked up in lower case. A canonical name is accepted in any case
                // and returned in its canonical spelling, for example "HOLETYPE" → "holeType".
                var field = trimmed.ToLowerInvariant() switch
                {
                    "diameter" or "boltsize" => "size",
                    "boltstandard" => "standard",
                    "bolttype" or "workshop" or "site" => "type",
                    "bolts" or "boltcount" or "number" => "count",
                    "holetype" or "hole" or "holes" => "holeType",
                    "bolttolerance" => "tolerance",
                    _ => GroupByFields.FirstOrDefault(f => string.Equals(f, trimmed, StringComparison.OrdinalIgnoreCase)),
                };
                if (field == null)
                    throw new ArgumentException($"Unknown groupBy field '{trimmed}'. Use any of: {string.Join(", ", GroupByFields)}.");
                // Repeated fields, including two aliases of the same field, are kept once in
                // first-seen order. For example, ["size","diameter","standard"] →
                // ["size","standard"].
                if (!fields.Contains(field))
                    fields.Add(field);
            }
            if (fields.Count == 0)
                throw new ArgumentException($"groupBy was given empty; omit it (default {string.Join(", ", DefaultGroupBy)}) or name fields: {string.Join(", ", GroupByFields)}.");
            return fields;
        }

        /// <summary>Does one bolt group satisfy the group-shape criteria — sizes (0.01 mm), standard exact/contains (trimmed, case-insensitive), exact or ranged tolerance (mm, ±0.001), bolt type, bolt count range, hole type and bolts included?</summary>
        public static bool MatchesGroup(BoltGroupRecord r, BoltSearchCriteria c)
        {
            // A size matches when it is within 0.01 mm of any listed size, the same tolerance
            // ParseSizes uses to drop duplicates.
            if (c.Sizes != null && !c.Sizes.Any(s => Math.Abs(s - r.Size) < 0.01))
                return false;
            if (c.Standard != null)
            {
                // Only the record's side is trimmed. Criteria.Standard arrives trimmed from
                // Validate's OptionalText.
                var have = (r.Standard ?? string.Empty).Trim();
                if (!(c.StandardContains
                        ? have.IndexOf(c.Standard, StringComparison.OrdinalIgnoreCase) >= 0
                        : string.Equals(have, c.Standard, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            // Both exact and ranged tolerances allow 0.001 mm of slack. For example, with
            // ToleranceMax 2, a tolerance of 2.0005 still matches.
            if (c.Tolerance.HasValue && Math.Abs(r.Tolerance - c.Tolerance.Value) > 0.001)
                return false;
            if (c.ToleranceMin.HasValue && r.Tolerance < c.ToleranceMin.Value - 0.001)
                return false;
            if (c.ToleranceMax.HasValue && r.Tolerance > c.ToleranceMax.Value + 0.001)
                return false;
            // "workshop" is taken as the opposite of site.
            if (c.BoltType != null && (c.BoltType == "site") != r.Site)
                return false;
            if (c.MinBolts.HasValue && r.Count < c.MinBolts.Value)
                return false;
            if (c.MaxBolts.HasValue && r.Count > c.MaxBolts.Value)
                return false;
            if (c.HoleType != null && !string.Equals(c.HoleType, r.HoleType, StringComparison.OrdinalIgnoreCase))
                return false;
            if (c.BoltsIncluded.HasValue && c.BoltsIncluded.Value != r.BoltsIncluded)
                return false;
            return true;
        }

        /// <summary>At least ONE bolted part matches partName (NAME contains, case-insensitive) and/or partProfile (PROFILE contains, case-insensitive). No part criterion = true.</summary>
        public static bool MatchesParts(BoltGroupRecord r, BoltSearchCriteria c)
        {
            if (!c.HasPartCriterion)
                return true;
            // Both part criteria must hold on the same part. A name match on one part and a
            // profile match on another does not count. A group with no parts never matches when a
            // part criterion is set.
            return r.Parts.Any(p =>
                (c.PartName == null || (p.Name ?? string.Empty).IndexOf(c.PartName, StringComparison.OrdinalIgnoreCase) >= 0)
                && (c.PartProfile == null || (p.Profile ?? string.Empty).IndexOf(c.PartProfile, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>Does one bolt group satisfy every group-shape criterion AND the bolted-part criteria?</summary>
        public static bool Matches(BoltGroupRecord r, BoltSearchCriteria c)
            => MatchesGroup(r, c) && MatchesParts(r, c);

        /// <summary>A millimetre figure rendered "0.1" / "22" — rounded to 3 decimals, trailing zeros trimmed, invariant culture.</summary>
        public static string Number(double value)
            => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>One record's value for a histogram field: tolerance mm, size mm, standard text, type "site"/"workshop", count the bolt count, holeType the hole type.</summary>
        public static string FieldValue(BoltGroupRecord r, string field) => field switch
        {
            "tolerance" => Number(r.Tolerance),
            "size" => Number(r.Size),
            "standard" => (r.Standard ?? string.Empty).Trim(),
            "type" => r.Site ? "site" : "workshop",
            "count" => r.Count.ToString(CultureInfo.InvariantCulture),
            "holeType" => r.HoleType,
            _ => string.Empty,
        };

        /// <summary>
        /// Numeric fields are sorted by value rather than as text, so that size 8 comes before size
        /// 12.
        /// </summary>
        private static bool IsNumeric(string field)
            => field is "tolerance" or "size" or "count";

        /// <summary>
        /// Histogram buckets per distinct field values: groups counts the groups
        /// per bucket and bolts sums group.Count. Buckets order numeric fields
        /// numerically and text fields ordinally, field by field in the given
        /// order. totalBuckets is the distinct-bucket count BEFORE truncation to
        /// maxBuckets.
        /// </summary>
        public static List<BoltHistogramBucketDto> Histogram(IEnumerable<BoltGroupRecord> records, IReadOnlyList<string> fields, int maxBuckets, out int totalBuckets)
        {
            var buckets = new Dictionary<string, (string[] Values, int Groups, int Bolts)>(StringComparer.Ordinal);
            foreach (var record in records)
            {
                // Values are rendered text, so records whose tolerances round to the same 3
                // decimals fall into one bucket.
                var values = fields.Select(f => FieldValue(record, f)).ToArray();
                // The unit separator character joins the values. This keeps "a b"+"c" and "a"+"b
                // c" as different keys, assuming no field value contains that character.
                var key = string.Join("\u001F", values);
                // The first record's values array is kept as the bucket's values. Bolts adds up
                // each group's Count.
                buckets[key] = buckets.TryGetValue(key, out var bucket)
                    ? (bucket.Values, bucket.Groups + 1, bucket.Bolts + record.Count)
                    : (values, 1, record.Count);
            }
            totalBuckets = buckets.Count;
            IOrderedEnumerable<(string[] Values, int Groups, int Bolts)>? ordered = null;
            for (int i = 0; i < fields.Count; i++)
            {
                int index = i;
                if (IsNumeric(fields[i]))
                {
                    // A value that fails to parse sorts last. Because the fields are rendered from
                    // numbers, this normally does not happen.
                    Func<(string[] Values, int Groups, int Bolts), double> key = b => double.TryParse(b.Values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.MaxValue;
                    ordered = ordered == null ? buckets.Values.OrderBy(key) : ordered.ThenBy(key);
                }
                else
                {
                    Func<(string[] Values, int Groups, int Bolts), string> key = b => b.Values[index];
                    ordered = ordered == null ? buckets.Values.OrderBy(key, StringComparer.Ordinal) : ordered.ThenBy(key, StringComparer.Ordinal);
                }
            }
            // With no fields, every record shares the empty key, so there is one bucket and
            // nothing to order.
            var listed = ordered == null ? buckets.Values.ToList() : ordered.ToList();
            // Truncation happens after sorting, so the buckets shown are the first ones in field
            // order, not the largest. A negative maxBuckets gives no buckets.
            return listed.Take(Math.Max(0, maxBuckets)).Select(b =>
            {
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < fields.Count; i++)
                    values[fields[i]] = b.Values[i];
                return new BoltHistogramBucketDto(Label(fields, b.Values), values, b.Groups, b.Bolts);
            }).ToList();
        }

        /// <summary>A bucket's human label — "tolerance 0.1 / standard DIN931".</summary>
        public static string Label(IReadOnlyList<string> fields, IReadOnlyList<string> values)
            => string.Join(" / ", fields.Select((f, i) => f + " " + (values[i].Length == 0 ? "(none)" : values[i])));

        /// <summary>
        /// The text of a histogram: the single-field form when exactly one field
        /// was asked, and the label form otherwise.
        /// </summary>
        public static string HistogramText(IReadOnlyList<string> fields, IReadOnlyList<BoltHistogramBucketDto> buckets, int totalBuckets)
        {
            // This checks the buckets that are shown. With maxBuckets 0 it also reports no match
            // even when totalBuckets is above zero.
            if (buckets.Count == 0)
                return "no bolt groups matched";
            string text;
            if (fields.Count == 1)
            {
                // For example, size with buckets 16→4 and 20→9 → "size 16: 4, 20: 9 groups".
                text = fields[0] + " " + string.Join(", ", buckets.Select(b =>
                {
                    var value = b.Values[fields[0]];
                    return (value.Length == 0 ? "(none)" : value) + ": " + b.Groups.ToString(CultureInfo.InvariantCulture);
                })) + " groups";
            }
            else
            {
                text = string.Join("; ", buckets.Select(b => b.Label + ": " + b.Groups.ToString(CultureInfo.InvariantCulture))) + " (groups)";
            }
            // totalBuckets is counted before truncation, so the difference is the number of
            // buckets that were cut off.
            if (totalBuckets > buckets.Count)
                text += "; " + (totalBuckets - buckets.Count).ToString(CultureInfo.InvariantCulture) + " more bucket(s) not shown";
            return text;
        }

        /// <summary>One offset+limit page: the clamped offset, the page length (0..limit), and the next offset when matches remain past the page.</summary>
        public static (int Offset, int Count, int? NextOffset, bool Truncated) Page(int total, int offset, int limit)
        {
            // The offset is clamped to 0..total. A page past the end is empty rather than an
            // error.
            int safeOffset = Math.Min(Math.Max(0, offset), Math.Max(0, total));
            // For example, with total 450, offset 400 and limit 200, the page holds 50, there is
            // no next offset and Truncated is false. With offset 0 the page holds 200 and the next
            // offset is 200.
            int count = Math.Max(0, Math.Min(limit, total - safeOffset));
            int next = safeOffset + count;
            return next < total ? (safeOffset, count, next, true) : (safeOffset, count, null, false);
        }

        /// <summary>One-line reading of the criteria for the tool's text answer ("size M20 or M22, standard DIN931, tolerance 0.1 mm, 3 to 6 bolts, slotted holes").</summary>
        public static string Describe(BoltSearchCriteria c)
        {
            var bits = new List<string>();
            if (c.Sizes != null)
                bits.Add("size " + string.Join(" or ", c.Sizes.Select(s => "M" + Number(s))));
            if (c.Standard != null)
                bits.Add(c.StandardContains ? $"standard containing '{c.Standard}'" : "standard " + c.Standard);
            if (c.Tolerance.HasValue)
                bits.Add("tolerance " + Number(c.Tolerance.Value) + " mm");
            // A missing lower bound is read as "0" and a missing upper bound as "any", matching
            // the inclusive, open-ended range check in MatchesGroup.
            if (c.ToleranceMin.HasValue || c.ToleranceMax.HasValue)
                bits.Add("tolerance " + (c.ToleranceMin.HasValue ? Number(c.ToleranceMin.Value) : "0") + " to " + (c.ToleranceMax.HasValue ? Number(c.ToleranceMax.Value) : "any") + " mm");
            if (c.BoltType != null)
                bits.Add(c.BoltType + " bolts");
            // A missing minimum is shown as 1, the smallest count Validate allows.
            if (c.MinBolts.HasValue || c.MaxBolts.HasValue)
                bits.Add((c.MinBolts.HasValue ? c.MinBolts.Value.ToString(CultureInfo.InvariantCulture) : "1") + " to " + (c.MaxBolts.HasValue ? c.MaxBolts.Value.ToString(CultureInfo.InvariantCulture) : "any") + " bolts");
            if (c.HoleType != null)
                bits.Add(c.HoleType + " holes");
            if (c.BoltsIncluded.HasValue)
                bits.Add(c.BoltsIncluded.Value ? "bolts included" : "holes only");
            if (c.PartName != null)
                bits.Add($"a bolted part named like '{c.PartName}'");
            if (c.PartProfile != null)
                bits.Add($"a bolted part with profile like '{c.PartProfile}'");
            return bits.Count == 0 ? "every bolt group" : string.Join(", ", bits);
        }

        /// <summary>Report-property name → the response's field name; null when unknown.</summary>
        public static string? ApiFieldFor(string? reportProperty)
        {
            // Names are trimmed and compared in upper case, so " bolt_size " → "size". Hole type
            // has no report-property name here.
            switch ((reportProperty ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "TOLERANCE":
                case "BOLT_TOLERANCE":
                case "HOLE_TOLERANCE":
                    return "tolerance";
                case "BOLT_SIZE":
                case "DIAMETER":
                case "SIZE":
                case "BOLT_DIAMETER":
                    return "size";
                case "STANDARD":
                case "BOLT_STANDARD":
                    return "standard";
                case "BOLT_TYPE":
                    return "type";
                case "NUMBER_OF_BOLTS":
                case "BOLT_COUNT":
                    return "count";
                default:
                    return null;
            }
        }

        /// <summary>Value of one response field on a record; tolerance and size round to 3 decimals, count stays a number.</summary>
        public static object? ApiFieldValue(BoltGroupRecord r, string field) => field switch
        {
            "tolerance" => Math.Round(r.Tolerance, 3),
            "size" => Math.Round(r.Size, 3),
            "standard" => (r.Standard ?? string.Empty).Trim(),
            "type" => r.Site ? "site" : "workshop",
            "count" => r.Count,
            _ => string.Empty,
        };
    }
}
