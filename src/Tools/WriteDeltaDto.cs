/*
 * Carries five counts and four optional values. JsonIgnore with WhenWritingNull leaves each
 * optional value out of the serialized JSON when it is null, so such a result shows only the
 * counts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Tools
{
    public sealed record WriteDeltaDto(
        int Created,
        int NewParts,
        int ExistingParts,
        int BoltGroups,
        int Welds,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BoundingBoxDto? NewBox,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? NewSize,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, double>? Grows,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Pictured);
}
