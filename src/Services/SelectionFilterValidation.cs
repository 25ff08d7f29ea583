using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pure (Tekla-free) validation for the advanced-filter tools.
    ///
    /// Everything in this file answers the same question before any Tekla type is touched: "is
    /// this request well-formed on its own?" — GUID normalization, enum parsing, name
    /// sanitization, integer clamping, and the per-field/operator compatibility + value-shape
    /// rules for the predicate builder.
    /// </summary>
    public static class SelectionFilterValidation
    {
        // Clamp bounds for max_results / limit ([1, 1000], default 200).
        public const int MaxResultsMin = 1;
        public const int MaxResultsMax = 1000;
        public const int MaxResultsDefault = 200;

        // Sanity caps on the size of a single request.
        public const int MaxGuidsPerCall = 10000;
        public const int MaxGroups = 50;
        public const int MaxConditionsPerGroup = 50;

        public static readonly string[] SupportedObjectTypes =
        {
            "BEAM", "POLYBEAM", "CONTOUR_PLATE", "PLATE", "PART", "ASSEMBLY"
        };

        public static readonly string[] ModeValues = { "assembly", "main_part" };

        public static readonly string[] ViewFilterScopeValues = { "active", "visible" };

        private static readonly HashSet<string> StringOperatorNames = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "equals", "notEquals", "contains", "notContains",
            "startsWith", "notStartsWith", "endsWith", "notEndsWith"
        };

        private static readonly HashSet<string> NumericOperatorNames = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "eq", "ne", "lt", "le", "gt", "ge"
        };

        // The part/assembly fields this predicate builder recognizes directly, by plain name
        // (prefix with "uda:" or "report:" to read a property by name/template-attribute instead
        // — those accept any attribute name and don't appear here).
        private static readonly HashSet<string> KnownPlainFields = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "name", "profile", "material", "finish", "class", "phase"
        };

        // Plain fields whose value is numeric: 'class' and 'phase'. All other plain fields are
        // string-typed.
        private static readonly HashSet<string> NumericPlainFields = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "class", "phase"
        };

        // Plain fields that only exist on part objects — rejected under objectType=ASSEMBLY.
        // Only "name" is valid for both parts and assemblies.
        private static readonly HashSet<string> PartOnlyPlainFields = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "profile", "material", "finish", "class", "phase"
        };

        /// <summary>
        /// Guid.TryParse accepts Guid.Empty, which no real Tekla object ever has — treating it as
        /// a valid selector would look like a silent no-match, so it's excluded here.
        ///
        /// Normalized to Guid.ToString("D") whenever the input is a well-formed GUID (any of the
        /// standard accepted forms — braces/parens/hyphens variants — all normalize to the same
        /// canonical representation, so e.g. "{GUID}" and "GUID" are treated as duplicates).
        /// </summary>
        public static List<string> NormalizeGuids(IReadOnlyList<string> guids)
        {
            var seenGuids = new HashSet<Guid>();
            var seenText = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalized = new List<string>();
            foreach (var raw in guids)
            {
                var trimmed = (raw ?? string.Empty).Trim();
                // Null and whitespace-only entries are skipped silently, so an all-blank list
                // returns an empty list rather than throwing.
                if (trimmed.Length == 0) continue;
                // Guid.Empty is sent to the text path, so a zero GUID is kept as its trimmed input
                // text and is never normalized to the "D" form.
                if (Guid.TryParse(trimmed, out var parsed) && parsed != Guid.Empty)
                {
                    if (seenGuids.Add(parsed))
                        normalized.Add(parsed.ToString("D"));
                    continue;
                }
                if (seenText.Add(trimmed))
                    normalized.Add(trimmed);
            }
            // The cap is checked after deduplication and after blanks are dropped, so 10,500
            // inputs of which 600 are duplicates pass with 9,900 entries.
            if (normalized.Count > MaxGuidsPerCall)
                throw new ArgumentException(
                    $"{normalized.Count} distinct GUIDs exceeds the limit of {MaxGuidsPerCall} per call; split the request into smaller batches.");
            return normalized;
        }

        /// <summary>
        /// Assumes min &lt;= max. If min is greater than max, any value below min returns min.
        /// </summary>
        public static int ClampInt(int value, int min, int max)
            => value < min ? min : (value > max ? max : value);

        public static string RequireText(string? value, string name)
        {
            // Whitespace-only text is treated as empty. The trimmed value is returned, so callers
            // never receive surrounding spaces.
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                throw new ArgumentException($"{name} must not be empty.");
            return trimmed!;
        }

        /// <summary>
        /// Case-insensitive match of a (possibly omitted) request string against a fixed set of
        /// accepted values, returning the matching canonical casing. Null/empty input falls back
        /// to defaultValue rather than throwing — enum params are all optional with defaults.
        /// </summary>
        public static string ParseEnum(string? value, string[] allowed, string? defaultValue, string name)
        {
            // Whitespace-only input counts as omitted. With a null defaultValue this returns null
            // even though the return type is non-nullable.
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue!;
            var trimmed = value.Trim();
            foreach (var candidate in allowed)
            {
                // The canonical casing comes from the allowed array, so " Assembly " returns
                // "assembly".
                if (string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            throw new ArgumentException($"Invalid {name} '{trimmed}'. Allowed values: {string.Join(", ", allowed)}.");
        }

        public static string StripKnownExtension(string name, string extension)
        {
            var trimmed = name.Trim();
            // Only one trailing extension is removed, and the name is trimmed first. With ".xyz",
            // "a.xyz.xyz" becomes "a.xyz".
            return trimmed.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                ? trimmed.Substring(0, trimmed.Length - extension.Length)
                : trimmed;
        }

        /// <summary>
        /// Catches the base name exceeding Tekla's View.ViewFilter 256-character limit before
        /// save/apply, instead of partially failing mid-operation — but never clips the name.
        /// </summary>
        public static void ValidateViewFilterNameLength(string filterName, string knownExtension)
        {
            var baseName = StripKnownExtension(filterName, knownExtension);
            // The length is measured without the known extension, so a 256-character base plus the
            // extension still passes. A name over the limit is rejected, not shortened.
            if (baseName.Length > 256)
                throw new ArgumentException($"filterName '{baseName}' is {baseName.Length} characters long; Tekla's View.ViewFilter allows at most 256.");
        }

        // Equality-operator aliases: numeric fields accept "equals"/"notEquals" as eq/ne, string
        // fields accept "eq"/"ne" as equals/notEquals.
        private static readonly Dictionary<string, string> NumericEqualityAliases = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["equals"] = "eq",
            ["notEquals"] = "ne"
        };

        private static readonly Dictionary<string, string> StringEqualityAliases = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["eq"] = "equals",
            ["ne"] = "notEquals"
        };

        // Result of the fail-fast validation: unknown field/operator names, numeric operators on
        // a string field (and vice versa), booleans/arrays/objects as values, and missing required
        // pieces are all caught with the offending condition's path (e.g.
        // "groups[0].conditions[1]").
        public sealed record NormalizedCondition(
            string Field,
            string Operator,
            string Value,
            bool IsNumeric,
            bool IsUda,
            bool IsReport,
            string AttributeName);

        public sealed record NormalizedGroup(
            bool Or,
            IReadOnlyList<NormalizedCondition> Conditions);

        public sealed record NormalizedQuery(
            string ObjectType,
            bool CombineOr,
            IReadOnlyList<NormalizedGroup> Groups);

        public static NormalizedQuery ValidateAdvancedFilterQuery(
            string? objectType,
            IReadOnlyList<AdvancedFilterGroupDto>? groups,
            string? combineGroups)
        {
            // An omitted objectType defaults to PART. Upper-casing here means the returned
            // ObjectType is always upper case, for example "beam" becomes "BEAM".
            var normalizedType = string.IsNullOrWhiteSpace(objectType)
                ? "PART"
                : objectType.Trim().ToUpperInvariant();

            // Bolt object types get a dedicated message pointing at the specialized bolt finder
            // rather than the generic unknown-type error below.
            if (!SupportedObjectTypes.Contains(normalizedType, StringComparer.OrdinalIgnoreCase)
                && TeklaObjectTypeNames.Normalise(normalizedType) is "BOLT_GROUP" or "BOLT_ARRAY" or "BOLT_XYLIST" or "BOLT_CIRCLE")
            {
                throw new ArgumentException(
                    $"objectType '{objectType}': bolt groups are not searched here (Tekla's filter fields name, " +
                    "profile, material ... are part fields). To find bolt groups by size, standard, tolerance, " +
                    "site/workshop, bolt count, hole type or the parts they bolt, and to count, list or select " +
                    "them over the whole model, use obdedor_find_bolt_groups.");
            }

            if (!SupportedObjectTypes.Contains(normalizedType, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"Unknown/unsupported objectType '{objectType}'. Supported: {string.Join(", ", SupportedObjectTypes)}.");

            // The assembly flag only decides which plain fields are rejected in ValidateCondition.
            // Part-only fields pass for every other object type.
            var isAssembly = string.Equals(normalizedType, "ASSEMBLY", StringComparison.OrdinalIgnoreCase);

            // Limits are checked before any condition is parsed, so an oversized request fails
            // without per-condition errors.
            if (groups == null || groups.Count == 0)
                throw new ArgumentException("groups must contain at least one group, and each group at least one condition.");
            if (groups.Count > MaxGroups)
                throw new ArgumentException($"{groups.Count} groups exceeds the limit of {MaxGroups} per call.");

            // The same AND/OR rule is used across groups and within each group. Only OR gives
            // true.
            var combineOr = ParseLogic(combineGroups, "combineGroups");

            var normalized = new List<NormalizedGroup>(groups.Count);
            for (var g = 0; g < groups.Count; g++)
            {
                var group = groups[g];
                if (group == null || group.Conditions == null || group.Conditions.Count == 0)
                    throw new ArgumentException($"groups[{g}] must contain at least one condition.");
                if (group.Conditions.Count > MaxConditionsPerGroup)
                    throw new ArgumentException($"groups[{g}] has {group.Conditions.Count} conditions, exceeding the limit of {MaxConditionsPerGroup} per group.");

                var inner = ParseLogic(group.Logic, $"groups[{g}].logic");
                var conditions = new List<NormalizedCondition>(group.Conditions.Count);
                for (var c = 0; c < group.Conditions.Count; c++)
                    conditions.Add(ValidateCondition(group.Conditions[c], isAssembly, $"groups[{g}].conditions[{c}]"));
                normalized.Add(new NormalizedGroup(inner, conditions));
            }

            return new NormalizedQuery(normalizedType, combineOr, normalized);
        }

        private static bool ParseLogic(string? logic, string name)
        {
            // A missing or blank logic value means AND. The error message shows the raw input, so
            // the caller sees exactly what was sent.
            var trimmed = (logic ?? "AND").Trim();
            if (trimmed.Length == 0 || string.Equals(trimmed, "AND", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(trimmed, "OR", StringComparison.OrdinalIgnoreCase))
                return true;
            throw new ArgumentException($"{name} must be 'AND' or 'OR' (got '{logic}').");
        }

        private static NormalizedCondition ValidateCondition(AdvancedFilterConditionDto? condition, bool isAssembly, string path)
        {
            if (condition == null)
                throw new ArgumentException($"{path} is required.");

            var field = (condition.Field ?? string.Empty).Trim();
            var op = (condition.Operator ?? string.Empty).Trim();
            if (field.Length == 0)
                throw new ArgumentException($"{path}.field is required.");
            if (op.Length == 0)
                throw new ArgumentException($"{path}.operator is required.");

            var isUda = field.StartsWith("uda:", StringComparison.OrdinalIgnoreCase);
            var isReport = field.StartsWith("report:", StringComparison.OrdinalIgnoreCase);
            var attributeName = string.Empty;
            // Null means the value type of a uda: or report: attribute is unknown at this stage,
            // so either operator family is accepted. True or false applies only to the plain
            // fields.
            bool? isNumeric;
            if (isUda || isReport)
            {
                // IndexOf finds the first ':' only, so "uda:A:B" yields the attribute name "A:B".
                // Whitespace after the prefix is trimmed, so "uda: WEIGHT" gives "WEIGHT".
                attributeName = field.Substring(field.IndexOf(':') + 1).Trim();
                if (attributeName.Length == 0)
                    throw new ArgumentException($"{path}.field '{field}' is missing the attribute name after the ':' prefix.");
                isNumeric = null; // type not known here
            }
            else
            {
                // Plain field names match with case ignored, but the name is kept in the caller's
                // casing in NormalizedCondition.Field.
                if (!KnownPlainFields.Contains(field))
                    throw new ArgumentException($"{path}.field '{field}' is not recognized. Known fields: {string.Join(", ", KnownPlainFields)}, uda:<NAME>, report:<TEMPLATE_ATTRIBUTE>.");
                if (isAssembly && PartOnlyPlainFields.Contains(field))
                    throw new ArgumentException(
                        $"{path}.field '{field}' is not available for objectType=ASSEMBLY: Tekla's Assembly filter category has no profile/material/finish/class attributes, and its phase is a plain string rather than the numeric one this tool exposes for 'phase'. Use name, uda:<NAME>, or report:<TEMPLATE_ATTRIBUTE> instead (e.g. report:<a template attribute> for phase -- verify the exact attribute name against a live model).");
                isNumeric = NumericPlainFields.Contains(field);
            }

            // Operator-alias normalization (numeric "equals"/"notEquals" -> eq/ne, and the
            // inverse for string fields); the canonical tokens are unchanged.
            if (isNumeric == true && NumericEqualityAliases.TryGetValue(op, out var numericCanonical))
                op = numericCanonical;
            else if (isNumeric == false && StringEqualityAliases.TryGetValue(op, out var stringCanonical))
                op = stringCanonical;

            var wantsNumericOperator = NumericOperatorNames.Contains(op);
            var wantsStringOperator = StringOperatorNames.Contains(op);
            if (!wantsNumericOperator && !wantsStringOperator)
                throw new ArgumentException($"{path}.operator '{op}' is not recognized. String operators: equals, notEquals, contains, notContains, startsWith, notStartsWith, endsWith, notEndsWith. Numeric operators: eq, ne, lt, le, gt, ge. (equals/notEquals and eq/ne are accepted interchangeably for a field of the matching type.)");

            // Checked after aliasing, so "equals" on 'class' has already become "eq" and passes,
            // while "contains" on 'class' fails here.
            if (isNumeric == true && !wantsNumericOperator)
                throw new ArgumentException($"{path}.field '{field}' is numeric; use one of: eq, ne, lt, le, gt, ge (got '{op}').");
            if (isNumeric == false && !wantsStringOperator)
                throw new ArgumentException($"{path}.field '{field}' is a string field; use one of: equals, notEquals, contains, notContains, startsWith, notStartsWith, endsWith, notEndsWith (got '{op}').");

            var value = ConvertConditionValue(condition.Value, path);

            // The numeric check runs on the converted text, so a JSON string such as "12.5" is
            // accepted for lt/gt the same as the number 12.5. The invariant culture means "12,5"
            // is rejected.
            if (wantsNumericOperator && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                throw new ArgumentException($"{path}.value '{value}' is not a valid number, required for operator '{op}'.");

            // IsNumeric records the operator family that was actually chosen, not the field type.
            // For uda:/report: fields this is the only place the type is decided.
            return new NormalizedCondition(field, op, value, wantsNumericOperator, isUda, isReport, attributeName);
        }

        private static string ConvertConditionValue(System.Text.Json.JsonElement value, string path)
        {
            // A condition whose value was left out arrives as a default JsonElement with kind
            // Undefined, and it is reported as required, the same as an explicit null.
            switch (value.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    var stringValue = value.GetString();
                    // An empty JSON string is rejected here because a blank value cannot be told
                    // apart from a missing one further on.
                    if (string.IsNullOrEmpty(stringValue))
                        throw new ArgumentException($"{path}.value must not be an empty string.");
                    return stringValue!;
                case System.Text.Json.JsonValueKind.Number:
                    // GetRawText keeps the number exactly as written in the JSON, such as "1e3" or
                    // "007.50", instead of re-formatting it, and double.TryParse with
                    // NumberStyles.Float accepts those forms.
                    return value.GetRawText();
                case System.Text.Json.JsonValueKind.Undefined:
                case System.Text.Json.JsonValueKind.Null:
                    throw new ArgumentException($"{path}.value is required.");
                default:
                    // True/False/Array/Object.
                    throw new ArgumentException($"{path}.value must be a JSON string or number (got {value.ValueKind}); booleans, arrays, and objects are not supported.");
            }
        }
    }
}
