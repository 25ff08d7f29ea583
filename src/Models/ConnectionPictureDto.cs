using System;

namespace TeklaMcpServer.Models;

/// <summary>
/// Optional picture reference carried by a connection library entry.
/// </summary>
/// <param name="File">PNG file name.</param>
/// <param name="Source">Operator (O) or AI (A).</param>
/// <param name="Current">Whether the file exists.</param>
/// <param name="CapturedUtc">File write time.</param>
public sealed record ConnectionPictureDto(
    string File,
    string Source,
    bool Current,
    DateTime? CapturedUtc);
