using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// The profile shape of a part that matched a profile.
/// <see cref="Disagreements"/> names any properties whose sources differ.
/// </summary>
public sealed record ProfilePartDto(
    string Guid,
    int? Id,
    string? Name,
    string? PartType,
    string? Profile,
    string? Material,
    string? Class,
    string? ProfileEntry,
    string? ProfileType,

    double? Height,
    double? Width,
    double? WebThickness,
    double? FlangeThickness,
    double? Length,
    double? Weight,
    double? WeightPerLength,
    double? CrossSectionArea,

    IReadOnlyList<string> Disagreements,
    string? Error);
