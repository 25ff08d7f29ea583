using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// One hit of an attribute search. Score is useful for deciding whether
/// to present the hits or run another query.
/// </summary>
public sealed record AttributeSearchHitDto(string Attribute, string DataType,
    string UnitType, string Unit, IReadOnlyList<string> ObjectTypes,
    string Description, double Score);
/// <summary>
/// Result of an attribute search; ObjectType is the filter the query ran under and CatalogSize
/// counts every attribute searched.
/// </summary>
public sealed record AttributeSearchResultDto(string Query, string ObjectType,
    IReadOnlyList<AttributeSearchHitDto> Results, int CatalogSize, string Message);
