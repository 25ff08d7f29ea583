using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// An object that was deleted as a side effect of deleting another object, because
    /// it was connected to / dependent on it (e.g. bolts and welds attached to a deleted
    /// part). Such objects are not part of the
    /// <see cref="DeleteObjectsResultDto.Results"/> list, so this shows what else was lost.
    /// </summary>
    public sealed record AttachedObjectDto(
        int Id,
        string Guid,
        string Type,
        string Relation,
        string Fate);

    /// <summary>
    /// Fields of a part that still exists after a delete and was joined to a deleted
    /// object, so the report can name what remains connected.
    /// </summary>
    public sealed record RemainingJoinedPartDto(
        int Id,
        string Guid,
        string Type,
        string Name,
        string Profile,
        IReadOnlyList<int> JoinedTo,
        IReadOnlyList<string> Via);

    /// <summary>Result of deleting a list of model objects (a batch delete).</summary>
    /// <param name="Results">One entry per requested Guid, in input order.</param>
    /// <param name="AlsoDeleted">
    /// Objects deleted as a side effect (attached bolts/welds/etc.) — objects the
    /// caller didn't name and that aren't in <see cref="Results"/>.
    /// </param>
    /// <param name="Message">
    /// Plain-text message, serialized ahead of the other properties.
    /// </param>
    /// <param name="RemainingJoined">
    /// Parts still in the model that were joined to deleted objects; omitted from the
    /// wire when null.
    /// </param>
    /// <param name="RowsNotListed">
    /// Rows of a long batch not listed in <see cref="Message"/>; omitted from the wire
    /// when null.
    /// </param>
    public sealed record DeleteObjectsResultDto(
        EditSummaryDto Summary,
        IReadOnlyList<DeleteObjectResultDto> Results,
        IReadOnlyList<AttachedObjectDto> AlsoDeleted = null)
    {
        /// <inheritdoc cref="DeleteObjectsResultDto"/>
        [JsonPropertyOrder(-1)]
        public string Message { get; init; }

        /// <inheritdoc cref="DeleteObjectsResultDto"/>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<RemainingJoinedPartDto> RemainingJoined { get; init; }

        /// <inheritdoc cref="DeleteObjectsResultDto"/>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? RowsNotListed { get; init; }
    }
}
