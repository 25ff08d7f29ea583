using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>A joint-detail part. A part that belongs to a nested sub-assembly carries <c>On</c>;
    /// a top-level part leaves it <c>null</c>.</summary>
    public sealed record JointDetailPartDto(
        int Id, string? Guid, string? Profile, string? Role, string? Size, string? Found,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MadeBy = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ComponentId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? On = null);

    /// <summary>A joint-detail weld / bolt component.</summary>
    public sealed record JointComponentDto(
        string? Guid, int Id, string? Type, string? Name, int Number, string? Origin, string? How,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int>? PlateIds = null);
}
