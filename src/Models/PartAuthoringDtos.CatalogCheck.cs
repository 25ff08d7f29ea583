using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>One profile / material name checked against the environment catalogs.</summary>
public sealed record CatalogCheckDto(
    string Name,
    string What,
    string Status,
    string? Kind,
    IReadOnlyList<string> Suggestions,
    string Detail);

/// <summary>Result of checking a set of profile / material names against the environment catalogs.</summary>
public sealed record CheckCatalogResultDto(
    bool AllFound,
    IReadOnlyList<CatalogCheckDto> Checks,
    string Message);
