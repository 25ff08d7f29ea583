using System.ComponentModel;
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// View in the model.
    /// </summary>
    public sealed record ModelViewDto(
        [property: Description("View GUID.")]
        string Guid,

        [property: Description("View name.")]
        string Name,

        [property: Description("View coordinate system.")]
        ModelViewCoordinateSystemDto CoordinateSystem,

        [property: Description("Reference plane point.")]
        PointDto PlanePoint,

        [property: Description("Depth towards the viewer [mm].")]
        double? DepthUp,

        [property: Description("Depth away from the viewer [mm].")]
        double? DepthDown,

        [property: Description("Snapshot of the saved/default depth towards the viewer [mm].")]
        double? ViewDepthUpStored,

        [property: Description("Snapshot of the saved/default depth away from the viewer [mm].")]
        double? ViewDepthDownStored,

        [property: Description("View coverage: Whole_Model or Work_Area.")]
        string Covers,

        [property: Description("Projection: Parallel or Perspective.")]
        string Projection,

        [property: Description("Angle/depth display mode: None, Depth, Angle, or AngleAndDepth.")]
        string DisplayType,

        [property: Description("Work area used for this view.")]
        BoundingBoxDto WorkArea,

        [property: Description("Source from which WorkArea was taken.")]
        string WorkAreaSource,

        [property: Description("View filter name.")]
        string Filter,

        [property: Description("View representation name.")]
        string Representation,

        [property: Description("View visibility status in saved settings. null = not saved, hidden view.")]
        bool? Visible,

        [property: Description("Objects and information shown in the saved view.")]
        string Shows,

        [property: Description("If the surface/outline settings are not present, the source from which they were taken.")]
        string? SettingsFrom = null);

    /// <summary>
    /// Result of creating or updating a view.
    /// </summary>
    public sealed record CreateModelViewResultDto(
        [property: Description("Success status.")]
        bool Success,

        [property: Description("Whether this was a dry run without Model.CommitChanges().")]
        bool DryRun,

        [property: Description("True if a new view was created; false for update or dry run.")]
        bool Created,

        [property: Description("Saved view kind: SingleModelView/CasterDrawing.")]
        string Kind,

        [property: Description("Message for the agent.")]
        string Message,

        [property: Description("Resulting view; null for a dry run without a resulting snapshot.")]
        ModelViewDto? View,

        [property: Description("Whether an existing view was replaced.")]
        bool Replaced,

        [property: Description("Whether the view tab was opened.")]
        bool Shown,

        [property: Description("Warnings and notes about behavior differences between the Tekla API and the UI.")]
        IReadOnlyList<string>? Warnings);

    /// <summary>
    /// Result of deleting a view in the model.
    /// </summary>
    public sealed record DeleteModelViewRowDto(
        [property: Description("View name.")]
        string Name,

        [property: Description("Whether the view was deleted.")]
        bool Success,

        [property: Description("Message for the agent.")]
        string Message);
}
