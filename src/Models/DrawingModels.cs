/*
 * Immutable records holding view and drawing details, compared by value rather than by reference.
 */
namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The trailing parameters default to null, so a view can be built from guid, name and
    /// visibility alone.
    /// </summary>
    public sealed record ViewDto(string Guid, string Name, bool Visible, BoundingBoxDto? WorkArea = null, int? PartsNotInside = null, string? Note = null, ViewDepthDto? Depth = null, int? PartsOutsideDepth = null);
    public sealed record NoActiveDrawingDto(bool Open, string Message);
    public sealed record DrawingDto(string DrawingHandle, string Name, string Mark, string DrawingType, string UpToDateStatus, bool IsIssued, bool IsFrozen, string Title1, string Title2, string Title3);
}
