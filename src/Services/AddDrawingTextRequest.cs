/*
 * Immutable record carrying the inputs for one drawing text, with an optional leader point.
 */
namespace TeklaMcpServer.Services;

public sealed record AddDrawingTextRequest(
    string? Text,
    ValidatedDrawingPoint? Position,
    ValidatedDrawingPoint? LeaderTo,
    string Frame,
    string? Color,
    double? TextHeightPaperMm,
    double AngleDeg,
    string Settings,
    bool DryRun,
    bool Save);
