using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of <c>create_dimension</c>. <see cref="Warnings"/> + <see cref="Message"/> describe what
    /// was done, or what would be done on a dry run.
    /// </summary>
    /// <param name="DrawingHandle">The drawing's handle.</param>
    /// <param name="Mark">Echo of the requested dimension Mark.</param>
    /// <param name="DryRun">True when the call previewed the result without committing.</param>
    /// <param name="Success">True once a dry run validates (or a commit lands).</param>
    /// <param name="ViewId">The view the dimension belongs to.</param>
    /// <param name="View">The view that was used.</param>
    /// <param name="Axis">Dimension axis: X (measured along X) or Y (measured along Y).</param>
    /// <param name="Side">The side the dimension is drawn on.</param>
    /// <param name="UpDirection">The view-up direction used for placing the dimension.</param>
    /// <param name="DistancePaperMm">The resolved dimension-line distance, paper mm.</param>
    /// <param name="DistanceFromFirstPointPaperMm">Signed distance from the first point to the dimension line, paper mm.</param>
    /// <param name="DistanceModelMm">That distance converted to model mm.</param>
    /// <param name="Points">Per-point results, in caller order.</param>
    /// <param name="MergedPoints">Number of points that were merged away.</param>
    /// <param name="DimensionSetId">The identifier of the created dimension set. <c>null</c> when none was created.</param>
    /// <param name="DistanceReadBackPaperMm">The dimension-line distance read back from the model, in paper mm. <c>null</c> when nothing was read back.</param>
    /// <param name="DistanceHonoured">Whether the wanted distance actually landed. <c>null</c> when there was nothing to compare.</param>
    /// <param name="Tagged">
    /// What the created dimension was tagged as on return when the request supplied a <c>tag</c>
    /// AND it was committed; otherwise <c>null</c>.
    /// </param>
    /// <param name="TagError">
    /// Why the supplied <c>tag</c> produced no <paramref name="Tagged"/> value. Null otherwise.
    /// </param>
    /// <param name="Committed">True when the dimension was committed to the drawing.</param>
    /// <param name="Saved">True when the drawing was also saved after the commit.</param>
    /// <param name="Warnings">Any warnings raised while creating the dimension. Empty when there was nothing to warn about.</param>
    /// <param name="Message">A plain-language summary of what was measured and what was created (or would be).</param>
    /// <param name="Kind">Echo of the requested Kind (default straight).</param>
    /// <param name="ComputedValue">The measured value for the requested kind, or <c>null</c> when none was measured.</param>
    /// <param name="ComputedUnit">The unit of <paramref name="ComputedValue"/>, or <c>null</c>.</param>
    /// <param name="Centre">The centre point in drawing space for kinds that have one; <c>null</c> otherwise.</param>
    /// <param name="Objects">Per-row results for arc dimensions; <c>null</c> for every other kind.</param>
    public sealed record CreateDimensionResultDto(
        string DrawingHandle,
        string Mark,
        bool DryRun,
        bool Success,
        int? ViewId,
        string View,
        string Axis,
        string Side,
        DrawingSpacePointDto UpDirection,
        double DistancePaperMm,
        double DistanceFromFirstPointPaperMm,
        double DistanceModelMm,
        IReadOnlyList<DimensionPointResultDto> Points,
        int MergedPoints,
        int? DimensionSetId,
        double? DistanceReadBackPaperMm,
        bool? DistanceHonoured,
        bool? Tagged,
        string TagError,
        bool Committed,
        bool Saved,
        IReadOnlyList<string> Warnings,
        string Message,
        string Kind = "straight",
        double? ComputedValue = null,
        string ComputedUnit = null,
        DrawingSpacePointDto Centre = null,
        IReadOnlyList<ArcDimensionRowDto> Objects = null);
}
