/*
 * Records for a drawing's user properties: each value has a name, a type and optional string,
 * double or integer slots, and the result groups the values under a drawing handle and mark.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record DrawingUserPropertyValueDto(
        string Name,
        string Type,
        string? StringValue,
        double? DoubleValue,
        int? IntValue,
        bool HasValue);

    public sealed record DrawingUserPropertiesResultDto(
        string DrawingHandle,
        string Mark,
        IReadOnlyList<DrawingUserPropertyValueDto> Properties,
        string Message,
        string? Sheet = null);
}
