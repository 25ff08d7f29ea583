using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of a profile properties query: which profiles matched and the shape of
/// every part using them.
/// </summary>
public sealed record ProfilePropertiesResultDto(
    bool Success,

    // The catalogue profiles that matched the query.
    IReadOnlyList<ProfileEntryDto> Profiles,

    // One entry per part using a matched profile.
    IReadOnlyList<ProfilePartDto> Parts,

    // Number of parts that matched.
    int PartCount,

    // True when the part list was cut short.
    bool PartsTruncated,

    string? Message);
