/*
 * Immutable records for a bolt catalog query result: each standard record groups its own sizes,
 * and the result record wraps those standards together with entry and size counts, a truncation
 * flag and a message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record BoltCatalogStandardDto(
    string Standard,
    string Type,
    IReadOnlyList<BoltCatalogSizeDto> Sizes);

public sealed record BoltCatalogResultDto(
    int CatalogEntries,
    IReadOnlyList<string> AllStandards,
    int MatchedSizes,
    int ReturnedSizes,
    bool Truncated,
    IReadOnlyList<BoltCatalogStandardDto> Standards,
    string? StandardMatch,
    string Message);
