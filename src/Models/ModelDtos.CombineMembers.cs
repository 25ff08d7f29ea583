/*
 * Defines the result returned for a combine-members request. A top-level record holds an edit
 * summary, a message, warnings and one entry per pair. Each pair entry names its two beams, an
 * outcome string and optional measurements, object identifiers and attached-object counts.
 */
namespace TeklaMcpServer.Models
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;
    using TeklaMcpServer.Services;
    public sealed record CombineMembersResultDto(EditSummaryDto Summary, IReadOnlyList<CombinePairResultDto> Pairs, string Message)
    {
        /// <summary>
        /// Starts as an empty list rather than null, so code can add warnings without a null check.
        /// The init setter can still replace it when the record is created.
        /// </summary>
        public List<string> Warnings { get; init; } = new List<string>();
    }

    /// <summary>
    /// Every parameter after Message defaults to null and is skipped by the JSON serializer when
    /// null. For example, a pair built with only GapMm set writes GapMm besides its five required
    /// fields.
    /// </summary>
    public sealed record CombinePairResultDto(
        int Pair,
        CombineBeamDto First,
        CombineBeamDto Second,
        string Outcome,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? GapMm = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? OffLineMm = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? AngleDegrees = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string> Mismatches = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string> Forced = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string SurvivorGuid = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string DeletedGuid = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SplitPieceDto Combined = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, int> AttachedFirst = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, int> AttachedSecond = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, int> AttachedAfter = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string AttachedCheck = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<AttachedObjectDto> Lost = null);
}
