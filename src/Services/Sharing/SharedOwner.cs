namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>Who owns a shared entry (account and display name) and who writes it (account).</summary>
    public sealed class SharedOwner
    {
        public string Owner { get; set; }

        public string OwnerName { get; set; }

        public string Author { get; set; }
    }
}
