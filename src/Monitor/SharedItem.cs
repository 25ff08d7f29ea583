using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    /// <summary>One shared catalog row, with its owner.</summary>
    internal sealed record SharedItem(string Kind, string Name, string Scope,
        string OwnerAccount, string OwnerName);
}
