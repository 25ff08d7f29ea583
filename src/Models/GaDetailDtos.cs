/*
 * Immutable records carry GA detail rows, annotation rows and a drawing-creation run's result,
 * compared by value; trailing ids and flags default to null or false, so callers pass only what
 * applies.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record GaDetailRowDto(
        string Kind, string Title, string At, string Why, double[] Point,
        IReadOnlyList<int> Members, IReadOnlyList<string> TypicalFor,
        int? ParentViewId = null, int? DetailViewId = null,
        int? MarkId = null, int? TextId = null, bool Created = false,
        string Note = null, bool? NotReached = null);

    /// <summary>
    /// Created and Failed are integer counts here, unlike the boolean Created on a detail row.
    /// </summary>
    public sealed record GaAnnotationRowDto(string Kind, int? ViewId, int Created, int Failed, string Note);

    public sealed record CreateGaDrawingsResultDto(
        bool Success, bool DryRun, string SplitBy, int SheetsPlanned,
        IReadOnlyList<CreateGaDrawingResultDto> Drawings,
        IReadOnlyList<string> Skipped, IReadOnlyList<string> NotCreated,
        IReadOnlyList<string> Warnings, string Message);
}
