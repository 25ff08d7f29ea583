/*
 * Offers two read-only MCP tools on the Tekla profile catalog. One reports dimensions and
 * properties for named profiles or for the profiles of parts. The other finds catalog names from a
 * description in words. Each tool first checks its arguments through the nested ProfileValidation
 * class, which throws ModelEditValidationException with a sentence the agent can act on. It then
 * passes a delegate to TeklaModelService.Execute, which runs the Profile operations against the
 * model. Both tools run inside Run, which resets GlobalPlaneLog, attaches its restore warning to
 * the result and turns every exception into an McpException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// MCP tools that report a profile's real properties - dimensions, section properties and
    /// the raw catalog parameters - instead of making the agent guess from its name. Read-only.</summary>
    [McpServerToolType]
    public sealed class ProfileTools
    {
        private readonly TeklaModelService _modelService;
        private readonly ILogger<ProfileTools> _logger;
        /// <summary>
        /// Caps the trimmed length of a search query and of each profile name; Search and Profiles
        /// both check against it.
        /// </summary>
        private const int MaxNameLength = 200;

        public ProfileTools(TeklaModelService modelService, ILogger<ProfileTools> logger)
        {
            _modelService = modelService;
            _logger = logger;
        }

        [ToolSearchTerms("profile dimensions, flange thickness of the selected beam, web thickness, root radius, section properties, how tall is this profile, height and width of IPE270, cross-section area, weight per metre, plate thickness, tube wall thickness, what are the properties of the selected profile")]
        [McpServerTool(Name = "obdedor_get_profile_properties", ReadOnly = true, Destructive = false,
            Idempotent = true, OpenWorld = false)]
        [Description("Returns a profile's real dimensions and properties from Tekla's catalog; use it " +
                     "instead of guessing. Give parts (GUIDs/IDs, max 50) and/or profiles (names like " +
                     "IPE270, HEA260, PL20*200, max 50); with neither, the selected parts are used. " +
                     "Per distinct profile: library or parametric, type (I, L, U, PL, P, PD...), every " +
                     "catalog parameter (property, symbol, value, unit), and dimensions in mm (height, " +
                     "width, webThickness, flangeThickness, rootRadius; wallThickness, thickness, diameter " +
                     "for tubes and plates) each with its source, plus section properties (area, weight, " +
                     "Iy, Iz, Wy, Wz) where the catalog has them, else null. Per part: name, material, " +
                     "class, profile entry, and its report HEIGHT/WIDTH/thicknesses/LENGTH/WEIGHT, with " +
                     "any disagreement with the catalog. An unknown name is not-found with close names. Read-only.")]
        public ProfilePropertiesResultDto GetProfileProperties(
            [Description("GUIDs or IDs of parts (max 50). Omit (with profiles omitted too) to use the " +
                         "current Tekla selection; an empty list is refused.")]
            IReadOnlyList<string>? parts = null,
            [Description("Profile names to look up, e.g. [\"IPE270\", \"PL20*200\"] (max 50). Case-sensitive, as in the catalog.")]
            IReadOnlyList<string>? profiles = null,
            [Description("Include every catalog parameter per profile (default true). False keeps only " +
                         "the dimensions and section properties.")]
            bool includeParameters = true)
            => Run("obdedor_get_profile_properties", () =>
            {
                // Omitted parts stay null and are passed on unchanged, which is distinct from an
                // empty list, which Parts refuses.
                var normalizedParts = ProfileValidation.Parts(parts);
                // Omitted profiles become an empty list, so ExecuteGet never receives null
                // profiles.
                var normalizedProfiles = ProfileValidation.Profiles(profiles);
                // Validation runs inside the Run body, so its exceptions are reported as refusals
                // rather than as failures.
                return ExecuteGet(normalizedParts, normalizedProfiles, includeParameters);
            });

        /// <summary>The name under which the find tool is offered to the agent.</summary>
        public const string FindToolName = "obdedor_find_profiles";

        /// <summary>The most profiles one call may search.</summary>
        internal const int MaxQueries = 30;

        /// <summary>
        /// The tool accepts query or queries, not both; a limit or family given with queries
        /// applies to every entry.
        /// </summary>
        [ToolSearchTerms("find a profile name, which profile names exist, search the profile catalog, " +
                         "lipped channel 200 x 75 x 2.5, cold formed C 200 75 25 2.5, C purlin, round bar " +
                         "30, D30 solid bar, UPN 200 channel, UNP, SHS 100 5 square tube, RHS, CHS pipe, " +
                         "HEB 360, angle 70 7, L70x7, how is this profile spelled in Tekla, profile not " +
                         "in the catalog, parametric profile syntax, glulam 200 x 600, timber beam size, " +
                         "sawn timber 50 x 200, solid rectangle, aluminium profile, user defined profile, " +
                         "a profile just added to the catalog")]
        [McpServerTool(Name = FindToolName, ReadOnly = true, Destructive = false,
            Idempotent = true, OpenWorld = false)]
        [Description("Finds real profile names in the Tekla catalog (profiles added since are found " +
                     "too) from words; call it instead of guessing spellings. query: family and sizes, " +
                     "e.g. lipped channel 200 x 75 x 2.5; cold formed C 200 75 25 2.5; round bar 30; " +
                     "UPN 200; SHS 100 5; HEB 360; angle 70 7; glulam 200 x 600 (sizes in mm, separated " +
                     "by x, *, /, - or spaces); or any library name or part of one (ALU). Returns catalog " +
                     "names with family, Tekla type, match (exact, given sizes match, same family nearest " +
                     "size, name only, other family), score and main dimensions (h, b, t, lip, d); " +
                     "parametric prefixes of the family and built names (D30, PL20*200, 600*200 for a " +
                     "timber or solid rectangle, with what each number is) checked against the catalog. " +
                     "When nothing of the family matches it says so and lists the nearest: ask the " +
                     "engineer before substituting another size or family. Read-only.")]
        public object FindProfiles(
            [Description("The profile in words: family and sizes (lipped channel 200 x 75 x 25 x 2.5; " +
                         "round bar 30; timber 200 x 600), or a name or part of one. A plain name " +
                         "(HEB360) is checked as it is, in any case.")]
            string? query = null,
            [Description("Up to 30 profiles, instead of query.")]
            List<string>? queries = null,
            [Description("Most library names returned (default 10, max 50).")]
            int limit = 10,
            [Description("Optional family to search instead of the one the words give: words or a key " +
                         "(i-section, channel, lipped-channel, cf-channel, angle, round-bar, chs, rhs, " +
                         "plate, t-section, z-section, cf-other, rectangle), or a series such as UPN.")]
            string? family = null)
            => Run(FindToolName, () =>
            {
                // A non-null queries takes the list path even when query is also set; SearchMany
                // then refuses that combination.
                if (queries is not null)
                {
                    var (many, manyLimit, manyFamily) = ProfileValidation.SearchMany(query, queries, limit, family);
                    return new FindProfilesManyResultDto(ExecuteFindMany(many, manyLimit, manyFamily));
                }

                // Reached only when both query and queries are null.
                if (query is null)
                    throw new ModelEditValidationException(
                        "Give query (one profile) or queries (a list of up to " + MaxQueries + ").");
                var (normalizedQuery, normalizedLimit, normalizedFamily) = ProfileValidation.Search(query, limit, family);
                // The cast gives both branches of the lambda the common type object, so Run infers
                // T as object and can return either result DTO.
                return (object)ExecuteFind(normalizedQuery, normalizedLimit, normalizedFamily);
            });

        /// <summary>
        /// NoInlining keeps each Execute method, whose lambda uses the Tekla Model type, a separate
        /// JIT unit. Any Tekla assembly load it triggers therefore happens when it is called from
        /// inside Run's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IReadOnlyList<FindProfilesResultDto> ExecuteFindMany(
            List<string> queries, int limit, string? family)
            => _modelService.Execute(FindToolName,
                model => ProfileSearchOperations.FindMany(model, queries, limit, family));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private FindProfilesResultDto ExecuteFind(string query, int limit, string? family)
            => _modelService.Execute(FindToolName, model => ProfileSearchOperations.Find(model, query, limit, family));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProfilePropertiesResultDto ExecuteGet(
            List<string>? parts, List<string> profiles, bool includeParameters)
            => _modelService.Execute("obdedor_get_profile_properties",
                model => ProfileOperations.Get(model, parts, profiles, includeParameters));

        /// <summary>
        /// Wraps a tool body so the agent only ever sees McpException. Refusals are logged as
        /// warnings, and other errors are logged as errors with the tool name as a prefix.
        /// </summary>
        private T Run<T>(string operation, Func<T> body)
        {
            try
            {
                // Reset comes before the body so that the warning attached afterwards reflects
                // only this call.
                GlobalPlaneLog.Reset();
                return GlobalPlaneLog.AttachRestoreWarning(body());
            }
            catch (McpException)
            {
                // An McpException is rethrown as it is, so it is not wrapped a second time as
                // "failed".
                throw;
            }
            catch (ModelEditValidationException ex)
            {
                // A refusal becomes "<operation>: <message>", for example "obdedor_find_profiles:
                // query is empty. …".
                _logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
                throw new McpException($"{operation}: {ex.Message}");
            }
            catch (Exception ex) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex))
            {
                // This filtered catch must stay ahead of the general one; otherwise an assembly
                // load failure would get only its raw message instead of the Describe text.
                _logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded " +
                    "(teklaBinPath).", operation);
                throw new McpException(
                    $"{operation} failed: {TeklaRuntimeDiagnostics.Describe(ex)}", ex);
            }
            catch (Exception ex)
            {
                // The full exception is logged, while the agent receives only its message.
                _logger.LogError(ex, "{Operation} failed.", operation);
                throw new McpException($"{operation} failed: {ex.Message}");
            }
        }

        /// <summary>Validation of the profile tool inputs; throws
        /// <see cref="ModelEditValidationException"/> with a sentence the agent can act on.</summary>
        internal static class ProfileValidation
        {
            /// <summary>
            /// Trims the query, checks its length, checks that limit lies in 1 to 50 and checks any
            /// family, then confirms that the query parses to something. It returns the trimmed
            /// values; for example, "  UPN 200 " with limit 10 gives ("UPN 200", 10, null).
            /// </summary>
            public static (string Query, int Limit, string? Family) Search(string? query, int limit, string? family)
            {
                var normalized = (query ?? string.Empty).Trim();
                if (normalized.Length == 0)
                    throw new ModelEditValidationException(
                        "query is empty. Describe the profile in words with its sizes, e.g. " +
                        "\"lipped channel 200 x 75 x 2.5\" or \"UPN 200\".");
                // Length is measured after trimming, so surrounding spaces do not count toward the
                // limit.
                if (normalized.Length > MaxNameLength)
                    throw new ModelEditValidationException(
                        $"query is longer than {MaxNameLength} characters.");
                if (limit < 1 || limit > 50)
                    throw new ModelEditValidationException(
                        $"limit must be 1 to {50} (got {limit}).");
                string? normalizedFamily = null;
                if (family is not null)
                {
                    // A family of only spaces trims to empty and is refused, while an omitted
                    // family stays null.
                    normalizedFamily = family.Trim();
                    if (normalizedFamily.Length == 0)
                        throw new ModelEditValidationException(
                            "family is empty. Omit it to use the family the query's words give.");
                    // A null result from ParseFamily means the family is unknown. The message then
                    // lists each entry of Families as "key (value)".
                    if (ProfileSearch.ParseFamily(normalizedFamily) is null)
                        throw new ModelEditValidationException(
                            $"family '{normalizedFamily}' is not one this search knows. Use one of: " +
                            string.Join(", ", ProfileSearch.Families.Select(f => f.Key + " (" + f.Value + ")")) +
                            "; or a series such as UPN, HEB, SHS.");
                }

                // The query is refused only when a parse result comes back with no family and no
                // prefix, and with Numbers and Words both present and empty. A null parse result,
                // or a null list, passes.
                var parsed = ProfileSearch.ParseQuery(normalized, normalizedFamily);
                if (parsed is not null && parsed.Family is null && parsed.Prefix is null && parsed.Numbers is { Count: 0 }
                    && parsed.Words is { Count: 0 })
                    throw new ModelEditValidationException(
                        $"'{normalized}' names no profile family, series, size or name. Say what it is and " +
                        "its sizes, e.g. \"round bar 30\", \"angle 70 7\", \"HEB 360\", or give a name or " +
                        "part of one.");
                return (normalized, limit, normalizedFamily);
            }

            /// <summary>
            /// Checks each entry with Search, using the shared limit and family. The first bad
            /// entry stops the check and is reported by its index, for example "queries[2]: query
            /// is empty. …".
            /// </summary>
            public static (List<string> Queries, int Limit, string? Family) SearchMany(
                string? query, List<string> queries, int limit, string? family)
            {
                if (query is not null)
                    throw new ModelEditValidationException(
                        "Give query or queries, not both.");
                // Query and count are checked before any entry, so a list of 31 entries is refused
                // without looking at its contents.
                if (queries.Count == 0 || queries.Count > MaxQueries)
                    throw new ModelEditValidationException(
                        $"queries needs 1 to {MaxQueries} entries (got {queries.Count}).");
                var normalized = new List<string>(queries.Count);
                // Starts as the raw family; the loop runs at least once, so it always ends as the
                // trimmed family returned by Search.
                var normalizedFamily = family;
                for (var i = 0; i < queries.Count; i++)
                {
                    try
                    {
                        // Limit and family are checked again for every entry. A bad limit is
                        // therefore reported under queries[0].
                        var (item, _, itemFamily) = Search(queries[i], limit, family);
                        normalized.Add(item);
                        normalizedFamily = itemFamily;
                    }
                    catch (ModelEditValidationException ex)
                    {
                        throw new ModelEditValidationException($"queries[{i}]: {ex.Message}");
                    }
                }
                return (normalized, limit, normalizedFamily);
            }

            /// <summary>
            /// Null means parts were omitted and passes through as null. An empty list is refused.
            /// Otherwise NormalizeGuids handles the entries with a cap of 50.
            /// </summary>
            public static List<string>? Parts(IReadOnlyList<string>? parts)
            {
                if (parts is null)
                    return null;
                if (parts.Count == 0)
                    throw new ModelEditValidationException(
                        "parts was given as an empty list. Omit it to use the Tekla selection (when " +
                        "profiles is omitted too), or list at least one part.");
                return ModelEditValidation.NormalizeGuids(parts, 50);
            }

            /// <summary>
            /// Trims each name, refuses null, empty or overlong names, and drops repeats while
            /// keeping first-seen order.
            /// </summary>
            public static List<string> Profiles(IReadOnlyList<string>? profiles)
            {
                if (profiles is null)
                    return new List<string>();
                if (profiles.Count == 0)
                    throw new ModelEditValidationException(
                        "profiles was given as an empty list. Omit it, or list at least one profile " +
                        "name such as IPE270.");

                var normalized = new List<string>();
                // The comparison is ordinal, so "IPE270" and "ipe270" are both kept. "IPE270 " and
                // "IPE270" collapse to one after trimming.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var raw in profiles)
                {
                    var name = (raw ?? string.Empty).Trim();
                    if (name.Length == 0)
                        throw new ModelEditValidationException("profiles contains an empty name.");
                    if (name.Length > MaxNameLength)
                        throw new ModelEditValidationException(
                            $"A profile name is longer than {MaxNameLength} characters.");
                    if (seen.Add(name))
                        normalized.Add(name);
                }
                // The cap applies after duplicates are removed. For example, 60 entries containing
                // 10 repeats give 50 distinct names and pass.
                if (normalized.Count > 50)
                    throw new ModelEditValidationException(
                        $"{normalized.Count} profile names exceed the limit of " +
                        $"{50} per call.");
                return normalized;
            }
        }
    }
}
