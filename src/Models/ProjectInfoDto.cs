/*
 * Immutable records that carry project properties and per-key changes to them, with value equality
 * from the record type.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Only the first eight values are required; every later one defaults to null when omitted.
/// </summary>
public sealed record ProjectInfoDto(
    string Name,
    string ProjectNumber,
    string Description,
    string Designer,
    string Address,
    string Town,
    string Country,
    string Builder,
    string? Object = null,
    string? Location = null,
    string? PostalBox = null,
    string? PostalCode = null,
    string? Region = null,
    string? StartDate = null,
    string? EndDate = null,
    string? Info1 = null,
    string? Info2 = null,
    IReadOnlyList<string>? Notes = null);

/// <summary>
/// Nullable Before, After and ReadBack can each be absent independently.
/// </summary>
public sealed record ProjectInfoChangeDto(
    string Key,
    string? Before,
    string? After,
    string? ReadBack);
