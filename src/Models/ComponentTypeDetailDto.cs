/*
 * Carries one component type's details, including its tabs and dialog fields, as an immutable
 * record shaped for System.Text.Json output.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Custom defaults to null, and the WhenWritingNull condition then leaves it out of the JSON
/// entirely instead of writing a null value.
/// </summary>
public sealed record ComponentTypeDetailDto(
    int Number,
    string Kind,
    string Name,
    string Key,
    string UseWhen,
    string Inputs,
    string Source,
    int FieldCount,
    IReadOnlyList<string> Tabs,
    IReadOnlyList<ComponentDialogFieldDto> Fields,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CustomComponentDefinitionDto? Custom = null);
