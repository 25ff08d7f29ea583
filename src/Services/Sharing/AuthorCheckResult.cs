namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>What the share says about who owns an entry's file: verified (the author's account), unverified
    /// (another account) or unknown.</summary>
    public enum AuthorCheckResult
    {
        Unknown,
        Verified,
        Unverified,
    }
}
