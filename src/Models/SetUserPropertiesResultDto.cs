using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of bulk-setting UDA values across a set of Tekla model objects.
    /// </summary>
    public sealed record SetUserPropertiesResultDto(
        EditSummaryDto                              Summary,
        IReadOnlyList<SetUserPropertiesObjectResultDto> Results,
        IReadOnlyList<UdaResolutionDto>?            Resolved = null,
        IReadOnlyList<string>?                      Notes    = null)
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
