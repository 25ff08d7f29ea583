namespace TeklaMcpServer.Models;

using System.Collections.Generic;

/// <summary>
/// A requested location in a member's own frame: the location as given, its global point and its
/// along, up, side and from-the-end (Other) coordinates, mm; or only the reason it could not be resolved.
/// </summary>
public sealed record FramePointDto(
    string Location,
    PointDto? Global,
    double? Along,
    double? Up,
    double? Side,
    double? Other,
    string? Problem);

/// <summary>
/// A bolt group in a member's own frame: its bolts in rows, how many it has, whether the list was
/// cut short, and a note (or the reason it could not be read).
/// </summary>
public sealed record FrameBoltGroupDto(
    string Guid,
    int? Id,
    int BoltCount,
    IReadOnlyList<FrameBoltRowDto> Rows,
    bool Truncated,
    string? Note);
