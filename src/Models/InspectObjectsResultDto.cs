namespace TeklaMcpServer.Models;

using System.Collections.Generic;

using Tekla.Structures.Model;

/// <summary>
/// One row in the <see cref="InspectObjectsResultDto.Objects"/> result list tagged
/// by the same <see cref="RequestedId"/> string the caller passed in, so the client
/// can map back without tracking ordering. GUID/Id/Type/TypeChain/ElapsedMs capture
/// identity and routing metadata; Properties/Paths/ReportProperties/UserProperties
/// carry the object's property groups.
/// </summary>
public sealed record InspectedObjectDto(
    string RequestedId,
    string Guid,
    int Id,
    string Type,
    IReadOnlyList<string> TypeChain,
    long ElapsedMs,
    IReadOnlyList<System.Collections.Generic.Dictionary<string, object>> Properties,
    IReadOnlyList<System.Collections.Generic.Dictionary<string, object>> Paths,
    IReadOnlyList<System.Collections.Generic.Dictionary<string, object>> ReportProperties,
    IReadOnlyList<System.Collections.Generic.Dictionary<string, object>> UserProperties,
    int NodeCount,
    bool Truncated,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Result envelope returned by <c>inspect_objects</c>. <see cref="Count"/> carries the
/// number of objects populated, <see cref="Objects"/> holds the per-object detail rows,
/// <see cref="NotFound"/> captures requested IDs/GUIDs that did not resolve,
/// <see cref="NotInspected"/> captures requested IDs/GUIDs that were skipped, and
/// <see cref="Truncated"/> flags that the result was cut short.
/// </summary>
public sealed record InspectObjectsResultDto(
    int Count,
    IReadOnlyList<InspectedObjectDto> Objects,
    IReadOnlyList<string> NotFound,
    IReadOnlyList<string> NotInspected,
    bool Truncated,
    List<string> Warnings,
    string Message);
