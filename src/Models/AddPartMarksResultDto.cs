using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    // Wire shape of the add-part-marks operation.

    public sealed record AddPartMarksResultDto(

        string DrawingHandle,
        string? Mark,
        bool DryRun,
        bool Committed,
        bool Saved,
        string? Source,
        int Candidates,
        int Created,
        int Planned,
        int SkippedAlreadyMarked,
        int SkippedMainPart,
        int SkippedHidden,
        int Failed,
        int NotAttempted,
        bool Truncated,
        int RowsOmitted,
        bool? SelectedCreated,
        string? DrawingKind,
        int? MainPartModelId,
        string? Placing,
        System.Collections.Generic.IReadOnlyList<string> Warnings,
        System.Collections.Generic.IReadOnlyList<UnresolvedPartDto> Unresolved,
        System.Collections.Generic.IReadOnlyList<PartMarkRowDto> Results,

        string Message);
}
