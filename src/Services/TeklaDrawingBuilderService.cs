/*
 * Holds the inputs for editing drawing views as immutable records: a request naming an action and
 * its target views, plus an optional set of view-setting changes in which a null member counts as
 * not set.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    public sealed record ViewSettingsChange(
        double? Scale = null,
        bool? CutParts = null,
        string? CutPartType = null,
        double? MinimumLength = null,
        double? OffsetPaperMm = null,
        bool? CutSkewParts = null,
        bool? FixedPlacing = null,
        bool? Reflected = null,
        bool? Undeformed = null,
        double? NeighbourExtension = null,
        string? LabelVertical = null,
        string? LabelHorizontal = null)
    {
        /// <summary>
        /// True once any member is set, so a change holding only Reflected = false still counts;
        /// strings count when non-null, even if empty.
        /// </summary>
        public bool Any =>
            Scale.HasValue ||
            CutParts.HasValue ||
            CutPartType is not null ||
            MinimumLength.HasValue ||
            OffsetPaperMm.HasValue ||
            CutSkewParts.HasValue ||
            FixedPlacing.HasValue ||
            Reflected.HasValue ||
            Undeformed.HasValue ||
            NeighbourExtension.HasValue ||
            LabelVertical is not null ||
            LabelHorizontal is not null;
    }

    /// <summary>
    /// Angle is the only member with a default, so callers may omit it.
    /// </summary>
    public sealed record DrawingViewEditRequest(
        string Action,
        IReadOnlyList<int> ViewIds,
        int? ViewId,
        double? AtX,
        double? AtY,
        int? RelativeTo,
        string? Side,
        double Gap,
        ViewSettingsChange? Settings,
        IReadOnlyList<ValidatedDrawingPoint> Points,
        double DepthUp,
        double DepthDown,
        double? Radius,
        string? ViewSettings,
        string? MarkSettings,
        string? MarkName,
        bool AllowHidden,
        bool DryRun,
        bool Save,
        double? Angle = null)
    {
        /// <summary>
        /// Needs both coordinates: with only AtX given this is false, so a half-given position
        /// counts as absent.
        /// </summary>
        public bool HasAt => AtX.HasValue && AtY.HasValue;
    }
}
