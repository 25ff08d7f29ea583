using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Row shape for a bolt search result, with <see cref="Slotted"/>/<see cref="HolesOnly"/>
/// flags.
/// </summary>
public sealed record BoltSearchRowDto(
    int Id,
    string Guid,
    string Type,
    string Standard,
    double Size,
    int Count,
    double Tolerance,
    string BoltType,
    string HoleType,
    bool Slotted,
    bool HolesOnly,
    IReadOnlyList<BoltSearchPartDto> Parts,
    string At);
