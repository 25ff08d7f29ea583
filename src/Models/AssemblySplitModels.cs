/*
 * Defines two immutable records that carry the result of splitting members into pieces for JSON
 * output. A member result holds its pieces, split points and attachment counts, and each piece
 * holds its own ends and length. Both take their core values through positional constructors, and
 * a few extra values can be set only by object initializers or with-expressions. Nullable members
 * are left out of the JSON when null, so a sparse result stays short.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One piece produced by splitting a member. Optional fields are omitted
    /// from the JSON output when null.
    /// </summary>
    public sealed record SplitPieceDto(
        int Index,
        PointDto Start,
        PointDto End,
        double Length,
        string? Guid = null,
        int? Id = null,
        bool? KeptOriginalGuid = null)
    {
        /// <summary>
        /// Each constructor parameter is declared again as a property initialized from that
        /// parameter. This replaces the property the compiler would generate, which lets attributes
        /// such as JsonIgnore sit directly on the property. Index, Start, End and Length carry no
        /// attribute, so they are always written.
        /// </summary>
        public int Index { get; init; } = Index;

        public PointDto Start { get; init; } = Start;

        public PointDto End { get; init; } = End;

        public double Length { get; init; } = Length;

        /// <summary>
        /// Guid, Id and KeptOriginalGuid default to null, so a piece built from geometry alone
        /// serializes with only its index, ends and length.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Guid { get; init; } = Guid;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Id { get; init; } = Id;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? KeptOriginalGuid { get; init; } = KeptOriginalGuid;

        /// <summary>
        /// Outline points of this piece. Omitted from the JSON output when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<PointDto>? Points { get; init; }
    }

    /// <summary>
    /// Result of splitting one member. Optional fields are omitted from the
    /// JSON output when null.
    /// </summary>
    public sealed record SplitMemberDto(
        string Guid,
        int Id,
        string Outcome,
        string Message,
        string? Name = null,
        string? Profile = null,
        PointDto? Start = null,
        PointDto? End = null,
        double? Length = null,
        IReadOnlyList<SplitPointDto>? SplitPoints = null,
        IReadOnlyList<SplitPieceDto>? Pieces = null,
        IReadOnlyDictionary<string, int>? AttachedBefore = null,
        IReadOnlyDictionary<string, int>? AttachedAfter = null,
        string? AttachedCheck = null,
        string? GeometryCheck = null)
    {
        /// <summary>
        /// Guid, Id, Outcome and Message have no defaults and no JsonIgnore, so every member result
        /// writes them, even when nothing else is known.
        /// </summary>
        public string Guid { get; init; } = Guid;

        public int Id { get; init; } = Id;

        public string Outcome { get; init; } = Outcome;

        public string Message { get; init; } = Message;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Name { get; init; } = Name;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Profile { get; init; } = Profile;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PointDto? Start { get; init; } = Start;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PointDto? End { get; init; } = End;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Length { get; init; } = Length;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<SplitPointDto>? SplitPoints { get; init; } = SplitPoints;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<SplitPieceDto>? Pieces { get; init; } = Pieces;

        /// <summary>
        /// AttachedBefore and AttachedAfter share one shape, a string key mapped to an integer
        /// count, which allows a key-by-key comparison. Either one is omitted when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, int>? AttachedBefore { get; init; } = AttachedBefore;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, int>? AttachedAfter { get; init; } = AttachedAfter;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AttachedCheck { get; init; } = AttachedCheck;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? GeometryCheck { get; init; } = GeometryCheck;

        /// <summary>
        /// Notes, AttachedByPiece and Reassigned are not constructor parameters, so positional
        /// construction leaves them null and hidden. They appear only when set through an
        /// initializer or a with-expression.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? Notes { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, int>? AttachedByPiece { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? Reassigned { get; init; }
    }
}
