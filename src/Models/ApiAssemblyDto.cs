/*
 * Immutable assembly record serialized as JSON; FileVersion is left out of the output when it is
 * null.
 */
namespace TeklaMcpServer.Models;

using System.Text.Json.Serialization;

public sealed record ApiAssemblyDto(
    string Name,
    string Source,
    string Path,
    string Version,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string FileVersion
);
