using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A single UDA that was cleared (pre-clear value captured before reset).
    /// </summary>
    public sealed record ClearedUserPropertyDto(
        string  Name,
        string  Type,
        string  PreviousValue,
        string  ClearedTo);

    /// <summary>
    /// Result of resetting the declared UDAs on a single Model object.
    /// </summary>
    public sealed record ClearUserPropertiesObjectResultDto(
        string                          Guid,
        bool                            Success,
        string                          Message,
        string                          ModelObjectType,
        int                             ClearedCount,
        IReadOnlyList<ClearedUserPropertyDto> Cleared)
    {
        /// <summary>
        /// Omitted from the JSON when null, so a row without an Id carries no "Id" key at all
        /// rather than "Id": null. Set it only through an init accessor, since it is not a
        /// positional parameter. The parent result's RowsNotListed and Batch follow the same rule,
        /// so consumers must treat a missing key as null rather than expecting every row to have
        /// the same shape.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Id { get; init; }
    }

    /// <summary>
    /// Result of bulk-resetting declared UDAs across a set of Tekla model
    /// objects.
    /// </summary>
    public sealed record ClearUserPropertiesResultDto(
        EditSummaryDto                              Summary,
        IReadOnlyList<ClearUserPropertiesObjectResultDto> Results,
        int                                         TotalCleared)
    {
        /// <summary>
        /// Count of result rows beyond the Results inline cap. Null when
        /// every row is in <see cref="Results"/>.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? RowsNotListed { get; init; }

        /// <summary>
        /// Non-null only when the response carries an artifact (sha256, path,
        /// size, row count) — the full per-row results were spooled to disk.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BulkBatchDto? Batch { get; init; }
    }
}
