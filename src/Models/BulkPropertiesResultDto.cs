using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One row in a <c>tekla_model_get_bulk_properties</c> response:
    /// guid + id + model_object_type plus the resolved value for every
    /// requested property name. Mirrors the single-object properties
    /// response shape (<see cref="ModelViewProperties"/> = Guid + Id +
    /// ModelObjectType + Properties) so the AI gets the same metadata per
    /// object whether it called get_properties (one) or get_bulk_properties
    /// (many).
    /// </summary>
    public sealed record BulkPropertyRowDto(
        string Guid,
        int Id,
        string ModelObjectType,
        IReadOnlyDictionary<string, object> Properties,
        IReadOnlyList<string>? Unread = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? ApiFields = null);

    /// <summary>
    /// Bulk-properties result for one request. <see cref="Rows"/> carries
    /// every successfully-resolved guid in input order; <see cref="NotFound"/>
    /// carries the input guids that did not match an object in the active
    /// model (deleted, wrong guid, etc.) so the AI can surface "5 of 47 not
    /// found" without losing the others' data.
    /// </summary>
    public sealed record BulkPropertiesResultDto(
        IReadOnlyList<BulkPropertyRowDto> Rows,
        IReadOnlyList<string> NotFound,
        string? Note = null);
}
