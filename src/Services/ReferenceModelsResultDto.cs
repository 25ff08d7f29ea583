using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Root response of <c>get_reference_models</c>.
    /// </summary>
    public sealed record ReferenceModelsResultDto(
        int Count,
        IReadOnlyList<ReferenceModelDto> ReferenceModels,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// One reference model with transform, revisions and object details.
    /// </summary>
    public sealed record ReferenceModelDto(
        int Id,
        string? Guid,
        string? Title,
        string? File,
        string? ActiveFilePath,
        bool? FileExists,
        double Scale,
        double RotationDegrees,
        object? Position,
        bool Visible,
        IReadOnlyList<ReferenceRevisionDto> Revisions,
        int? CurrentRevision,
        int? ObjectCount,
        bool ObjectCountComplete,
        IReadOnlyList<ReferenceObjectDto> Objects,
        string Note);

    /// <summary>
    /// One revision of a reference model.
    /// </summary>
    public sealed record ReferenceRevisionDto(
        int Id,
        string Time,
        string FileName,
        bool Current);

    /// <summary>
    /// One object read from a reference model.
    /// </summary>
    public sealed record ReferenceObjectDto(
        int Id,
        string? Guid,
        string? Name,
        string? IfcEntity,
        string? Profile,
        string? Material,
        string? ProfileInCatalog,
        string? MaterialInCatalog);
}
