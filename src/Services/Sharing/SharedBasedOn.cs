namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>What a copy of someone else's shared entry was made from: the source's scope, name, owner,
    /// revision and content hash, so the copy can tell whether the source has moved on since.</summary>
    public sealed class SharedBasedOn
    {
        public string Scope { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string? Owner { get; set; }

        public int Revision { get; set; }

        /// <summary>Null when no hash was recorded for that revision.</summary>
        public string? Hash { get; set; }
    }
}
