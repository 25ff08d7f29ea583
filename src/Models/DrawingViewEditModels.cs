/*
 * Immutable record types that describe the outcome of a drawing view edit. A result record carries
 * drawing-level flags, warnings and a list of per-view row records. Each row holds before and
 * after scale and origin values and the frame afterwards.
 */
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record DrawingViewEditRowDto(
        int? ViewId,
        string Name,
        bool Success,
        bool? Prints,
        double? ScaleBefore,
        double? ScaleAfter,
        DrawingSpacePointDto OriginBefore,
        DrawingSpacePointDto OriginAfter,
        DrawingBoxDto FrameAfter,
        IReadOnlyList<string> Changes,
        string Error)
    {
        /// <summary>
        /// These extra properties are set through an object initializer rather than the positional
        /// constructor, so they stay null unless assigned.
        /// </summary>
        public double? TurnedDegrees { get; init; }
        public DrawingViewAxesDto DisplayAxesAfter { get; init; }
    }

    /// <summary>
    /// Top-level result that holds the per-view rows in Views, alongside the dry-run, commit and
    /// save flags.
    /// </summary>
    public sealed record DrawingViewEditResultDto(
        string DrawingHandle,
        string Mark,
        string Action,
        bool DryRun,
        bool Committed,
        bool Saved,
        IReadOnlyList<DrawingViewEditRowDto> Views,
        int? NewViewId,
        int? NewMarkId,
        IReadOnlyList<string> Warnings,
        string Message)
    {
        public string ViewSettingsUsed { get; init; }
        public bool? NewViewBlank { get; init; }
        public IReadOnlyList<int> ParkedViewIds { get; init; }
    }
}
