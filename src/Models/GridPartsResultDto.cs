/*
 * Holds the parts found within a radius of a grid point at a level, with paging fields; a null
 * NextOffset is left out of the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record GridPartsResultDto(
    string Grid,
    string Level,
    PointDto Point,
    double Radius,
    IReadOnlyList<GridPartDto> Parts,
    string Message,
    bool Truncated = false,
    int TotalFound = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? NextOffset = null);
