using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
///     One group of <see cref="ToolGroupStateDto.Groups"/>: its name, summary and tools, whether it is
///     loaded, whether it is always on (it can never be unloaded), and the tools added to it beyond the catalog.
/// </summary>
public sealed record ToolGroupInfoDto(
    string Name,
    string Summary,
    int ToolCount,
    IReadOnlyList<string> Tools,
    bool Enabled,
    bool AlwaysOn,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? ExtraTools);
