using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
///     Result of a UDA catalogue search, as returned by <c>tm_find_udas</c>.
/// </summary>
/// <param name="Query">The composed search text, or null when the call was filter-only.</param>
/// <param name="ObjectType">The exact-normalised object-type filter, or null when none was given.</param>
/// <param name="Results">The matching UDA entries — at most the requested limit.</param>
/// <param name="CatalogSize">Total number of UDA entries in the catalogue before filtering.</param>
/// <param name="Incomplete">True when the keyword index could not be built and only the semantic signal was used.</param>
/// <param name="Message">
///     Human-readable status. Null when the search ran normally; otherwise explains why no results came back
///     (unknown object type, empty catalogue) or why the keyword signal was dropped.
/// </param>
public sealed record UdaSearchResultDto(
    string Query,
    string ObjectType,
    IReadOnlyList<UdaSearchHitDto> Results,
    int CatalogSize,
    bool Incomplete,
    string Message);
