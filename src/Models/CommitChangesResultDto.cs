namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result envelope for tekla_commit_changes.
    /// </summary>
    public sealed record CommitChangesResultDto(
        bool Committed,
        string CommitMessage,
        string Message
    );
}
