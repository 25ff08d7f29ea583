using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// The public keys a licence is accepted against, and the test keys that may be accepted as well.
    /// <para>
    /// The first of them is the production key, which may sign every kind of licence; the other two
    /// belong to the signing services and may each sign only their own kind.
    /// </para>
    /// </summary>
    internal static class LicenceKeys
    {
        /// <summary>The variable that holds test keys, as the JSON <see cref="ParseTestKeys"/> reads.</summary>
        public const string TestKeysVariable = "TEKLA_MCP_LICENCE_TEST_KEYS";

        /// <summary>The built-in keys, by key id.</summary>
        public static readonly IReadOnlyDictionary<string, LicencePublicKey> Public = new Dictionary<string, LicencePublicKey>(StringComparer.Ordinal)
        {
            // The production key, signing every kind of licence.
            ["obdedor-2026-1"] = new(
                X: "lWVIBJ1SDZ5fwQ8KUwdkRjWwci6jdxQBrOMqF+nmy6U=",
                Y: "Fyw/+4PyM4/GA3yr5oBknTA22CjZggE0vxBlXq6RkZU="),

            // The signing trial service's key.
            ["obdedor-kv-trial-2026-1"] = new(
                X: "ZkjJp6/ZWWS4wI5lBYs04Q425IwyRGDExKIMUQbUgKc=",
                Y: "lOtJ4LItAL8QZnTswiByITfArq7Gw5PKT5BSKPMUBcI=",
                Kinds: ["trial"]) { Online = true },

            // The signing subscription service's key.
            ["obdedor-kv-sub-2026-1"] = new(
                X: "pY9n5yJNDQ/Ec0ZIK8a/uNqLNpjhKqbIC9Vwrk5m62o=",
                Y: "GN2/osM1OoVa9U50PeTUWa/EUYxaexGkNQhKPn9JCJ4=",
                Kinds: ["subscription"]) { Online = true },
        };

        /// <summary>The kinds a test key's entry may name.</summary>
        internal static readonly string[] TestKeyKinds = { "trial", "subscription" };

        /// <summary>
        /// The built-in keys with the given ones accepted as well; a built-in key wins over an extra
        /// one under the same key id.
        /// </summary>
        /// <param name="extra">Test keys, as read from <see cref="TestKeysVariable"/>.</param>
        internal static IReadOnlyDictionary<string, LicencePublicKey> With(IReadOnlyDictionary<string, LicencePublicKey> extra)
        {
            // With no extra keys the built-in dictionary itself is returned, with no copy made.
            if (extra.Count == 0)
                return Public;

            var keys = new Dictionary<string, LicencePublicKey>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, LicencePublicKey> entry in extra)
                keys[entry.Key] = entry.Value;
            // Built-in keys are written last, so they overwrite any extra key under the same key
            // id.
            foreach (KeyValuePair<string, LicencePublicKey> entry in Public)
                keys[entry.Key] = entry.Value;

            return keys;
        }

        /// <summary>
        /// Test keys read from JSON: an array of objects with <c>kid</c>, <c>x</c>, <c>y</c> and
        /// <c>kinds</c>, with the public key's X and Y in base64.
        /// </summary>
        /// <remarks>
        /// An entry is taken when it names a kid, both coordinates and at least one kind it may sign;
        /// any other is skipped and noted in the problems. An entry with the kid of a built-in key is
        /// refused.
        /// </remarks>
        internal static IReadOnlyDictionary<string, LicencePublicKey> ParseTestKeys(string json, out List<string> problems)
        {
            problems = new List<string>();
            var keys = new Dictionary<string, LicencePublicKey>(StringComparer.Ordinal);

            if (string.IsNullOrWhiteSpace(json))
                return keys;

            try
            {
                using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(json);

                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    problems.Add("it is not a JSON array");
                    return keys;
                }

                foreach (System.Text.Json.JsonElement entry in document.RootElement.EnumerateArray())
                {
                    // Array items that are not objects are skipped without a note in the problems.
                    if (entry.ValueKind != System.Text.Json.JsonValueKind.Object)
                        continue;

                    string? kid = Text(entry, "kid");
                    string? x = Text(entry, "x");
                    string? y = Text(entry, "y");

                    List<string> kinds = entry.TryGetProperty("kinds", out System.Text.Json.JsonElement listed)
                                         && listed.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? new System.Collections.Generic.List<string>(listed.EnumerateArray()
                            .Where(v => v.ValueKind == System.Text.Json.JsonValueKind.String)
                            .Select(v => v.GetString()!.Trim())
                            .Where(v => TestKeyKinds.Contains(v, System.StringComparer.Ordinal)).Distinct())
                        : new List<string>();

                    // Each coordinate must decode from base64 to exactly 32 bytes; a value that is
                    // not base64 is refused the same as a missing one.
                    if (kid is null || x is null || y is null || !IsCoordinate(x) || !IsCoordinate(y))
                    {
                        problems.Add($"an entry ({kid ?? "no kid"}) lacks kid, x or y");
                        continue;
                    }

                    // A test entry can never stand in for a built-in key id, matching the order in
                    // With.
                    if (Public.ContainsKey(kid))
                    {
                        problems.Add($"{kid} is a built-in key and is not replaced");
                        continue;
                    }

                    if (kinds.Count == 0)
                    {
                        problems.Add($"{kid} names no kind it may sign (trial, subscription)");
                        continue;
                    }

                    // A later entry with the same kid replaces an earlier one without a problem
                    // being noted.
                    keys[kid] = new LicencePublicKey(x, y, kinds) { Online = true };
                }
            }
            catch (System.Text.Json.JsonException exception)
            {
                problems.Add($"it is not valid JSON ({exception.Message})");
            }

            return keys;
        }

        private static string? Text(System.Text.Json.JsonElement entry, string name)
        {
            // An empty string counts as missing; the value is trimmed, so text that is only blanks
            // comes back empty rather than null.
            return entry.TryGetProperty(name, out System.Text.Json.JsonElement element)
                   && element.ValueKind == System.Text.Json.JsonValueKind.String
                   && element.GetString() is { Length: > 0 } text
                ? text.Trim()
                : null;
        }

        private static bool IsCoordinate(string base64)
        {
            try
            {
                return Convert.FromBase64String(base64).Length == 32;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
