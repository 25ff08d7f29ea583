/*
 * Groups per-part plane operation results with the shared plane origin, normal and an edit
 * summary.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record PlaneOperationsResultDto(
    EditSummaryDto Summary,
    string Operation,
    PointDto Origin,
    VectorDto Normal,
    IReadOnlyList<PlaneOperationResultDto> Results
)
{
    /// <summary>
    /// Order -1 writes Message before the positional properties, and with no initializer it stays
    /// null unless set in an object initializer.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyOrder(-1)]
    public string Message { get; init; }
}
