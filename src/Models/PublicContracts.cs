/*
 * Defines immutable records that carry profile lookup results (parametric prefixes, catalog load
 * state, single and batched find results) plus a mutable class holding project standard values.
 * FindProfilesResultDto nests the prefix and catalog records, and FindProfilesManyResultDto wraps
 * a list of those results. The standards class uses nullable numbers so an unset value stays
 * distinct from zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>Read-only projektion av en parametrisk profilprefix — utan att exponera Tekla-typer.</summary>
    public sealed record ParametricPrefixDto(
        string Prefix,
        string Family,
        string Type,
        string SubType,
        IReadOnlyList<string> Parameters,
        string ParameterString);

    /// <summary>Read-only projektion av katalogläget — utan att läcka Tekla-objektet Profile.</summary>
    public sealed record ProfileCatalogReadDto(
        int LibraryProfiles,
        int ParametricPrefixes,
        bool Complete,
        double Seconds,
        bool FromCache,
        string Problem,
        int Added = 0,
        int Removed = 0);

    /// <summary>Sammanfattning inför MCP-svaret — utan att läcka Tekla-typer.</summary>
    public sealed record FindProfilesResultDto(
        bool Success,
        string Query,
        ProfileQueryDto Parsed,
        bool ExactFound,
        string NameItself,
        IReadOnlyList<ProfileFoundDto> Matches,
        IReadOnlyList<ParametricProfileCandidateDto> Parametric,
        IReadOnlyList<ParametricPrefixDto> ParametricPrefixes,
        ProfileCatalogReadDto Catalog,
        string Message);

    /// <summary>
    /// Holds one FindProfilesResultDto per query; record equality compares the Results list by
    /// reference, not by its items.
    /// </summary>
    public sealed record FindProfilesManyResultDto(
        IReadOnlyList<FindProfilesResultDto> Results);

    /// <summary>Värden som projektet ska ha.</summary>
    public sealed class ProjectStandardsDto
    {
        public string BoltStandard { get; set; }
        /// <summary>
        /// Nullable so a missing value stays null instead of defaulting to 0; the same holds for
        /// the other double? properties.
        /// </summary>
        public double? BoltSize { get; set; }
        public double? Gap { get; set; }
        public double? WeldSize { get; set; }
        public double? BoltTolerance { get; set; }
        public string PlateMaterial { get; set; }
        public string PlateClass { get; set; }
        public string ExecutionStandard { get; set; }
        public string ExecutionClass { get; set; }
        /// <summary>
        /// Has no initializer, so it starts null and callers must create the list before adding
        /// notes.
        /// </summary>
        public List<string> Notes { get; set; }
        public System.DateTime? UpdatedUtc { get; set; }

        /// <summary>
        /// These four properties are left out of serialized JSON when null, while the other null
        /// properties are still written under default serializer options.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Owner { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string OwnerName { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Author { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Revision { get; set; }
    }
}
