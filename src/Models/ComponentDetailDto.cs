/*
 * Immutable records carry a component's details (parts, attributes, creation counts and dialog
 * fields) as data for System.Text.Json output, with the detail record holding its dialog fields as
 * a list of the second record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Values are set only through the positional constructor. DialogSource and DialogFields
    /// default to null and are still written as null. The later optional members carry JsonIgnore
    /// with the property: target, since the serializer reads attributes on the generated
    /// properties, so they are left out of the JSON when null.
    /// </summary>
    public sealed record ComponentDetailDto(
        string Guid,
        int    Id,
        string Type,
        string Name,
        int    Number,
        string Status,
        ComponentPartDto Primary,
        IReadOnlyList<ComponentPartDto> Secondaries,
        int AttributeCount,
        IReadOnlyList<ComponentAttributeValueDto> Attributes,
        IReadOnlyList<ComponentPartDto> CreatedParts,
        int OtherCreatedObjects,
        string Message,
        string DialogSource = null,

        IReadOnlyList<ComponentDialogFieldDto> DialogFields = null,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string Origin = null,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<ComponentBoltGroupsDto> BoltGroups = null,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<ComponentWeldsDto> Welds = null,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<ComponentChildCountDto> Cuts = null,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<ComponentInfoDto> NestedComponents = null,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<ComponentChildCountDto> OtherChildren = null,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<ComponentInputItemDto> ComponentInputs = null
    );

    /// <summary>
    /// Options defaults to null and, lacking JsonIgnore, is written as null when a field has no
    /// choices.
    /// </summary>
    public sealed record ComponentDialogFieldDto(
        string Tab,
        string Label,
        string Attribute,
        string Type,
        string StoredValue,
        IReadOnlyList<string> Options = null
    );
}
