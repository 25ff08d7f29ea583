namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>
    /// Where a model's project stands in the shared folder: the shared project folder (null when
    /// the project is not shared), the project key it is filed under and where that key came from,
    /// and a note for the person when sharing could not be worked out.
    /// </summary>
    public sealed record SharedProjectResult(string? Folder, string? Key, string? Source, string? Note);
}
