/*
 * Describes one part's result from a plane operation, and End, EndPoint and LengthChange are left
 * out of the JSON when null.
 */
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

public sealed record PlaneOperationResultDto(
    string PartGuid,
    bool Success,
    string Message,
    string Guid,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? End = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PointDto? EndPoint = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? LengthChange = null
);
