using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// One candidate steel profile with the counts and spans observed for it.
/// </summary>
public sealed record ProfileCandidateDto(
    string Profile,
    int Count,
    int CountNearSpan,
    double? MinLengthMm,
    double? MaxLengthMm,
    double? HeightMm,
    double? MedianSpanToDepth,
    System.Collections.Generic.IReadOnlyList<TeklaMcpServer.Learn.ValueCount> Materials,
    System.Collections.Generic.IReadOnlyList<int> ExampleIds,
    string? Note);

/// <summary>
/// Suggested bolt setting with its share of observed groups and the other observed settings.
/// </summary>
public sealed record BoltSuggestionDto(
    string? Standard,
    double Size,
    int Groups,
    double Share,
    double? Tolerance,
    string? HoleType,
    string? SiteOrShop,
    System.Collections.Generic.IReadOnlyList<TeklaMcpServer.Learn.BoltAssemblyStats> Others);

/// <summary>
/// One difference found between two profile sets.
/// </summary>
public sealed record ProfileDifferenceDto(
    string Section,
    string Item,
    string Sentence,
    int? CountA,
    int? CountB);
