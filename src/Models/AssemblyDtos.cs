using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A single object inside a Tekla Assembly: GUID, object type, name,
    /// profile and material.
    /// </summary>
    public sealed record AssemblyMemberDto(
        string Guid,
        string ObjectType,
        string Name,
        string Profile,
        string Material);

    /// <summary>
    /// A Tekla Assembly node — main part, secondaries and any nested sub-assemblies.
    /// </summary>
    public sealed record AssemblyDto(
        string Guid,
        string Name,
        string AssemblyType,
        AssemblyMemberDto MainPart,
        IReadOnlyList<AssemblyMemberDto> Secondaries,
        IReadOnlyList<AssemblyDto> SubAssemblies,
        string ParentAssembly);

    /// <summary>
    /// Per-part outcome of an assembly change.
    /// </summary>
    public sealed record AssemblyChangeDto(
        string PartGuid,
        bool Success,
        string Message);
}
