namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>The person this session works as: account, user name, shown name and machine.</summary>
    public sealed record SharingPerson(string Account, string User, string DisplayName, string Machine);
}
