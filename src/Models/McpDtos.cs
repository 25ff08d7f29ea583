/*
 * Defines immutable result records that System.Text.Json serializes: one describes how a query was
 * matched to a user-defined attribute, and two summarize recolor and hide/show/select operations.
 * Each record is built through an explicit positional constructor and taken apart by a matching
 * Deconstruct, so callers can use positional patterns even though the properties are declared one
 * by one. Nothing is validated, so nulls and any integer values pass straight into the JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Результат сопоставления запроса с UDA: имя, тип Tekla data type, подпись,
    /// оценка совпадения и альтернативы.
    /// </summary>
    public sealed record UdaResolutionDto
    {
        /// <summary>
        /// The properties are init-only, so after construction a value can only change through a
        /// with-expression, which produces a new record.
        /// </summary>
        public string Query { get; init; }
        public string Name { get; init; }
        public string Type { get; init; }
        public string Label { get; init; }
        /// <summary>
        /// Score is nullable, so a resolution can carry no score at all, separately from whether
        /// Name was found.
        /// </summary>
        public double? Score { get; init; }
        /// <summary>
        /// Record equality compares this list with the default comparer, which is reference
        /// equality for a list. Two resolutions with equal but separately built lists are therefore
        /// not equal.
        /// </summary>
        public IReadOnlyList<string> Alternatives { get; init; }
        public string Note { get; init; }

        /// <summary>
        /// The parameters share the property names, so each assignment needs this. to reach the
        /// property. Without it the parameter is assigned to itself and the property keeps its
        /// default.
        /// </summary>
        public UdaResolutionDto(string Query, string Name, string Type, string Label, double? Score, IReadOnlyList<string> Alternatives, string Note)
        {
            this.Query = Query;
            this.Name = Name;
            this.Type = Type;
            this.Label = Label;
            this.Score = Score;
            this.Alternatives = Alternatives;
            this.Note = Note;
        }

        /// <summary>
        /// The out parameters follow the constructor order, so var (q, n, t, l, s, a, note) = dto
        /// lines up with construction. A new property must be added to both methods in the same
        /// position.
        /// </summary>
        public void Deconstruct(out string Query, out string Name, out string Type, out string Label, out double? Score, out IReadOnlyList<string> Alternatives, out string Note)
        {
            Query = this.Query;
            Name = this.Name;
            Type = this.Type;
            Label = this.Label;
            Score = this.Score;
            Alternatives = this.Alternatives;
            Note = this.Note;
        }
    }

    /// <summary>Сводка операции перекраски элементов.</summary>
    public sealed record VisualizationColorResultDto
    {
        public int Requested { get; init; }
        public int Resolved { get; init; }
        public int TargetCount { get; init; }
        public int Affected { get; init; }
        public IReadOnlyList<string> NotFound { get; init; }
        public bool Success { get; init; }
        public string Message { get; init; }
        public bool IncludeChildren { get; init; }
        /// <summary>
        /// The channels are stored as plain ints with no clamping, so whatever range the caller
        /// passes is what gets serialized.
        /// </summary>
        public int Red { get; init; }
        public int Green { get; init; }
        public int Blue { get; init; }

        /// <summary>
        /// Batch is not a constructor parameter, so it is attached with an object initializer or a
        /// with-expression, and Deconstruct does not return it. When it is null, the key is left
        /// out of the JSON rather than written as null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BulkBatchDto Batch { get; init; }

        /// <summary>
        /// The NotFound list is stored as given and is not copied here, so its contents can still
        /// change if the caller keeps a reference to it.
        /// </summary>
        public VisualizationColorResultDto(int Requested, int Resolved, int TargetCount, int Affected, IReadOnlyList<string> NotFound, bool Success, string Message, bool IncludeChildren, int Red, int Green, int Blue)
        {
            this.Requested = Requested;
            this.Resolved = Resolved;
            this.TargetCount = TargetCount;
            this.Affected = Affected;
            this.NotFound = NotFound;
            this.Success = Success;
            this.Message = Message;
            this.IncludeChildren = IncludeChildren;
            this.Red = Red;
            this.Green = Green;
            this.Blue = Blue;
        }

        public void Deconstruct(out int Requested, out int Resolved, out int TargetCount, out int Affected, out IReadOnlyList<string> NotFound, out bool Success, out string Message, out bool IncludeChildren, out int Red, out int Green, out int Blue)
        {
            Requested = this.Requested;
            Resolved = this.Resolved;
            TargetCount = this.TargetCount;
            Affected = this.Affected;
            NotFound = this.NotFound;
            Success = this.Success;
            Message = this.Message;
            IncludeChildren = this.IncludeChildren;
            Red = this.Red;
            Green = this.Green;
            Blue = this.Blue;
        }
    }

    /// <summary>Сводка операции скрытия/показа/выделения.</summary>
    public sealed record VisualizationVisibilityResultDto
    {
        public int Requested { get; init; }
        public int Resolved { get; init; }
        public int TargetCount { get; init; }
        public int Affected { get; init; }
        public IReadOnlyList<string> NotFound { get; init; }
        public bool Success { get; init; }
        public string Message { get; init; }
        public bool IncludeChildren { get; init; }
        /// <summary>
        /// Mode is a free-form string with no check against a fixed set of values.
        /// </summary>
        public string Mode { get; init; }

        /// <summary>
        /// Batch here follows the same rule as in the color result: it is optional, set after
        /// construction, and left out of the JSON when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BulkBatchDto Batch { get; init; }

        public VisualizationVisibilityResultDto(int Requested, int Resolved, int TargetCount, int Affected, IReadOnlyList<string> NotFound, bool Success, string Message, bool IncludeChildren, string Mode)
        {
            this.Requested = Requested;
            this.Resolved = Resolved;
            this.TargetCount = TargetCount;
            this.Affected = Affected;
            this.NotFound = NotFound;
            this.Success = Success;
            this.Message = Message;
            this.IncludeChildren = IncludeChildren;
            this.Mode = Mode;
        }

        public void Deconstruct(out int Requested, out int Resolved, out int TargetCount, out int Affected, out IReadOnlyList<string> NotFound, out bool Success, out string Message, out bool IncludeChildren, out string Mode)
        {
            Requested = this.Requested;
            Resolved = this.Resolved;
            TargetCount = this.TargetCount;
            Affected = this.Affected;
            NotFound = this.NotFound;
            Success = this.Success;
            Message = this.Message;
            IncludeChildren = this.IncludeChildren;
            Mode = this.Mode;
        }
    }
}
