using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Payload for the weld edit tools. Each row identifies a weld and carries the values to apply
    /// to its sizes, types, angles, shop flag, around flag and position.
    /// </summary>
    public sealed record WeldEditInputDto(
        string Guid = null,
        double? SizeAbove = null,
        double? SizeBelow = null,
        string TypeAbove = null,
        string TypeBelow = null,
        bool? ShopWeld = null,
        string ReferenceText = null,
        double? AngleAbove = null,
        double? AngleBelow = null,
        bool? AroundWeld = null,
        string Position = null)
    {
        /// <summary>
        /// Any extra keys that didn't match a known DTO property — kept here so the server
        /// can report "I didn't know what to do with these" per-row rather than silently dropping them.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }

    /// <summary>
    /// One result per input row, keyed by the weld Guid. Changes lists the field edits and Checks
    /// carries caveats; Checks defaults to null rather than an empty list, so readers must handle
    /// null.
    /// </summary>
    public sealed record WeldEditResultDto(
        string Guid,
        bool Success,
        string Message,
        string Type,
        IReadOnlyList<FieldChangeDto> Changes,
        IReadOnlyList<string> Checks = null);

    /// <summary>
    /// Batch-level envelope: Summary covers the whole batch, Results holds the per-row outcomes,
    /// and Message gives an overall note for the call.
    /// </summary>
    public sealed record WeldEditResultsDto(
        EditSummaryDto Summary,
        IReadOnlyList<WeldEditResultDto> Results,
        string Message);
}
