using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Lightweight reference to a type or member — enough for a hit list /
    /// "did you mean" candidate without pulling the full member shape.
    /// </summary>
    public sealed record ApiTypeRefDto(string FullName, string Kind, string Assembly, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Summary);

    /// <summary>
    /// One ranked search hit. <c>Member</c> is null for a type-level hit.
    /// </summary>
    public sealed record ApiSearchHitDto(
        string Type,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Member,
        string Kind,
        string Signature,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Summary,
        double Score);

    /// <summary>
    /// Detail payload for an API lookup: a resolved type with its members,
    /// enum values and nested types, or candidates and search hits when the
    /// lookup did not resolve directly.
    /// </summary>
    public sealed class ApiDescribeResultDto
    {
        /// <summary>
        /// Defaults to true, so a result reports success unless a failure path sets this to false.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Message { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ApiTypeDto? Type { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ApiMemberDto>? Members { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ApiEnumValueDto>? EnumValues { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ApiTypeRefDto>? NestedTypes { get; set; }
        /// <summary>
        /// Assemblies and Warnings default to empty arrays and carry no ignore attribute, so they
        /// are always written, as [] when there is nothing to report.
        /// </summary>
        public IReadOnlyList<ApiAssemblyDto> Assemblies { get; set; } = System.Array.Empty<ApiAssemblyDto>();
        public IReadOnlyList<string> Warnings { get; set; } = System.Array.Empty<string>();
        /// <summary>
        /// Left null when no member count applies, so the field is dropped from the JSON rather
        /// than written as 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TotalMembers { get; set; }
        /// <summary>
        /// Written even when false, so a client can always test whether the member list was cut
        /// short.
        /// </summary>
        public bool Truncated { get; set; }
        /// <summary>
        /// Candidates and Hits are filled only when the lookup did not resolve directly, and stay
        /// null otherwise.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ApiTypeRefDto>? Candidates { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ApiSearchHitDto>? Hits { get; set; }
    }
}
