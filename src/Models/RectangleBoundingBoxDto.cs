/*
 * Immutable record holding a rectangle's bounds, width, height and angle to the axis.
 */
namespace TeklaMcpServer.Models;

public sealed record RectangleBoundingBoxDto(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    double Width,
    double Height,
    double AngleToAxis);
